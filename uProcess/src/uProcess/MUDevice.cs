/*
 * Serves as the base wrapper for a native CUDevice pointer stored by the public constructor;
 * subclasses such as AmModule and PowerModule cast it to their own native types.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace uProcess
{
    public unsafe partial class MUDevice : IDisposable
    {
        protected CUDevice* m_pThis;

        public MUDevice(CUDevice* pthis)
        {
            m_pThis = pthis;
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool A_0)
        {
            // AmModule, EpModule, MSyringe, PowerModule and StatusModule call this last, from
            // finally, so choosing between the V and E wrappers is the final step of their chains.
            if (A_0)
            {
                CUDevice_wDestructorV();
            }
            else
            {
                CUDevice_wDestructorE();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
