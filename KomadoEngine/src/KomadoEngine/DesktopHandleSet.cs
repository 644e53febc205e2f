/*
 * Holds window-station and desktop handles: the current ones to restore, and those to close.
 */
namespace Quasalia.Komado.KomadoEngine
{
    public struct DesktopHandleSet
    {
        public unsafe HDESK__* hdeskCurrent;
        public unsafe HDESK__* hdesk;
        public unsafe HWINSTA__* hwinstaCurrent;
        public unsafe HWINSTA__* hwinsta;
    }
}
