using System;

namespace TcCore.Licence
{
    /// <summary>
    /// The licence or registration server answered 409 (conflict).
    /// </summary>
    public class Http409ConfictException : Exception
    {
        public Http409ConfictException(string message) : base(message)
        {
        }
    }
}
