/*
 * Read-only result of decoding one received packet: the image, the screen area it renews, and the
 * full screen rectangle, built by ReceiverImplement.Decompress for the receivers' OnReceive.
 */
using System.Drawing;
using System.Drawing.Imaging;
using Quasalia.Komado.KomadoCore;

namespace Quasalia.Komado.KomadoEngine
{
	internal class DecompressedImage
	{

		public DecompressedImage(Image img, Rectangle renewal, Rectangle screen)
		{
			image = img;
			renewalRect = renewal;
			screenRect = screen;
		}

		public Image Image
		{
			get
			{
				return image;
			}
		}

		public Rectangle RenewalRect
		{
			get
			{
				return renewalRect;
			}
		}

		public Rectangle ScreenRect
		{
			get
			{
				return screenRect;
			}
		}

		private Image image;
		private Rectangle renewalRect;
		private Rectangle screenRect;
	}
}
