/*
 * Decodes a packed VXStatus integer into three fields and handles C4VM disposal over MUDevice.
 * Position sits in bits 0–1, the moving flag in bit 2 and the selection in bits 4–11; none of
 * these helpers reads bit 3.
 */
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace uProcess
{
    public unsafe partial class StatusModule : MUDevice
    {
        public static int GetSelection(int VXStatus)
        {
            // Shifting and then masking keeps eight bits, so the result is 0–255 even for negative
            // input. For 0x1A7, 0x1A7 >> 4 gives 0x1A, which is 26.
            return (VXStatus >> 4) & 0xFF;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public static bool IsMoving(int VXStatus)
        {
            // For 0x1A7 the low nibble is 0111, so bit 2 is set and this returns true. The U1
            // attribute marshals the bool as a single byte.
            return ((byte)((VXStatus >> 2) & 1) != 0);
        }

        public static int GetPosition(int VXStatus)
        {
            // Returns a value from 0 to 3; for 0x1A7 it gives 3.
            return VXStatus & 3;
        }

        private C4VM* GetThis()
        {
            return (C4VM*)(void*)m_pThis;
        }

        [HandleProcessCorruptedStateExceptions]
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool A_0)
        {
            if (A_0)
            {
                try
                {
                    C4VM_wDestructorV();
                }
                finally
                {
                    // In finally so the MUDevice wrapper still runs when the C4VM wrapper throws.
                    base.Dispose(true);
                }
            }
            else
            {
                try
                {
                    C4VM_wDestructorE();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }
    }
}
