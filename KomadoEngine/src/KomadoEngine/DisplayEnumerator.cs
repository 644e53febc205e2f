/*
 * Lists the machine's displays through WinApi, passing a map of supported display sizes that the
 * constructor sets to the XGA family, each size mapped to itself.
 */
using System.Drawing;
using System.Collections.Generic;
using Quasalia.Komado.KomadoCore;

namespace Quasalia.Komado.KomadoEngine
{
	internal class DisplayEnumerator : IDisplayManager
	{
		public DisplayEnumerator()
		{
			// Every instance refers to the one static dictionary, not a copy.
			supportDisplaySizes = XGA_SIZES;
		}

		public virtual IList<Display> EnumerateDisplayInfo()
		{
			return WinApi.EnumerateDisplayInfo(supportDisplaySizes);
		}

		private Display FindKomadoVideo(IList<Display> displays)
		{
			// Returns the first match in list order, or null when none qualifies; FindPrimaryVideo
			// follows the same rule.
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

		/// <summary>The XGA family of display sizes, each as itself.</summary>
		private static readonly IDictionary<Size,Size> XGA_SIZES = new Dictionary<Size,Size>
		{
			{ new Size(1024, 768), new Size(1024, 768) },
			{ new Size(1280, 1024), new Size(1280, 1024) },
			{ new Size(1600, 1200), new Size(1600, 1200) },
		};
	}
}
