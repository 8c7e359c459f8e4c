// A small working replacement for Flash.External's ExternalInterfaceProxy, which no registry serves:
// own code, written from the control's calls and Flash's documented ExternalInterface XML format.
// It encodes calls to the movie, hands them to the player, and answers the movie's calls.
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Text;
using System.Xml.Linq;
using AxShockwaveFlashObjects;

namespace Flash.External
{
    public delegate object ExternalInterfaceCallEventHandler( object sender, ExternalInterfaceCallEventArgs e );

    public class ExternalInterfaceCallEventArgs : EventArgs
    {
        public ExternalInterfaceCallEventArgs( string functionName, object[] arguments )
        {
            _functionName = functionName;
            _arguments = arguments;
        }

        #region Public properties

        public string FunctionName
        {
            get
            {
                return _functionName;
            }
        }

        public object[] Arguments
        {
            get
            {
                return _arguments;
            }
        }

        #endregion Public properties

        string _functionName;
        object[] _arguments;
    }

    public class ExternalInterfaceProxy : IDisposable
    {
        public event ExternalInterfaceCallEventHandler ExternalInterfaceCall;

        #region Public methods

        public ExternalInterfaceProxy( AxShockwaveFlash player )
        {
            _player = player;
            _player.FlashCall += Player_FlashCall;
        }

        /// <summary>
        /// Calls a function of the movie and returns its decoded answer.
        /// </summary>
        public object Call( string functionName, params object[] arguments )
        {
            StringBuilder request = new StringBuilder();

            request.Append( "<invoke name=\"" ).Append( SecurityElement.Escape( functionName ) ).Append( "\" returntype=\"xml\"><arguments>" );

            foreach ( object argument in arguments )
            {
                request.Append( Encode( argument ) );
            }

            request.Append( "</arguments></invoke>" );

            return Decode( XElement.Parse( _player.CallFunction( request.ToString() ) ) );
        }

        public void Dispose()
        {
            _player.FlashCall -= Player_FlashCall;
        }

        #endregion Public methods

        #region Private helper methods

        private static string Encode( object value )
        {
            if ( value == null )
                return "<null/>";

            if ( value is string )
                return "<string>" + SecurityElement.Escape( (string)value ) + "</string>";

            if ( value is bool )
                return (bool)value ? "<true/>" : "<false/>";

            StringBuilder result = new StringBuilder();

            if ( value is IDictionary )
            {
                result.Append( "<object>" );

                foreach ( DictionaryEntry entry in (IDictionary)value )
                {
                    AppendProperty( result, entry.Key.ToString(), entry.Value );
                }

                return result.Append( "</object>" ).ToString();
            }

            if ( value is IList )
            {
                IList list = (IList)value;

                result.Append( "<array>" );

                for ( int index = 0; index < list.Count; index++ )
                {
                    AppendProperty( result, index.ToString( CultureInfo.InvariantCulture ), list[index] );
                }

                return result.Append( "</array>" ).ToString();
            }

            return "<number>" + Convert.ToDouble( value, CultureInfo.InvariantCulture ).ToString( "R", CultureInfo.InvariantCulture ) + "</number>";
        }

        private static void AppendProperty( StringBuilder result, string id, object value )
        {
            result.Append( "<property id=\"" ).Append( SecurityElement.Escape( id ) ).Append( "\">" ).Append( Encode( value ) ).Append( "</property>" );
        }

        /// <summary>
        /// undefined and null give null, an object a Hashtable, an array an ArrayList.
        /// </summary>
        private static object Decode( XElement element )
        {
            switch ( element.Name.LocalName )
            {
                case "string":
                    return element.Value;
                case "number":
                    return Double.Parse( element.Value, CultureInfo.InvariantCulture );
                case "true":
                    return true;
                case "false":
                    return false;
                case "object":
                    Hashtable table = new Hashtable();

                    foreach ( XElement property in element.Elements( "property" ) )
                    {
                        table[(string)property.Attribute( "id" )] = Decode( property.Elements().First() );
                    }

                    return table;
                case "array":
                    ArrayList list = new ArrayList();

                    foreach ( XElement property in element.Elements( "property" ) )
                    {
                        list.Add( Decode( property.Elements().First() ) );
                    }

                    return list;
                default:
                    return null;
            }
        }

        #endregion Private helper methods

        #region Event handlers

        /// <summary>
        /// A call from the movie: raises ExternalInterfaceCall and hands the result back to the player.
        /// </summary>
        private void Player_FlashCall( object sender, _IShockwaveFlashEvents_FlashCallEvent e )
        {
            XElement invoke = XElement.Parse( e.request );
            object[] arguments = invoke.Elements( "arguments" ).Elements().Select( Decode ).ToArray();
            ExternalInterfaceCallEventHandler handler = ExternalInterfaceCall;
            object result = null;

            if ( handler != null )
            {
                result = handler( this, new ExternalInterfaceCallEventArgs( (string)invoke.Attribute( "name" ), arguments ) );
            }

            _player.SetReturnValue( Encode( result ) );
        }

        #endregion Event handlers

        AxShockwaveFlash _player;
    }
}
