using System;


namespace MKVLibrary
{
    /// <summary>
    /// The exception that is thrown when the library reports an error
    /// </summary>
    public class MKVLibException
        : System.ApplicationException
    {
        /// <summary>
        /// Initializes a new instance of a MKVLibException class with specified error message
        /// </summary>
        /// <param name="message">The message that describes the error</param>
        public MKVLibException(string message)
            : base(message)
        {
        }


    }
}
