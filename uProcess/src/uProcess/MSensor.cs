/*
 * Holds a native CSensor pointer in a disposable managed object; the field is protected so
 * subclasses can reach it.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace uProcess
{
    public unsafe class MSensor : IDisposable
    {
        protected CSensor* m_pThis;

        private MSensor()
        {
            m_pThis = null;
        }
        /// <summary>
        /// The private constructor first sets the field to null, then pob is stored as given; a
        /// null pob leaves it null.
        /// </summary>
        public MSensor(CSensor* pob) : this()
        {
            m_pThis = pob;
        }

        private void CSensor_wDestructorE()
        {

        }

        private void CSensor_wDestructorV()
        {

        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool A_0)
        {
        }

        public void Dispose()
        {
            // Dispatches through the virtual overload, then suppresses finalization.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
