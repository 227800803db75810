namespace Stiply
{
    using System;

    /// <summary>
    /// Thrown when the e-signature service answers with a status code other than 200; the message
    /// is the service's own.
    /// </summary>
    public class StiplyException : Exception
    {
        public StiplyException(string message)
            : base(message)
        {
        }
    }
}
