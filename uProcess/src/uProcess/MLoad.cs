/*
 * Holds a native CLoad pointer behind an IDisposable managed object.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace uProcess
{
    public unsafe class MLoad : IDisposable
    {
        private CLoad* m_pThis;

        private MLoad()
        {
            m_pThis = null;
        }
        /// <summary>
        /// Chains to the private constructor, which nulls the field, then stores pob as given.
        /// </summary>
        public MLoad(CLoad* pob) : this()
        {
            m_pThis = pob;
        }

        private void CLoad_wDestructorE()
        {

        }

        private void CLoad_wDestructorV()
        {

        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool A_0)
        {
        }

        public void Dispose()
        {
            // Goes through the virtual Dispose(bool) so a subclass override can do the cleanup,
            // then stops finalization.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
