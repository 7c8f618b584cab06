/*
 * Specializes MUDevice for a CSyringe object: GetThis casts the inherited pointer, and Dispose
 * adds the CSyringe teardown ahead of the base teardown.
 */
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace uProcess
{
    public unsafe partial class MSyringe : MUDevice
    {
        private CSyringe* GetThis()
        {
            return (CSyringe*)(void*)m_pThis;
        }

        [HandleProcessCorruptedStateExceptions]
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool A_0)
        {
            // The flag is forwarded unchanged, so the CSyringe V wrapper pairs with the CUDevice V
            // wrapper, and E pairs with E.
            if (A_0)
            {
                try
                {
                    CSyringe_wDestructorV();
                }
                finally
                {
                    // In finally so MUDevice cleanup runs even if the CSyringe wrapper throws.
                    base.Dispose(true);
                }
            }
            else
            {
                try
                {
                    CSyringe_wDestructorE();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }
    }
}
