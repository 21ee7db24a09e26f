/*
 * Carries one log message to event handlers; the parameterless constructor gives an empty string,
 * not null.
 */
using System;

namespace Cytanor.Com
{
    public class LogEventArgs : EventArgs
    {
        public string message;

        public LogEventArgs()
        {
            this.message = string.Empty;
        }

        public LogEventArgs(string in_message)
        {
            this.message = in_message;
        }
    }
}
