namespace Gartelix.Dashboard.HipServAdapter
{
    using System;

    /// <summary>
    /// Fired when the HIPServ server cannot be reached or
    /// responds with something other than "200 OK."
    /// </summary>
    public class HipServException : System.ApplicationException
    {
        /// <summary>
        /// Holds the request error passed to the constructor. It is the only detail this exception
        /// carries, because the base message is left as the framework default.
        /// </summary>
        private HipServRequestError error;

        /// <summary>
        /// Gets the Error that HIPServ experienced.
        /// </summary>
        public HipServRequestError Error
        {
            // Read-only, so the error stays the one given at construction.
            get { return this.error; }
        }

        /// <summary>
        /// Returns a new instance of the HipServException class.
        /// </summary>
        /// <param name="err">The error that HIPServ gave.</param>
        public HipServException(HipServRequestError err) : base()
        {
            // Stored as given. A null argument is accepted and would surface later through Error.
            this.error = err;
        }        
    }

    /// <summary>
    /// Fired when the config file isn't found, 
    /// can't be opened, or is invalid.
    /// </summary>
    public class HipServConfigException : System.ApplicationException
    {
        /// <summary>
        /// Returns a new instance of the HipServConfigException class.
        /// </summary>
        /// <param name="message">The error message.</param>
        public HipServConfigException(string message) : base(message)
        {
        }
    }
}
