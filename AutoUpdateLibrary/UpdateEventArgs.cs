/*
 * Carries the result of an update step to event handlers, optionally with the exception or event
 * arguments behind that result.
 */
using System;

namespace AutoUpdateLibrary
{
    public class UpdateEventArgs : EventArgs
    {
        public UpdateStatus Result { get; set; }

        public Exception InnerException { get; set; }

        public EventArgs InnerEventArgs { get; set; }

        public UpdateEventArgs(UpdateStatus status, Exception e = null, EventArgs a = null)
        {
            this.Result = status;
            this.InnerException = e;
            this.InnerEventArgs = a;
        }
    }
}
