/*
 * Adds the CEP01-specific parts of EpModule: a cast of the shared MUDevice pointer to CEP01, and a
 * Dispose override layered on the base one.
 */
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace uProcess
{
    public unsafe partial class EpModule : MUDevice
    {
        private CEP01* GetThis()
        {
            return (CEP01*)(void*)m_pThis;
        }

        [HandleProcessCorruptedStateExceptions]
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool A_0)
        {
            // True picks the V destructor wrapper and false the E one. Each path then passes the
            // same flag to base.Dispose, so the base picks the matching CUDevice wrapper.
            if (A_0)
            {
                try
                {
                    CEP01_wDestructorV();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                try
                {
                    CEP01_wDestructorE();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }
    }
}
