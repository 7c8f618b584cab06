/*
 * Defines a 16-byte sequential struct holding one long field, whose copy and destroy operations
 * act on raw pointers.
 */
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

namespace std
{
	[NativeCppClass]
	[StructLayout(LayoutKind.Sequential, Size = 16)]
	internal struct exception_ptr
	{
		private long m_value;

		[SpecialName]
		public static unsafe void CopyFrom(exception_ptr* A_0, exception_ptr* A_1)
		{
			// Passes both pointers unchanged to Module1.__ExceptionPtrCopy; no managed copying
			// happens here.
			Module1.__ExceptionPtrCopy(A_0, A_1);
		}
		[SpecialName]
		public static unsafe void Destroy(exception_ptr* A_0)
		{
			Module1.__ExceptionPtrDestroy(A_0);
		}
	}
}
