using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Quasalia.Komado.KomadoCore;

namespace Quasalia.Komado.KomadoEngine
{
	internal static class WinApi
	{
		/// <summary>
		/// One Display per screen of the desktop. The sizes are those the Komado video driver supports;
		/// X screens name no driver, so no display here is a Komado video device.
		/// </summary>
		public static IList<Display> EnumerateDisplayInfo(IDictionary<Size,Size> sizes)
		{
			List<Display> displays = new List<Display>();
			foreach (Screen screen in Screen.AllScreens)
			{
				// Bounds is in virtual-desktop coordinates, so a screen left of or above the
				// primary one has a negative left or top.
				displays.Add(new Display(screen.DeviceName, screen.Bounds, screen.Primary, false));
			}
			return displays;
		}
	}
}
