/*
 * Holds the display to capture and clips capture rectangles to that display. Capture() with no
 * argument builds a rectangle from the origin to the target display's current resolution and
 * passes it to the overload that takes a rectangle. The target display may be swapped from another
 * thread through TargetDisplay.
 */
using System;
using System.Threading;
using System.Drawing;
using System.Drawing.Imaging;
using Quasalia.Komado.KomadoCore;

namespace Quasalia.Komado.KomadoEngine
{
    /// <summary>デスクトップを撮影するクラスです。</summary>
    internal partial class DesktopPhotographer : IDisposable
    {
		//========================================================
		/// <summary>データメンバー</summary>
		//========================================================
        private  Display m_currentDisplay = null;
        private  Display m_prevDisplay = null;
		//--------------------------------------------------------

		//========================================================
		/// <summary>コンストラクタ・デストラクタ</summary>
		//========================================================
		public DesktopPhotographer()
		{
            m_currentDisplay = null;
            m_prevDisplay = null;
		}
		//--------------------------------------------------------

		//========================================================
		/// <summary>privateメソッド</summary>
		//========================================================
		private void ReleaseResources()
		{
		}
		//--------------------------------------------------------
		private Rectangle ClipTransferRect( Rectangle requiredRect, Rectangle displayRect ) //ファンクション
		{
			//転送範囲を作る
			Rectangle clipRect = new Rectangle( 0, 0, displayRect.Width, displayRect.Height );

			//転送範囲の幅と高さを計算し、クリップする
			Rectangle rectRet = Rectangle.Intersect( requiredRect, clipRect );
			// clipRect is the display's own size at origin 0,0, so required coordinates are
			// relative to the display. For example, on 1920x1080 a request of (1800,0,400,300)
			// becomes (1800,0,120,300).
			Rectangle ret;
			// With no overlap at all, Intersect returns Empty and the whole display is used
			// instead. For example, (3000,0,10,10) becomes (0,0,1920,1080). A request that only
			// touches an edge yields a zero-width rectangle with a non-zero location, which is not
			// Empty and is returned as is.
			if( Rectangle.Empty.Equals( rectRet ) )
				ret = clipRect;
			else
				ret = rectRet;

			return ret;
		}

        //------------------------------------------------------------

        //========================================================
        /// <summary>publicメソッド</summary>
        //========================================================
       
        public  Display TargetDisplay 
        { 
            get 
            {
                Display ret = null;
                // Exchange writes the field's current value into the local ret atomically. The
                // getter returns the display that was set at the moment of the call.
                Interlocked.Exchange<Display>(ref ret, m_currentDisplay);
                return (ret);
            }
            // The setter swaps the field atomically, so another thread can change the target while
            // captures are running.
            set { Interlocked.Exchange<Display>(ref this.m_currentDisplay, value); }
        }

		public CaptureImage Capture()
		{
            Point ptStart = new Point( 0, 0 );
            // TargetDisplay must be set before calling this. A null target throws
            // NullReferenceException. For example, a 1920x1080 resolution gives the rectangle
            // (0,0,1920,1080).
            Size sz = TargetDisplay.CurrentResolution.Rect.Size;
            Rectangle desktopRect = new Rectangle(ptStart, sz);
            return Capture(desktopRect);
		}
		//--------------------------------------------------------     

        #region IDisposable サポート
        protected virtual void Dispose( bool b ) //オーバーライド可
        {
            if( true == b )
            {
                // ReleaseResources does nothing, so disposing only suppresses finalization.
                ReleaseResources();
            }
        }

        public void Dispose()
        {
            this.Dispose( true );
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
