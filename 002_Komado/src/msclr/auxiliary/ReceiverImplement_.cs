using System;
using System.Drawing.Imaging;
using Quasalia.Komado.KomadoCore;

namespace Quasalia.Komado.KomadoEngine
{
	/// <summary>
	/// Summary description for ReceiverImplement.
	/// </summary>
	internal class ReceiverImplement : IDisposable
	{
		private unsafe komado.IKmdReceiver* m_pKmdReceiver;
		private ImageDecompressor m_imageDecompressor;
        private Signature signature;

        private readonly Utils.InterlockedFlag m_running;

		public unsafe ReceiverImplement(komado.IKmdReceiver* pKmdReceiver, Signature sign)
		{
			this.m_pKmdReceiver = pKmdReceiver;
			this.signature = sign;
            m_running = new Utils.InterlockedFlag();
            m_imageDecompressor= new ImageDecompressor();
		}

		private void this_Dispose()
		{
			IDisposable disposable = m_imageDecompressor as IDisposable;
			if(disposable != null)
			{
				disposable.Dispose();
			}
		}

        //接続状況を保持するbool。
        public bool IsRunning()
		{
			return m_running.Test();
		}

		public void SetRunningMode(bool b)
		{
            m_running.Set(b);
		}

		protected virtual void Dispose(bool b)
		{
			if (b)
			{
				this_Dispose();
			}
		}

		public void Dispose()
		{
			Dispose(true);
			System.GC.SuppressFinalize(this);
		}
	}
}
