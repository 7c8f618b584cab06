/*
 * Exception type for autofocus failures; the three constructors forward the message and inner
 * exception to Exception.
 */
namespace BranoTro.ImageProcessing
{
    using System;

    public class AutoFocusException : Exception
    {
        public AutoFocusException() { }
        public AutoFocusException(string message) : base(message) { }
        public AutoFocusException(string message, Exception inner) : base(message, inner) { }
    }
}
