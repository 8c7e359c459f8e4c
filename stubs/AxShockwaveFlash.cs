// A plain stand-in for the Adobe Flash Player ActiveX control, as its aximp wrapper
// AxShockwaveFlashObjects shows it. The player can't run here (no ActiveX under Mono on Linux), so
// this control plays no movie: it keeps what the host sets, shows the background colour, and lets a
// caller or a test play the movie's side with RaiseOnFSCommand and RaiseOnFlashCall.
using System.Drawing;
using System.Windows.Forms;

namespace AxShockwaveFlashObjects
{
    public delegate void _IShockwaveFlashEvents_FSCommandEventHandler( object sender, _IShockwaveFlashEvents_FSCommandEvent e );

    public delegate void _IShockwaveFlashEvents_FlashCallEventHandler( object sender, _IShockwaveFlashEvents_FlashCallEvent e );

    public class _IShockwaveFlashEvents_FSCommandEvent
    {
        public string command;
        public string args;
    }

    public class _IShockwaveFlashEvents_FlashCallEvent
    {
        public string request;
    }

    public class AxShockwaveFlash : Control
    {
        public event _IShockwaveFlashEvents_FSCommandEventHandler FSCommand;

        public event _IShockwaveFlashEvents_FlashCallEventHandler FlashCall;

        #region Public properties

        public string Movie
        {
            get
            {
                return _movie;
            }
            set
            {
                _movie = value;
            }
        }

        public string FlashVars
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

        /// <summary>
        /// 0xRRGGBB, shown opaque as the control's BackColor.
        /// </summary>
        public int BackgroundColor
        {
            get
            {
                return _backgroundColor;
            }
            set
            {
                _backgroundColor = value;
                BackColor = Color.FromArgb( 255, Color.FromArgb( value ) );
            }
        }

        /// <summary>
        /// The last request handed to CallFunction.
        /// </summary>
        public string LastRequest
        {
            get
            {
                return _lastRequest;
            }
        }

        #endregion Public properties

        #region Public methods

        public void EndInit()
        {
        }

        /// <summary>
        /// Hands an ExternalInterface request to the movie. With no movie the answer is undefined.
        /// </summary>
        public string CallFunction( string request )
        {
            _lastRequest = request;

            return "<undefined/>";
        }

        public void SetReturnValue( string returnValue )
        {
            _returnValue = returnValue;
        }

        /// <summary>
        /// The movie's fscommand.
        /// </summary>
        public void RaiseOnFSCommand( string command, string args )
        {
            _IShockwaveFlashEvents_FSCommandEventHandler handler = FSCommand;

            if ( handler != null )
            {
                handler( this, new _IShockwaveFlashEvents_FSCommandEvent() { command = command, args = args } );
            }
        }

        /// <summary>
        /// The movie's ExternalInterface call; returns what the handler gave to SetReturnValue.
        /// </summary>
        public string RaiseOnFlashCall( string request )
        {
            _IShockwaveFlashEvents_FlashCallEventHandler handler = FlashCall;

            _returnValue = null;

            if ( handler != null )
            {
                handler( this, new _IShockwaveFlashEvents_FlashCallEvent() { request = request } );
            }

            return _returnValue;
        }

        #endregion Public methods

        string _movie;
        string _flashVars;
        int _backgroundColor;
        string _lastRequest;
        string _returnValue;
    }
}
