using System;

namespace renvevio.JabberLib
{
    /// <summary>
    /// Thrown when an operation requires a logged-in session.
    /// </summary>
    public class NotLoggedInException : Exception
    {
        /// <summary>
        /// Carries no message and no inner exception.
        /// </summary>
        public NotLoggedInException()
        {
        }
    }
}
