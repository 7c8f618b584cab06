/*
 * Rethrows an exception through ExceptionDispatchInfo, keeping its original stack trace instead of
 * starting a new one.
 */
using System;
using System.Runtime.ExceptionServices;

namespace BranoTro.ExceptionHandler
{
    public static class ExceptionExtensions
    {
        public static void Rethrow(this Exception exception)
        {
            ExceptionDispatchInfo.Capture(exception).Throw();
        }
    }
}
