/*
 * Switches the process to the interactive window station and the thread to the input desktop, and
 * returns the old and new handles. It also rearranges two displays side by side, with a chosen one
 * as primary.
 */
using Quasalia.Komado.KomadoCore;

namespace Quasalia.Komado.KomadoEngine
{
    public partial class WatchDog
    {
        /// <summary>
        /// These are the Win32 flag values of the same names.
        /// </summary>
        private const uint MAXIMUM_ALLOWED = 0x02000000;
        private const uint DM_POSITION = 0x00000020;
        private const uint CDS_UPDATEREGISTRY = 0x00000001;
        private const uint CDS_SET_PRIMARY = 0x00000010;
        private const uint CDS_NORESET = 0x10000000;

        /// <summary>Makes the interactive window station and the input desktop the process's and the thread's.</summary>
        public unsafe static DesktopHandleSet AttachDesktop()
        {
            DesktopHandleSet handleSet = new DesktopHandleSet();
            // The current handles are kept in the set so a caller can return to them later.
            handleSet.hwinstaCurrent = Module1.GetProcessWindowStation();
            handleSet.hdeskCurrent = Module1.GetThreadDesktop(Module1.GetCurrentThreadId());
            // fixed pins the string and passes its null-terminated characters.
            fixed (char* name = "WinSta0")
            {
                handleSet.hwinsta = Module1.OpenWindowStationW(name, 0, MAXIMUM_ALLOWED);
            }
            // The window station is switched before the desktop, since Win32 requires a thread's
            // desktop to belong to the process's window station.
            Module1.SetProcessWindowStation(handleSet.hwinsta);
            handleSet.hdesk = Module1.OpenInputDesktop(0, 0, MAXIMUM_ALLOWED);
            Module1.SetThreadDesktop(handleSet.hdesk);
            return handleSet;
        }

        /// <summary>Makes other the primary display at 0,0 and puts the Komado display beside it to the right.</summary>
        private unsafe static void SwapHorizonDisplay(Display komadoDisplay, Display other)
        {
            // A new struct starts zeroed, so the first call sets the other display's position to
            // 0,0 and only DM_POSITION is marked as given.
            _devicemodeW mode = new _devicemodeW();
            mode.dmSize = (ushort)sizeof(_devicemodeW);
            mode.dmFields = DM_POSITION;
            fixed (char* name = other.DeviceName)
            {
                Module1.ChangeDisplaySettingsExW(name, &mode, null, CDS_SET_PRIMARY | CDS_UPDATEREGISTRY | CDS_NORESET, null);
            }
            // For example, an other display 1920 wide puts the Komado display at 1920,0, directly
            // to its right.
            mode.dmPosition.x = other.CurrentResolution.Rect.Width;
            fixed (char* name = komadoDisplay.DeviceName)
            {
                Module1.ChangeDisplaySettingsExW(name, &mode, null, CDS_UPDATEREGISTRY | CDS_NORESET, null);
            }
            // Both devices' settings were given with CDS_NORESET; this final call with no device
            // and no mode comes after both.
            Module1.ChangeDisplaySettingsExW(null, null, null, 0, null);
        }
    }
}
