/*
 * Event data with one settable string, TraceMessage, which the control's Trace event carries to
 * handlers; it is null until set.
 */
using System;

namespace PrireNix
{
    public class TraceEventArgs : EventArgs
    {
        #region Public properties

        public string TraceMessage
        {
            get
            {
                return _traceMessage;
            }
            set
            {
                _traceMessage = value;
            }
        }

        #endregion Public properties

        string _traceMessage;
    }
}
