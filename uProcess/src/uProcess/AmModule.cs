/*
 * Gives AmModule a typed view of its native object and a disposal chain. GetThis reinterprets the
 * inherited CUDevice pointer as C4AM, and Dispose runs the C4AM destructor wrapper before handing
 * off to MUDevice.
 */
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace uProcess
{
    public unsafe partial class AmModule : MUDevice
    {
        private C4AM* GetThis()
        {
            return (C4AM*)(void*)m_pThis;
        }

        [HandleProcessCorruptedStateExceptions]
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool A_0)
        {
            if (A_0)
            {
                try
                {
                    C4AM_wDestructorV();
                }
                finally
                {
                    // Sits in finally so the base cleanup still runs when the C4AM wrapper throws.
                    base.Dispose(true);
                }
            }
            else
            {
                try
                {
                    C4AM_wDestructorE();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }
    }
}
