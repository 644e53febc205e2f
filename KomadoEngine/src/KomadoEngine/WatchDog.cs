/*
 * Moves a Komado video device off the primary position. The public RescuePrimaryKomadoVideo finds
 * the first display that is both a Komado video device and primary. The private overload then
 * swaps it with the first non-primary display, between AttachDesktop and DetachDesktop. The
 * private constructor leaves only static use.
 */
using System.Collections.Generic;
using Quasalia.Komado.KomadoCore;

namespace Quasalia.Komado.KomadoEngine
{
    public partial class WatchDog
    {
        private WatchDog()
        {
        }

        /// <summary>
        /// Only the first non-primary display is used; if every display is primary, nothing happens
        /// and false is returned.
        /// </summary>
        private static bool RescuePrimaryKomadoVideo(IList<Display> displays, Display display)
        {
            foreach (Display current in displays)
            {
                if (current.IsPrimaryDisplay == false)
                {
                    DesktopHandleSet hSet = WatchDog.AttachDesktop();
                    // The finally block detaches the desktop even if the swap throws; in that case
                    // the exception still propagates and true is not returned.
                    try
                    {
                        WatchDog.SwapHorizonDisplay(display, current);
                    }
                    finally
                    {
                        WatchDog.DetachDesktop(hSet);
                    }
                    return true;
                }
            }
            return false;
        }

        public static bool RescuePrimaryKomadoVideo(IList<Display> displays)
        {
            foreach (Display current in displays)
            {
                if (current.IsKomadoVideoDevice)
                {
                    if (current.IsPrimaryDisplay)
                    {
                        return RescuePrimaryKomadoVideo(displays, current);
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Each step runs only if the one before returned nonzero, so an early failure skips
        /// restoring the desktop and closing the handles.
        /// </summary>
        public unsafe static void DetachDesktop(DesktopHandleSet handleSet)
        {
            if (Module1.SetProcessWindowStation(handleSet.hwinstaCurrent) == 0)
            {
                return;
            }
            if (Module1.SetThreadDesktop(handleSet.hdeskCurrent) == 0)
            {
                return;
            }
            if (Module1.CloseWindowStation(handleSet.hwinsta) == 0)
            {
                return;
            }
            Module1.CloseDesktop(handleSet.hdesk);
        }
    }
}
