/*
 * Shared vocabulary for sending and receiving display images: codec and callback-cause enums, the
 * two event signatures, display descriptions, and the interfaces that a sender, a receiver and a
 * display enumerator present. A display carries its device name, a Resolution wrapping its bounds,
 * and two flags. A sender is pointed at one of these displays, while a receiver asks for an area
 * with RequireImage and is handed the decoded image through ReceiveImageEvent.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Quasalia.Komado.KomadoCore
{
    public enum CodecKind
    {
        Jpeg,
        Png,
        Bmp
    }

    public enum CallbackCause
    {
        CONNECT,
        PEER_CLOSE,
        SCREEN_CHANGE,
        ACTIVE_ERROR
    }

    public delegate void KomadoCallbackHandler(bool bSuccess, CallbackCause cause, string message);

    /// <summary>
    /// Delivers the image with two rectangles: the renewal area the image covers and the screen it
    /// belongs to.
    /// </summary>
    public delegate void ReceiveImageHandler(Image image, Rectangle renewalRect, Rectangle screenRect);

    public class Resolution
    {
        private Rectangle rect;

        public Resolution(Rectangle rect)
        {
            this.rect = rect;
        }

        /// <summary>The display's bounds on the desktop.</summary>
        public Rectangle Rect
        {
            get { return (rect); }
        }
    }

    public class Display
    {
        private string deviceName;
        private Resolution currentResolution;
        private bool isPrimaryDisplay;
        private bool isKomadoVideoDevice;

        public Display(string deviceName, Rectangle bounds, bool isPrimaryDisplay, bool isKomadoVideoDevice)
        {
            this.deviceName = deviceName;
            // The bounds are wrapped once here and exposed only through CurrentResolution.Rect,
            // with no setter, so a changed layout needs a new Display.
            this.currentResolution = new Resolution(bounds);
            this.isPrimaryDisplay = isPrimaryDisplay;
            this.isKomadoVideoDevice = isKomadoVideoDevice;
        }

        public string DeviceName
        {
            get { return (deviceName); }
        }

        public Resolution CurrentResolution
        {
            get { return (currentResolution); }
        }

        public bool IsPrimaryDisplay
        {
            get { return (isPrimaryDisplay); }
        }

        public bool IsKomadoVideoDevice
        {
            get { return (isKomadoVideoDevice); }
        }
    }

    public interface IDisplayManager
    {
        IList<Display> EnumerateDisplayInfo();
    }

    public interface IAntennaSender : IDisposable
    {
        bool IsRunning();
        Display SelectedDisplay { get; set; }
        int Quality { get; set; }

        event KomadoCallbackHandler CallbackEvent;
    }

    public interface IAntennaReceiver : IDisposable
    {
        bool IsRunning();
        void RequireImage(Rectangle rect, CodecKind codec);

        event KomadoCallbackHandler CallbackEvent;
        event ReceiveImageHandler ReceiveImageEvent;
    }
}
