/*
 * Stores a closing-handler delegate passed to its constructor and exposes no members.
 */
using System;

namespace System.ComponentModel
{
    internal class SessionEndingCancelEventArgs
    {
        private Action<object, CancelEventArgs> appWindow_Closing;

        public SessionEndingCancelEventArgs(Action<object, CancelEventArgs> appWindow_Closing)
        {
            this.appWindow_Closing = appWindow_Closing;
        }
    }
}
