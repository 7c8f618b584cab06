/*
 * Serves as the base wrapper for a native CSerDev pointer. Subclasses such as MInterface pass the
 * pointer through the protected constructor and reuse the protected field.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace uProcess
{
    public unsafe partial class MSerDev : IDisposable
    {
        protected CSerDev* m_pThis;

        private MSerDev()
        { }
        protected MSerDev(CSerDev* pob) : this()
        {
            m_pThis = pob;
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool A_0)
        {
            // True selects the V destructor wrapper and false the E one, so exactly one of them
            // runs per call.
            if (A_0)
            {
                CSerDev_wDestructorV();
            }
            else
            {
                CSerDev_wDestructorE();
            }
        }

        public void Dispose()
        {
            // Dispose() always passes true, so only the V path is reached from here.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
