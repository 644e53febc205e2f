/*
 * Checks the watchdog's display rescue. When the primary display is the Komado video and another
 * display exists, the other display becomes primary at the origin and the Komado one is placed
 * right of it, all recorded in Module1's static state. With no other display, or with no primary
 * Komado video, nothing is recorded. Also checks that Terminate returns and that a fired thread
 * exception reaches every subscribed handler in order.
 */
using System.Collections.Generic;
using System.Drawing;
using Quasalia.Komado.KomadoCore;
using Quasalia.Komado.KomadoEngine;
using Xunit;

namespace Komado.Tests
{
    public class HostTests
    {
        [Fact]
        public void PrimaryKomadoVideoIsMovedBesideTheOtherDisplay()
        {
            var komado = new Display(@"\\.\DISPLAY1", new Rectangle(0, 0, 1024, 768), true, true);
            var other = new Display(@"\\.\DISPLAY2", new Rectangle(1024, 0, 800, 600), false, false);

            Assert.True(WatchDog.RescuePrimaryKomadoVideo(new List<Display> { komado, other }));
            Assert.Equal(@"\\.\DISPLAY2", Module1.PrimaryDisplay);
            // The other display is 800 wide, so it moves to 0,0 and the Komado display sits right
            // after it at x = 800.
            Assert.Equal(new Point(0, 0), Module1.DisplayPositions[@"\\.\DISPLAY2"]);
            Assert.Equal(new Point(800, 0), Module1.DisplayPositions[@"\\.\DISPLAY1"]);
        }

        [Fact]
        public void DisplaysAreLeftAloneWithoutAPrimaryKomadoVideoAndAnother()
        {
            var alone = new Display(@"\\.\DISPLAY3", new Rectangle(0, 0, 1024, 768), true, true);
            var notKomado = new Display(@"\\.\DISPLAY4", new Rectangle(0, 0, 1024, 768), true, false);
            var notPrimary = new Display(@"\\.\DISPLAY5", new Rectangle(1024, 0, 1024, 768), false, true);

            // A lone primary Komado display has nowhere to go, and a pair without a primary Komado
            // display needs nothing, so both calls return false.
            Assert.False(WatchDog.RescuePrimaryKomadoVideo(new List<Display> { alone }));
            Assert.False(WatchDog.RescuePrimaryKomadoVideo(new List<Display> { notKomado, notPrimary }));
            // None of these device names was given a position.
            Assert.DoesNotContain(new[] { @"\\.\DISPLAY3", @"\\.\DISPLAY4", @"\\.\DISPLAY5" }, Module1.DisplayPositions.ContainsKey);
        }

        [Fact]
        public void TerminateReturnsAndThreadExceptionsReachEveryHandler()
        {
            // This is called before anything else in the test and must simply return.
            Manager.Terminate();

            var heard = new List<string>();
            Manager.ThreadExceptionHandler first = m => heard.Add("first " + m);
            Manager.ThreadExceptionHandler second = m => heard.Add("second " + m);
            Manager.ThreadExceptionEvent += first;
            Manager.ThreadExceptionEvent += second;
            try
            {
                Manager.FireThreadException("boom");
            }
            finally
            {
                Manager.ThreadExceptionEvent -= first;
                Manager.ThreadExceptionEvent -= second;
            }
            // Both handlers heard the message, in the order they were added.
            Assert.Equal(new[] { "first boom", "second boom" }, heard);
        }
    }
}
