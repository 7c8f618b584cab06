/*
 * Exception subclass that only passes a message, and optionally an inner exception, to the base
 * Exception constructors.
 */
using System;

namespace TalraLin
{
    public class TalraLinException : Exception
    {

        public TalraLinException(string message) : base(message)
        {

        }

        public TalraLinException(string message, Exception ex) : base(message,ex)
        {

        }

    }//end class



}//end ns
