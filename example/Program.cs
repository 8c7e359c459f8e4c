using System;
using System.Windows.Forms;
using PrireNix;

namespace Example
{
    /// <summary>
    /// Hosts a PrireNixControl in a window: each argument key=value goes into FlashVars, and the
    /// control's events are written to the console.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main( string[] args )
        {
            Form form = new Form();
            PrireNixControl control = new PrireNixControl();

            control.Dock = DockStyle.Fill;
            form.Controls.Add( control );

            foreach ( string argument in args )
            {
                int separator = argument.IndexOf( '=' );

                if ( separator > 0 )
                    control.FlashVars[argument.Substring( 0, separator )] = argument.Substring( separator + 1 );
            }

            control.Restart += ( sender, e ) => Console.WriteLine( "Restart" );
            control.Trace += ( sender, e ) => Console.WriteLine( "Trace: " + e.TraceMessage );
            control.Crashed += ( sender, e ) => Console.WriteLine( "Crashed" );
            form.Shown += ( sender, e ) => control.Start();

            Application.Run( form );
        }
    }
}
