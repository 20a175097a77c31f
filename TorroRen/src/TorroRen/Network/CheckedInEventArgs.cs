/*
 * Carries a check-in's outcome to event handlers: whether it was the initial check-in, and an
 * optional exception, with HasError true exactly when one was supplied.
 */
using System;

namespace TorroRen.Network
{
    public class CheckedInEventArgs : EventArgs
	{
		public bool HasError
		{
			get { return this.Error != null; }
		}

		public Exception Error { get; private set; }

        public bool IsInitialCheckIn { get; private set; }

		internal CheckedInEventArgs(bool IsInitialCheckIn) : this(IsInitialCheckIn, null) { }

        internal CheckedInEventArgs(bool isInitialCheckin, Exception error)
        {
            this.IsInitialCheckIn = isInitialCheckin;
            this.Error = error;
        }
        
    }
}
