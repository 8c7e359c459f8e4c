/*
 * Tests drive a PrireNixControl through the AxShockwaveFlash it hosts as Controls[0]. They play
 * the movie's side with RaiseOnFSCommand and RaiseOnFlashCall, then read back what the control
 * handed the player: FlashVars, Movie and the last CallFunction request. The watchdog tests run in
 * real time for tens of seconds and wait with Pump, which keeps this thread's message loop turning
 * so the control's Invoked restart can run. Properties turns a ChangeInstance request into a map
 * from property id to XML for comparison. Each test builds and disposes its own control.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using AxShockwaveFlashObjects;
using Xunit;

namespace PrireNix.Tests
{
    // One class, so the tests run one after another on the one display.
    public class PrireNixControlTests
    {
        #region Start

        [Fact]
        public void StartHandsThePlayerFlashVarsAndMovie()
        {
            using ( PrireNixControl control = new PrireNixControl() )
            {
                control.FlashVars = new Dictionary<string, string>() { { "a", "1" }, { "b", "x y\t\u00e9" } };
                control.AppPath = Path.Combine( Path.GetTempPath(), "prirenix-tests" );

                control.Start();

                AxShockwaveFlash player = (AxShockwaveFlash)control.Controls[0];
                // Pairs are joined with & in insertion order, and values are percent-encoded as
                // UTF-8: "x y\té" gives x%20y%09%C3%A9, with space as %20 rather than +, tab as
                // %09 and é as its two bytes C3 A9.
                Assert.Equal( "a=1&b=x%20y%09%C3%A9", player.FlashVars );
                Assert.Equal( Path.Combine( control.AppPath, "prirenix.swf" ), player.Movie );
            }
        }

        #endregion Start

        #region Movie to host

        [Fact]
        public void FSCommandsRaiseRestartAndTrace()
        {
            using ( PrireNixControl control = new PrireNixControl() )
            {
                int restarts = 0;
                List<string> traces = new List<string>();
                control.Restart += ( sender, e ) => restarts++;
                control.Trace += ( sender, e ) => traces.Add( e.TraceMessage );
                AxShockwaveFlash player = (AxShockwaveFlash)control.Controls[0];

                // Only configcheck with the argument "changed" raises Restart. Other arguments and
                // unknown commands are ignored, and trace passes its argument on as TraceMessage.
                player.RaiseOnFSCommand( "configcheck", "changed" );
                Assert.Equal( 1, restarts );

                player.RaiseOnFSCommand( "configcheck", "unchanged" );
                player.RaiseOnFSCommand( "unknown", "changed" );
                player.RaiseOnFSCommand( "trace", "hello" );

                Assert.Equal( 1, restarts );
                Assert.Equal( new[] { "hello" }, traces );
            }
        }

        [Fact]
        public void CallsFromTheMovieAreAnsweredNull()
        {
            using ( PrireNixControl control = new PrireNixControl() )
            {
                AxShockwaveFlash player = (AxShockwaveFlash)control.Controls[0];

                // The call's name and its string and number arguments make no difference: with no
                // answer from the host, the player gets the encoded null.
                string answer = player.RaiseOnFlashCall( "<invoke name=\"anything\" returntype=\"xml\"><arguments><string>a</string><number>1.5</number></arguments></invoke>" );

                Assert.Equal( "<null/>", answer );
            }
        }

        #endregion Movie to host

        #region ChangeInstance

        [Fact]
        public void ChangeInstanceCallsTheMovieWithTheConfiguration()
        {
            using ( PrireNixControl control = new PrireNixControl() )
            {
                control.FlashVars = new Dictionary<string, string>() { { "lang", "en" }, { "iid", "x" } };
                AxShockwaveFlash player = (AxShockwaveFlash)control.Controls[0];

                // The one object argument holds the FlashVars entries together with the call's
                // values. The FlashVars "iid" of "x" is replaced by the number 7, while "lang"
                // stays a string.
                control.ChangeInstance( 7, 3, "p1", 2 );

                Assert.Equal( "changeInstance", (string)XElement.Parse( player.LastRequest ).Attribute( "name" ) );
                Assert.Equal( new Dictionary<string, string>()
                {
                    { "lang", "<string>en</string>" },
                    { "iid", "<number>7</number>" },
                    { "did", "<number>3</number>" },
                    { "previewName", "<string>p1</string>" },
                    { "transitionTime", "<number>2</number>" }
                }, Properties( player.LastRequest ) );

                // An empty preview name leaves the previewName property out instead of sending an
                // empty string.
                control.ChangeInstance( 7, 3, "", 2 );

                Assert.False( Properties( player.LastRequest ).ContainsKey( "previewName" ) );
            }
        }

        #endregion ChangeInstance

        #region Watchdog

        [Fact]
        public void WatchdogRestartsThePlayerOnceKeepalivesStop()
        {
            using ( PrireNixControl control = new PrireNixControl() )
            {
                int crashes = 0;
                // Interlocked and Volatile keep the count exact and visible in case Crashed is
                // raised on a thread other than this one.
                control.Crashed += ( sender, e ) => Interlocked.Increment( ref crashes );
                // The control needs a window handle before anything can Invoke onto this thread,
                // so it is created before the watchdog has to restart the player.
                control.CreateControl();
                control.Start();
                AxShockwaveFlash player = (AxShockwaveFlash)control.Controls[0];

                // Keepalives past the check at 10 s; the last one, at about 13 s, is first missed by
                // the check at 25 s.
                for ( int second = 0; second < 14; second++ )
                {
                    player.RaiseOnFSCommand( "keepalive", "" );
                    Pump( () => false, 1 );
                }

                // The check at 10 s fell inside the run of keepalives, so nothing has crashed yet.
                Assert.Equal( 0, Volatile.Read( ref crashes ) );

                // Waits up to 16 s, which covers the check at 25 s, about 11 s after the loop
                // ends. It stops as soon as Crashed fires.
                Pump( () => Volatile.Read( ref crashes ) > 0, 16 );

                AxShockwaveFlash restarted = (AxShockwaveFlash)control.Controls[0];
                Assert.Equal( 1, Volatile.Read( ref crashes ) );
                // A restart puts a new player at Controls[0] and loads the same movie path into
                // it.
                Assert.NotSame( player, restarted );
                Assert.Equal( Path.Combine( control.AppPath, "prirenix.swf" ), restarted.Movie );

                // The restarted movie gets its own 10 s, so the check 5 s on leaves it be.
                Pump( () => Volatile.Read( ref crashes ) > 1, 6 );

                Assert.Equal( 1, Volatile.Read( ref crashes ) );
                Assert.Same( restarted, control.Controls[0] );
            }
        }

        [Fact]
        public void WatchdogWithoutAutoRestartKeepsThePlayer()
        {
            using ( PrireNixControl control = new PrireNixControl() )
            {
                int crashes = 0;
                // Start is never called and no keepalive is sent, yet the test expects Crashed
                // within 16 s. With auto-restart off, the same player must stay in place.
                control.CrashAutoRestart = false;
                control.Crashed += ( sender, e ) => Interlocked.Increment( ref crashes );
                control.CreateControl();
                AxShockwaveFlash player = (AxShockwaveFlash)control.Controls[0];

                Pump( () => Volatile.Read( ref crashes ) > 0, 16 );

                Assert.Equal( 1, Volatile.Read( ref crashes ) );
                Assert.Same( player, control.Controls[0] );
            }
        }

        #endregion Watchdog

        #region Teardown

        [Fact]
        public void DisposingTearsThePlayerDown()
        {
            // There is no using block, because the checks run after Dispose.
            PrireNixControl control = new PrireNixControl();
            List<string> traces = new List<string>();
            control.Trace += ( sender, e ) => traces.Add( e.TraceMessage );
            control.CreateControl();
            AxShockwaveFlash player = (AxShockwaveFlash)control.Controls[0];

            control.Dispose();
            // The stub still raises events once it is disposed, so an empty trace list shows the
            // control no longer listens to this player.
            player.RaiseOnFSCommand( "trace", "late" );

            Assert.Empty( control.Controls );
            Assert.True( player.IsDisposed );
            Assert.Empty( traces );
        }

        #endregion Teardown

        #region Private helper methods

        /// <summary>
        /// Pumps the test thread's messages, where the control's restart is Invoked, until the
        /// condition holds or the seconds are up.
        /// </summary>
        private static void Pump( Func<bool> condition, double seconds )
        {
            // The wall clock bounds the wait. The method returns without failing when time runs
            // out, so the caller's asserts decide the test; with () => false it simply waits the
            // full time.
            DateTime end = DateTime.Now.AddSeconds( seconds );

            while ( !condition() && DateTime.Now < end )
            {
                Application.DoEvents();
                // Sleeping 20 ms between passes keeps the loop from spinning while timers and
                // Invoked calls come due.
                Thread.Sleep( 20 );
            }
        }

        /// <summary>
        /// The properties of the one object argument of an invoke request, each value as XML.
        /// </summary>
        private static Dictionary<string, string> Properties( string request )
        {
            // Single throws unless the request has exactly one object argument.
            XElement argument = XElement.Parse( request ).Element( "arguments" ).Elements( "object" ).Single();

            // ToDictionary throws on a repeated id. Each value is the property's single child with
            // no formatting, for example <number>7</number>.
            return argument.Elements( "property" ).ToDictionary( property => (string)property.Attribute( "id" ), property => property.Elements().Single().ToString( SaveOptions.DisableFormatting ) );
        }

        #endregion Private helper methods
    }
}
