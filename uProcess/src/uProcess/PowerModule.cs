/*
 * Publishes fixed limits for the power module as static methods, so callers need no instance, and
 * adds the C4PM disposal step on top of MUDevice.
 */
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace uProcess
{
    public unsafe partial class PowerModule : MUDevice
    {
        /// <summary>
        /// The value 20.0 equals MaxVoltage times MaxCurrent, that is 5.0 × 4.0.
        /// </summary>
        public static double MaxPower()
        {
            return 20.0;
        }

        public static double MaxVoltage()
        {
            return 5.0;
        }

        public static double MaxCurrent()
        {
            return 4.0;
        }

        /// <summary>
        /// Returns a fixed rate limit as a literal; nothing here derives it from the other limits.
        /// </summary>
        public static double MaxVoltsPerSecond()
        {
            return 8.984100819;
        }

        private C4PM* GetThis()
        {
            return (C4PM*)(void*)m_pThis;
        }

        [HandleProcessCorruptedStateExceptions]
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool A_0)
        {
            // True runs the V wrapper and false the E wrapper, and the same flag then goes to
            // base.Dispose.
            if (A_0)
            {
                try
                {
                    C4PM_wDestructorV();
                }
                finally
                {
                    // The finally block guarantees the MUDevice cleanup after the C4PM wrapper,
                    // even when an exception occurs.
                    base.Dispose(true);
                }
            }
            else
            {
                try
                {
                    C4PM_wDestructorE();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }
    }
}
