/*
 * Supplies MInterface's disposal on top of MSerDev. GetThis views the inherited CSerDev pointer as
 * CInterface, and Dispose tears down the CInterface side before the MSerDev side.
 */
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace uProcess
{
    public unsafe partial class MInterface : MSerDev
    {
        private CInterface* GetThis()
        {
            return (CInterface*)(void*)m_pThis;
        }

        [HandleProcessCorruptedStateExceptions]
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool A_0)
        {
            if (A_0)
            {
                try
                {
                    CInterface_wDestructorV();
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
                    CInterface_wDestructorE();
                }
                finally
                {
                    // Runs from finally, so MSerDev still calls its own E wrapper if
                    // CInterface_wDestructorE throws.
                    base.Dispose(false);
                }
            }
        }
    }
}
