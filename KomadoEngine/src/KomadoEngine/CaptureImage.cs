/*
 * Pairs a captured bitmap with a rectangle and owns the bitmap: Dispose disposes it. Callers
 * should not dispose the Image separately or use it after Dispose.
 */
using System;
using System.Drawing;

namespace Quasalia.Komado.KomadoEngine
{
    /// <summary>画像をイメージと転送ブロックの矩形をパラメータとして保持するクラスです。</summary>
    internal class CaptureImage : IDisposable
    {
		//========================================================
		/// <summary>データメンバー</summary>
		//========================================================
		private Bitmap m_bitmap = null;
		private Rectangle m_rect;
		//--------------------------------------------------------

		//========================================================
		/// <summary>privateメソッド</summary>
		//========================================================
		private void ReleaseResources()
		{
			// A null bitmap is allowed, and Dispose then does nothing.
			IDisposable disp = m_bitmap;
			if( null != disp )
				disp.Dispose();
		}
        //--------------------------------------------------------
        
		//========================================================
		/// <summary>publicメソッド</summary>
		//========================================================
		public Bitmap Image { get { return m_bitmap; } }
		public Rectangle ClipRect { get { return m_rect; } }
		//--------------------------------------------------------     
        //========================================================
        /// <summary>コンストラクタ・デストラクタ</summary>
        //========================================================
        public CaptureImage( Bitmap bitmap, Rectangle rect )
        {
            // The caller's bitmap is stored as given, not copied, so ownership passes to this
            // object.
            m_bitmap = bitmap;
            m_rect = rect;
        }

        protected virtual void Dispose( bool b ) //オーバーライド可
        {
            if( true == b )
            {
                ReleaseResources();
            }
        }

        public void Dispose()
        {
            this.Dispose( true );
            GC.SuppressFinalize(this);
        }
		//--------------------------------------------------------
    }
}
