using System.Drawing;
using System.Collections.Generic;
using Quasalia.Komado.KomadoCore;

namespace Quasalia.Komado.KomadoEngine
{
	internal class DisplayEnumerator : IDisplayManager
	{
		public DisplayEnumerator()
		{
			supportDisplaySizes = XGA_SIZES;
		}

		public virtual IList<Display> EnumerateDisplayInfo()
		{
			return WinApi.EnumerateDisplayInfo(supportDisplaySizes);
		}

		private Display FindKomadoVideo(IList<Display> displays)
		{
			foreach(Display display in displays)
			{
				if(display.IsKomadoVideoDevice)
				{
					return display;
				}
			}
			return null;
		}

		private Display FindPrimaryVideo(IList<Display> displays)
		{
			foreach(Display display in displays)
			{
				if(display.IsPrimaryDisplay)
				{
					return display;
				}
			}
			return null;
		}

		private IDictionary<Size,Size> supportDisplaySizes;
	}
}
