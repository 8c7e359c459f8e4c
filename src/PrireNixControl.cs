/*
 * Hosts a Flash movie in a Windows Forms control and watches whether it is still alive. The
 * constructor builds the ActiveX player and its ExternalInterface proxy, then starts a timer that
 * checks whether the movie's "keepalive" FSCommand arrived within the last 10 s. When it has not,
 * Crashed is raised, and if CrashAutoRestart is set the player is rebuilt on the UI thread and
 * Start runs again. Start passes FlashVars to the player as a URL-encoded query string and loads
 * prirenix.swf from AppPath. Other FSCommands from the movie become Restart and Trace events, and
 * ChangeInstance sends FlashVars plus instance settings to the movie's changeInstance function.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using AxShockwaveFlashObjects;
using Flash.External;
using System.Threading;

namespace PrireNix
{
    public partial class PrireNixControl : UserControl
    {
        /// <summary>
        /// Subscribing is lock-free. The combined delegate is stored only if the field still holds
        /// the delegate that was read. If another thread changed it in between, CompareExchange
        /// returns the newer value and the loop retries with it.
        /// </summary>
        public event EventHandler Restart
        {
            add
            {
                EventHandler oldHandler;
                EventHandler origHandler = _restartHandler;
                do
                {
                    oldHandler = origHandler;
                    EventHandler newHandler = (EventHandler)Delegate.Combine( oldHandler, value );
                    origHandler = Interlocked.CompareExchange( ref _restartHandler, newHandler, oldHandler );
                }
                while ( origHandler != oldHandler );
            }
            remove
            {
                EventHandler oldHandler;
                EventHandler origHandler = _restartHandler;
                do
                {
                    oldHandler = origHandler;
                    EventHandler newHandler = (EventHandler)Delegate.Remove( oldHandler, value );
                    origHandler = Interlocked.CompareExchange( ref _restartHandler, newHandler, oldHandler );
                }
                while ( origHandler != oldHandler );
            }
        }

        /// <summary>
        /// Uses the same compare-and-retry loop as Restart, on the trace handler field.
        /// </summary>
        public event EventHandler<TraceEventArgs> Trace
        {
            add
            {
                EventHandler<TraceEventArgs> oldHandler;
                EventHandler<TraceEventArgs> origHandler;

                origHandler = _traceHandler;

                do
                {
                    oldHandler = origHandler;
                    EventHandler<TraceEventArgs> newHandler = (EventHandler<TraceEventArgs>)Delegate.Combine( oldHandler, value );
                    origHandler = Interlocked.CompareExchange( ref _traceHandler, newHandler, oldHandler );
                }
                while ( origHandler != oldHandler );
            }
            remove
            {
                EventHandler<TraceEventArgs> oldHandler;
                EventHandler<TraceEventArgs> origHandler;

                origHandler = _traceHandler;

                do
                {
                    oldHandler = origHandler;
                    EventHandler<TraceEventArgs> newHandler = (EventHandler<TraceEventArgs>)Delegate.Remove( oldHandler, value );
                    origHandler = Interlocked.CompareExchange( ref _traceHandler, newHandler, oldHandler );
                }
                while ( origHandler != oldHandler );
            }
        }

        /// <summary>
        /// Uses the same compare-and-retry loop. Handlers are called on the timer's thread-pool
        /// thread, not the UI thread.
        /// </summary>
        public event EventHandler Crashed
        {
            add
            {
                EventHandler oldHandler;
                EventHandler origHandler;

                origHandler = _crashedHandler;

                do
                {
                    oldHandler = origHandler;
                    EventHandler newHandler = (EventHandler)Delegate.Combine( oldHandler, value );
                    origHandler = Interlocked.CompareExchange( ref _crashedHandler, newHandler, oldHandler );
                }
                while ( origHandler != oldHandler );
            }
            remove
            {
                EventHandler oldHandler;
                EventHandler origHandler;

                origHandler = _crashedHandler;

                do
                {
                    oldHandler = origHandler;
                    EventHandler newHandler = (EventHandler)Delegate.Remove( oldHandler, value );
                    origHandler = Interlocked.CompareExchange( ref _crashedHandler, newHandler, oldHandler );
                }
                while ( origHandler != oldHandler );
            }
        }

        #region Public properties

        /// <summary>
        /// Start and ChangeInstance both enumerate this dictionary, so it must not be null when
        /// they run. Changes made after Start reach the movie only through the next Start or
        /// ChangeInstance.
        /// </summary>
        public Dictionary<string, string> FlashVars
        {
            get
            {
                return _flashVars;
            }
            set
            {
                _flashVars = value;
            }
        }

        public string AppPath
        {
            get
            {
                return _appPath;
            }
            set
            {
                _appPath = value;
            }
        }

        /// <summary>
        /// Read on the timer thread inside OnCrashed, so it decides whether each detected crash
        /// rebuilds the player.
        /// </summary>
        public bool CrashAutoRestart
        {
            get
            {
                return _crashAutoRestart;
            }
            set
            {
                _crashAutoRestart = value;
            }
        }

        #endregion Public properties

        #region Public methods

        /// <summary>
        /// The player is created after InitializeComponent, and the timer is created last, so
        /// CheckWorker never runs before a player exists.
        /// </summary>
        public PrireNixControl()
        {
            CrashAutoRestart = true;
            // Defaults to the folder of this assembly; Start looks for prirenix.swf there.
            AppPath = Path.GetDirectoryName( Assembly.GetExecutingAssembly().Location );

            FlashVars = new Dictionary<string, string>();
            InitializeComponent();

            CreateFlashObject();

            // The first check runs after 10 000 ms, then every 5 000 ms until the timer is
            // disposed in Dispose.
            _checkTimer = new System.Threading.Timer( CheckWorker, null, 10000, 5000 );
        }

        public void Start()
        {
            // FlashVars are assigned before Movie so the movie is loaded with them already in
            // place. The movie gets 10 s from here to send its first keepalive.
            _lastKeepAlive = DateTime.Now;
            _flashObject.FlashVars = GetFlashVars();

            _flashObject.Movie = Path.Combine( AppPath, "prirenix.swf" );
        }

        /// <param name="instanceId"> Id of instance to set.</param>
        /// <param name="domainId"> Domain of instance, if 0 - generic instance is set.</param>
        public void ChangeInstance( int instanceId, int domainId = 0, string previewName = null, int transitionTime = 5 )
        {
            // FlashVars are copied into a new table so the four entries added below override
            // same-named keys without changing the caller's dictionary. For example, FlashVars
            // {"iid":"3"} with ChangeInstance(7) sends iid=7 as an int, did=0, transitionTime=5
            // and no previewName.
            Hashtable additionalFlashVars = new Hashtable();

            foreach ( var item in FlashVars )
            {
                additionalFlashVars[item.Key] = item.Value;
            }

            additionalFlashVars["iid"] = instanceId;
            additionalFlashVars["did"] = domainId;

            if ( !String.IsNullOrEmpty( previewName ) )
                additionalFlashVars["previewName"] = previewName;

            additionalFlashVars["transitionTime"] = transitionTime;

            _proxy.Call( "changeInstance", additionalFlashVars );
        }

        #endregion Public methods

        #region Private methods

        /// <summary>
        /// DestroyFlashObject runs first, so a restart replaces the current player and its proxy
        /// instead of adding a second one.
        /// </summary>
        private void CreateFlashObject()
        {
            DestroyFlashObject();

            _flashObject = new AxShockwaveFlash();

            Controls.Add( _flashObject );
            _flashObject.Dock = DockStyle.Fill;
            _flashObject.Enabled = true;
            _flashObject.EndInit();
            _flashObject.BackgroundColor = 5263440;
            _flashObject.FSCommand += FlashObject_FSCommand;
            _proxy = new ExternalInterfaceProxy( _flashObject );
            _proxy.ExternalInterfaceCall += Proxy_ExternalInterfaceCall;
        }

        /// <summary>
        /// Handlers are detached before disposal, so the disposed player and proxy no longer call
        /// into this control. Both fields end as null.
        /// </summary>
        private void DestroyFlashObject()
        {
            if ( _flashObject != null )
            {
                Controls.Remove( _flashObject );

                if ( _proxy != null )
                    _proxy.ExternalInterfaceCall -= Proxy_ExternalInterfaceCall;
                _proxy.Dispose();
                _proxy = null;

                _flashObject.FSCommand -= FlashObject_FSCommand;
                _flashObject.Dispose();
                _flashObject = null;
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. Because keepalives are checked every 5 s against a 10 s
        /// limit, a movie that stops sending them at time t is reported between t+10 s and t+15 s.
        /// Without auto-restart nothing resets _lastKeepAlive, so OnCrashed fires again on every
        /// later tick. Until Start first sets it, _lastKeepAlive holds its default value, so the
        /// first tick already counts as a crash.
        /// </summary>
        private void CheckWorker( object state )
        {
            // Check if flash should be running
            if ( ( DateTime.Now - _lastKeepAlive ).TotalSeconds > 10 )
            {
                // Any exception is swallowed, including one from Invoke or from a Crashed handler,
                // so the timer thread keeps running and later ticks still check.
                try
                {
                    OnCrashed();
                }
                catch
                {
                }
            }
        }

        #region Private helper methods

        /// <summary>
        /// Pairs are joined as key=value with '&amp;', in the dictionary's enumeration order. For
        /// example, {"a b":"x&amp;y"} becomes "a%20b=x%26y". When additional vars are given, they
        /// are merged into a copy and win on equal keys.
        /// </summary>
        private string GetFlashVars( Dictionary<string, string> additionalFlashVars = null )
        {
            Dictionary<string, string> vars;

            if ( additionalFlashVars == null )
            {
                vars = FlashVars;
            }
            else
            {
                vars = new Dictionary<string, string>( FlashVars );

                foreach ( var pair in additionalFlashVars )
                {
                    vars[pair.Key] = pair.Value;
                }
            }

            var result = new StringBuilder();
            foreach ( var pair in vars )
            {
                if ( result.Length > 0 ) result.Append( '&' );
                result.Append( UrlEncode( pair.Key ) );
                result.Append( '=' );
                result.Append( UrlEncode( pair.Value ) );
            }

            return result.ToString();
        }

        /// <summary>
        /// Encoding.UTF8.GetBytes throws on null, so every key and value passed here must be
        /// non-null.
        /// </summary>
        private string UrlEncode( string value )
        {
            const string AlphaNumeric =
                "0123456789" +
                "abcdefghijklmnopqrstuvwxyz" +
                "ABCDEFGHIJKLMNOPQRSTUVWXYZ";

            const string Unreserved = "-_.!~*'()";

            StringBuilder result = new StringBuilder();

            // Letters, digits and -_.!~*'() are kept. Every other byte of the value's UTF-8 form
            // is written as % plus two hex digits, for example a space (0x20) becomes "%20", a tab
            // (0x9) "%09" and an e with acute accent (U+00E9) "%C3%A9".
            foreach ( byte symbol in Encoding.UTF8.GetBytes( value ) )
            {
                // Each byte is cast to a char for the lookup. Bytes 0x80 and above map to
                // characters outside both sets, so every byte of a multibyte character is
                // percent-encoded.
                if ( AlphaNumeric.Contains( (char)symbol ) || Unreserved.Contains( (char)symbol ) )
                {
                    result.Append( (char)symbol );
                }
                else
                {
                    result.AppendFormat( "%{0:X2}", symbol );
                }
            }

            return result.ToString();
        }

        #endregion Private helper methods

        #region Event handlers

        /// <summary>
        /// Only "configcheck" with args "changed", "trace" and "keepalive" have an effect. Any
        /// other command, or "configcheck" with other args, is ignored.
        /// </summary>
        private void FlashObject_FSCommand( object sender, _IShockwaveFlashEvents_FSCommandEvent e )
        {
            if ( e.command == "configcheck" && e.args == "changed" )
            {
                OnRestart();
            }
            else if ( e.command == "trace" )
            {
                OnTrace( e.args );
            }
            else if ( e.command == "keepalive" )
            {
                // This timestamp is what CheckWorker compares against its 10 s limit.
                _lastKeepAlive = DateTime.Now;
            }
        }

        /// <summary>
        /// Every ExternalInterface call coming from the movie is answered with null.
        /// </summary>
        private object Proxy_ExternalInterfaceCall( object sender, ExternalInterfaceCallEventArgs e )
        {
            return null;
        }

        #endregion Event handlers

        #region Raising events

        /// <summary>
        /// The handler field is copied into a local first, so a concurrent remove between the null
        /// check and the call cannot leave a null delegate to invoke.
        /// </summary>
        protected virtual void OnRestart()
        {
            // Trigger restart event
            EventHandler handler = _restartHandler;

            if ( handler != null )
            {
                handler( this, EventArgs.Empty );
            }
        }

        /// <summary>
        /// When no one has subscribed, trace messages go to the debug output instead of being lost.
        /// </summary>
        protected virtual void OnTrace( string traceMessage )
        {
            EventHandler<TraceEventArgs> handler = _traceHandler;

            if ( handler == null )
            {
                Debug.WriteLine( traceMessage );
            }
            else
            {
                handler( this, new TraceEventArgs() { TraceMessage = traceMessage } );
            }
        }

        /// <summary>
        /// Called from the timer thread. Invoke marshals the rebuild to the UI thread, which owns
        /// the ActiveX control, and blocks until it finishes. Start resets _lastKeepAlive, so the
        /// next tick does not report a crash again straight away. Crashed is raised afterwards,
        /// still on the timer thread.
        /// </summary>
        protected virtual void OnCrashed()
        {
            // Restart flash object if crashed
            if ( CrashAutoRestart )
            {
                Invoke( (Action)( () =>
                {
                    CreateFlashObject();
                    Start();
                } ) );
            }

            EventHandler handler = _crashedHandler;

            if ( handler != null )
            {
                handler( this, EventArgs.Empty );
            }
        }
        #endregion Raising events

        /// <summary>
        /// The player is torn down together with the window handle. The check timer is stopped
        /// separately, in Dispose.
        /// </summary>
        protected override void OnHandleDestroyed( EventArgs e )
        {
            base.OnHandleDestroyed( e );

            DestroyFlashObject();
        }
        #endregion Private methods

        /// <summary>
        /// Written only through the CompareExchange loops in the event accessors, and read once
        /// into a local by the On* methods.
        /// </summary>
        EventHandler _restartHandler; EventHandler<TraceEventArgs> _traceHandler; EventHandler _crashedHandler;

        /// <summary>
        /// Written by Start and by the keepalive FSCommand, and read on the timer thread by
        /// CheckWorker.
        /// </summary>
        DateTime _lastKeepAlive;
        System.Threading.Timer _checkTimer;

        ExternalInterfaceProxy _proxy;
        /// <summary>
        /// Replaced by each CreateFlashObject call and set to null by DestroyFlashObject, always
        /// together with _proxy.
        /// </summary>
        AxShockwaveFlash _flashObject;

        Dictionary<string, string> _flashVars;
        string _appPath;

        bool _crashAutoRestart;
    }
}
