/*
 * Holds a native CValve pointer in a disposable managed object. The private constructor nulls the
 * field before the public one stores the given pointer.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace uProcess
{
    public unsafe class MValve : IDisposable
    {
        protected CValve* m_pThis;

        private MValve()
        {
            m_pThis = null;
        }
        public MValve(CValve* pob) : this()
        {
            m_pThis = pob;
        }

        private void CValve_wDestructorE()
        {

        }

        private void CValve_wDestructorV()
        {

        }

        /// <summary>
        /// Returns m_pThis with no cast, since the field already has the CValve type, unlike the
        /// MUDevice subclasses.
        /// </summary>
        private CValve* GetThis()
        {
            return m_pThis;
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool A_0)
        {
        }

        public void Dispose()
        {
            // Calls the virtual overload with true, then suppresses finalization for this object.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
