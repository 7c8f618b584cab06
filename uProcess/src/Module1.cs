/*
 * Supplies the interop layer of a mixed native and managed C++ module that drives devices over
 * serial ports and reads sensors. It declares native entry points for memory, C++ exception
 * objects, events, critical sections and file and serial-port I/O. Device objects are torn down by
 * a destroy-then-optionally-free pattern. Engineering units are converted to and from integer
 * device counts, and sensors and devices are built from type codes. The later part runs module
 * load and unload: a GCHandle-held error message is set before each stage and reported if that
 * stage throws, a shared domain count decides when the default domain is torn down, and a
 * depth-counted lock object guards creation of the exit-callback lists.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using uProcess;

internal partial class Module1
{
    /// <summary>
    /// The first OnUnloadEvent that runs its body moves this from 0 to 1 through
    /// Interlocked.Exchange, so later unload events skip the teardown. ResetExitGuard puts it back
    /// to 0. FixedAddressValueType keeps this static, like every field below, at one fixed address.
    /// </summary>
    [FixedAddressValueType]
    internal static int ExitGuardFlag;

    /// <summary>
    /// Start-up progress marker; ResetStartupProgress returns it to NotStarted.
    /// </summary>
    [FixedAddressValueType]
    internal static ShutdownSupport.Progress StartupProgress;

    /// <summary>
    /// Unload progress marker; ResetUnloadProgress returns it to NotStarted.
    /// </summary>
    [FixedAddressValueType]
    internal static ShutdownSupport.Progress UnloadProgress;

    /// <summary>
    /// OnUnloadEvent does nothing while this is zero, so a non-zero value arms the unload teardown.
    /// ResetUnloadCount clears it.
    /// </summary>
    [FixedAddressValueType]
    internal static int PendingUnloadCount;

    /// <summary>
    /// ResetInitialized sets this back to false.
    /// </summary>
    [FixedAddressValueType]
    internal static bool IsInitialized;

    /// <summary>
    /// Initialization progress marker; ResetInitProgress returns it to NotStarted.
    /// </summary>
    [FixedAddressValueType]
    internal static ShutdownSupport.Progress InitProgress;

    /// <summary>
    /// Exit progress marker; ResetExitProgress returns it to NotStarted.
    /// </summary>
    [FixedAddressValueType]
    internal static ShutdownSupport.Progress ExitProgress;

    /// <summary>
    /// End of the per-domain exit-callback list. _initatexit_app_domain sets it equal to the begin
    /// pointer, which marks the list as empty.
    /// </summary>
    [FixedAddressValueType]
    internal unsafe static delegate*<void>* __onexitend_app_domain;

    /// <summary>
    /// Raw GCHandle value. GetStoredValueType turns it back into a handle when it is non-null, and
    /// SetStoredValue nulls it before a new value is stored.
    /// </summary>
    [FixedAddressValueType]
    internal unsafe static void* StoredValueHandle;

    /// <summary>
    /// Nesting depth of AcquireLoaderLock calls. The lock object is dropped when ReleaseLoaderLock
    /// brings the depth back to zero.
    /// </summary>
    [FixedAddressValueType]
    internal static int LoaderLockDepth;

    /// <summary>
    /// Capacity of the per-domain exit list in entries. It is set to 32 for a 256-byte block, which
    /// is 256 / 8 slots for 8-byte function pointers.
    /// </summary>
    [FixedAddressValueType]
    internal static ulong __exit_list_size_app_domain;

    /// <summary>
    /// Start of the per-domain exit list, held in EncodePointer form, so it must pass through
    /// DecodePointer before it is dereferenced.
    /// </summary>
    [FixedAddressValueType]
    internal unsafe static delegate*<void>* __onexitbegin_app_domain;

    /// <summary>
    /// DecodePointer reverses EncodePointer for pointers encoded in the same process. Both
    /// exit-list begin pointers are stored encoded.
    /// </summary>
    [DllImport("KERNEL32.dll")]
    [SuppressUnmanagedCodeSecurity]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical]
    public unsafe static extern void* DecodePointer(void* _Ptr);

    [DllImport("KERNEL32.dll")]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SuppressUnmanagedCodeSecurity]
    [SecurityCritical]
    public unsafe static extern void* EncodePointer(void* _Ptr);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal unsafe static extern void delete(void* p0, ulong p1);

    /// <summary>
    /// Raw allocation of the given number of bytes. CreateSensor checks the result for null before
    /// constructing in it.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal unsafe static extern void* @new(ulong p0);

    /// <summary>
    /// C++ exception-object support: copying and destroying exception_ptr and std::exception data,
    /// and registering, filtering and throwing C++ exceptions.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    internal unsafe static extern void __ExceptionPtrCopy(void* p0, void* p1);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal unsafe static extern void __ExceptionPtrDestroy(void* p0);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal unsafe static extern void __std_exception_destroy(__std_exception_data* p0);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal unsafe static extern void __std_exception_copy(__std_exception_data* p0, __std_exception_data* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void DeleteArray(void* p0, ulong p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void delete(void* p0);

    /// <summary>
    /// Bounded wide-string copy. The second argument is the destination capacity in characters,
    /// terminator included, and the call returns zero on success.
    /// </summary>
    [DllImport("", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern int wcscpy_s(char* p0, ulong p1, char* p2);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal unsafe static extern void ThrowLengthError(sbyte* p0);

    /// <summary>
    /// Win32 wait, event and critical-section primitives.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void Sleep(uint p0);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    internal unsafe static extern void ThrowOutOfRange(sbyte* p0);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal unsafe static extern void __CxxUnregisterExceptionObject(void* p0, int p1);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern int __CxxQueryExceptionSize();

    [SuppressUnmanagedCodeSecurity]
    [DllImport("", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal unsafe static extern int __CxxDetectRethrow(void* p0);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal unsafe static extern int __CxxRegisterExceptionObject(void* p0, void* p1);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal unsafe static extern int __CxxExceptionFilter(void* p0, void* p1, int p2, void* p3);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void _CxxThrowException(void* p0, _s__ThrowInfo* p1);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    [DllImport("", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void _invalid_parameter_noinfo_noreturn();

    [SuppressUnmanagedCodeSecurity]
    [DllImport("", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern void ThrowBadAlloc();

    [SuppressUnmanagedCodeSecurity]
    [DllImport("", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal unsafe static extern void* memmove(void* p0, void* p1, ulong p2);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal unsafe static extern int wcsncpy_s(char* p0, ulong p1, char* p2, ulong p3);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal unsafe static extern uint WaitForSingleObject(void* p0, uint p1);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    [DllImport("", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    internal unsafe static extern int SetEvent(void* p0);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal unsafe static extern void LeaveCriticalSection(_RTL_CRITICAL_SECTION* p0);

    [DllImport("", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void EnterCriticalSection(_RTL_CRITICAL_SECTION* p0);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    internal unsafe static extern int CloseHandle(void* p0);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    internal unsafe static extern void DeleteCriticalSection(_RTL_CRITICAL_SECTION* p0);

    [DllImport("", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern int ResetEvent(void* p0);

    [DllImport("", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal unsafe static extern void* CreateEventW(_SECURITY_ATTRIBUTES* p0, int p1, int p2, char* p3);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal unsafe static extern void InitializeCriticalSection(_RTL_CRITICAL_SECTION* p0);

    /// <summary>
    /// ReadFile and WriteFile report the number of bytes moved through the uint pointer and return
    /// nonzero on success.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern int ReadFile(void* p0, void* p1, uint p2, uint* p3, _OVERLAPPED* p4);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern uint GetLastError();

    [SuppressUnmanagedCodeSecurity]
    [DllImport("", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal unsafe static extern int WriteFile(void* p0, void* p1, uint p2, uint* p3, _OVERLAPPED* p4);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    internal unsafe static extern uint WaitForMultipleObjects(uint p0, void** p1, int p2, uint p3);

    /// <summary>
    /// Serial-port control: ClearCommError reports and clears the line error state, PurgeComm
    /// discards queued data, and the timeout, DCB state and event-mask calls configure an open
    /// port.
    /// </summary>
    [DllImport("", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern int ClearCommError(void* p0, uint* p1, _COMSTAT* p2);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    [DllImport("", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    internal unsafe static extern int PurgeComm(void* p0, uint p1);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    [DllImport("", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    internal unsafe static extern int SetCommTimeouts(void* p0, _COMMTIMEOUTS* p1);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern int GetCommState(void* p0, _DCB* p1);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    internal unsafe static extern int SetCommState(void* p0, _DCB* p1);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal unsafe static extern int SetCommMask(void* p0, uint p1);

    /// <summary>
    /// Opens a file or device by wide-character name. On failure it returns INVALID_HANDLE_VALUE,
    /// the all-bits-set value that CloseSerialHandle skips.
    /// </summary>
    [DllImport("", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void* CreateFileW(char* p0, uint p1, uint p2, _SECURITY_ATTRIBUTES* p3, uint p4, uint p5, void* p6);

    /// <summary>
    /// C runtime parsers from wide string to int and to double. Both yield 0 when the text has no
    /// leading number.
    /// </summary>
    [DllImport("", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern int _wtoi(char* p0);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal unsafe static extern double _wtof(char* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void* _getFiberPtrId();

    /// <summary>
    /// _cexit runs C runtime exit processing without ending the process, while abort and terminate
    /// end it.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern void _cexit();

    [DllImport("", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern void abort();

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void __security_init_cookie();

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void terminate();

    [DllImport("", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern int __FrameUnwindFilter(_EXCEPTION_POINTERS* p0);

    /// <summary>
    /// Fixed answer: no fault is reported for any device, whatever self points to.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool DeviceHasFault(CUDevice* self)
    {
        return false;
    }

    /// <summary>
    /// Every device is reported online.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool IsDeviceOnline(CUDevice* self)
    {
        return true;
    }

    /// <summary>
    /// No device is reported locked.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool IsDeviceLocked(CUDevice* self)
    {
        return false;
    }

    /// <summary>
    /// Deleting destructor. DestroyDevice always runs first, and the memory is freed only when bit
    /// 0 of flags is set. Flags 0 destroys the object in place, and flags 1 also releases it. The
    /// pointer is returned either way and must not be used after a freeing call.
    /// </summary>
    internal unsafe static void* DeleteDevice(CUDevice* self, uint flags)
    {
        DestroyDevice(self);
        if ((flags & 1u) != 0)
        {
            delete(self);
        }
        return self;
    }

    /// <summary>
    /// Maps degrees Celsius to counts, using a 50-degree offset and 32768 counts per degree. For
    /// example 25.0 gives (25 + 50) * 32768 = 2457600, and -50.0 gives 0.
    /// </summary>
    internal static double CelsiusToRaw(double Tc)
    {
        return (Tc + 50.0) * 32768.0;
    }

    /// <summary>
    /// Inverse of CelsiusToRaw, because 3.0517578125E-05 equals 1 / 32768. For example 2457600
    /// gives 75 - 50 = 25.0.
    /// </summary>
    internal static double RawToCelsius(int Td)
    {
        return (double)Td * 3.0517578125E-05 - 50.0;
    }

    /// <summary>
    /// The base sensor applies no scaling: the raw value comes back unchanged as a double.
    /// </summary>
    internal unsafe static double ToSensorValue(CSensor* self, double r)
    {
        return r;
    }

    internal unsafe static double IntToSensorValue(CSensor* self, int r)
    {
        return r;
    }

    /// <summary>
    /// Same destroy-then-optionally-free rule as DeleteDevice, using the unsized delete.
    /// </summary>
    internal unsafe static void* DeleteSensor(CSensor* self, uint flags)
    {
        DestroySensor(self);
        if ((flags & 1u) != 0)
        {
            delete(self);
        }
        return self;
    }

    /// <summary>
    /// Destroys the C4AM object and frees it only when bit 0 of flags is set.
    /// </summary>
    internal unsafe static void* DeleteC4AM(C4AM* self, uint flags)
    {
        DestroyC4am(self);
        if ((flags & 1u) != 0)
        {
            delete(self);
        }
        return self;
    }

    /// <summary>
    /// Destroys the serial device and frees it only when bit 0 of flags is set.
    /// </summary>
    internal unsafe static void* DeleteSerialDevice(CSerDev* self, uint flags)
    {
        DestroySerialDevice(self);
        if ((flags & 1u) != 0)
        {
            delete(self);
        }
        return self;
    }

    /// <summary>
    /// Hands the exception_ptr to the runtime, which releases the exception object it refers to.
    /// </summary>
    internal unsafe static void DestroyExceptionPtr(std.exception_ptr* self)
    {
        __ExceptionPtrDestroy(self);
    }

    /// <summary>
    /// Copy-assignment done by the runtime; self is returned so that assignments can chain.
    /// </summary>
    [SpecialName]
    internal unsafe static std.exception_ptr* CopyExceptionPtr(std.exception_ptr* self, std.exception_ptr* _Rhs)
    {
        __ExceptionPtrCopy(self, _Rhs);
        return self;
    }

    /// <summary>
    /// This assignment does not copy. The first 8 bytes of self are zeroed and other is ignored, so
    /// the target never shares that pointer with the source.
    /// </summary>
    [SpecialName]
    internal unsafe static std._Container_base12* ResetContainerBase(std._Container_base12* self, std._Container_base12* other)
    {
        ulong* target = (ulong*)self;
        *target = 0uL;
        return self;
    }

    /// <summary>
    /// Copies the parent's first 8 bytes into the iterator. With a null parent the iterator is left
    /// untouched.
    /// </summary>
    internal unsafe static void InitIteratorFromContainer(std._Iterator_base12* self, std._Container_base12* _Parent)
    {
        if (_Parent != null)
        {
            ulong* source = (ulong*)_Parent;
            ulong* target = (ulong*)self;
            *target = *source;
        }
    }

    /// <summary>
    /// Assignment with no state to copy; it returns self for chaining.
    /// </summary>
    [SpecialName]
    internal unsafe static std.ap* AssignStdAp(std.ap* self, std.ap* other)
    {
        return self;
    }

    /// <summary>
    /// Deleting destructor for the interface. The freed size is 472 bytes, which must match the
    /// size the interface was allocated with.
    /// </summary>
    internal unsafe static void* DeleteInterface(CInterface* self, uint flags)
    {
        DestroyInterface(self);
        if ((flags & 1u) != 0)
        {
            delete(self, 472uL);
        }
        return self;
    }

    /// <summary>
    /// Raw UPS integer returned as a double with no scaling.
    /// </summary>
    internal unsafe static double IntToUpsValue(CUPS* self, int r)
    {
        return r;
    }

    /// <summary>
    /// Only the sensor part is copied. The pointer casts rely on CUPS starting with the CSensor
    /// layout.
    /// </summary>
    internal unsafe static CUPS* AssignUps(CUPS* self, CUPS* other)
    {
        AssignSensor((CSensor*)self, (CSensor*)other);
        return self;
    }

    /// <summary>
    /// Sized delete of 184 bytes, the block size CreateSensor allocates for a UPS.
    /// </summary>
    internal unsafe static void* DeleteUps(CUPS* self, uint flags)
    {
        DestroyUps(self);
        if ((flags & 1u) != 0)
        {
            delete(self, 184uL);
        }
        return self;
    }

    internal unsafe static double IntToUtsValue(CUTS* self, int r)
    {
        return r;
    }

    /// <summary>
    /// Same rule as AssignUps: only the CSensor part of the object is assigned.
    /// </summary>
    internal unsafe static CUTS* AssignUts(CUTS* self, CUTS* other)
    {
        AssignSensor((CSensor*)self, (CSensor*)other);
        return self;
    }

    /// <summary>
    /// Sized delete of 184 bytes, the block size CreateSensor allocates for a UTS.
    /// </summary>
    internal unsafe static void* DeleteUts(CUTS* self, uint flags)
    {
        DestroyUts(self);
        if ((flags & 1u) != 0)
        {
            delete(self, 184uL);
        }
        return self;
    }

    /// <summary>
    /// Factory keyed on the high byte of ntype. Family 0x0100 builds a CUPS, 0x0200 builds a CUTS,
    /// and any other family builds a plain CSensor, each in a 184-byte block. For example ntype
    /// 0x0203 masks to 0x0200 and yields a CUTS. A null allocation returns null without
    /// constructing anything.
    /// </summary>
    internal unsafe static CSensor* CreateSensor(C4AM* self, ushort ntype, uint nID)
    {
        ushort family = (ushort)(ntype & 0xFF00u);
        if (family == 256)
        {
            CUPS* ups = (CUPS*)@new(184uL);
            bool upsConstructed = false;
            // The flag is set only after the constructor returns. If ConstructUps throws, the
            // finally block frees the 184-byte block, and on success ownership passes to the
            // caller.
            try
            {
                if (ups != null)
                {
                    CUPS* result = ConstructUps(ups, (int)nID, self);
                    upsConstructed = true;
                    return (CSensor*)result;
                }
                // The flag is set on the null path as well, so the finally block does not pass a
                // null block to delete.
                upsConstructed = true;
                return null;
            }
            finally
            {
                if (!upsConstructed)
                {
                    delete(ups, 184uL);
                }
            }
        }
        if (family == 512)
        {
            CUTS* uts = (CUTS*)@new(184uL);
            bool utsConstructed = false;
            try
            {
                if (uts != null)
                {
                    CUTS* result2 = ConstructUts(uts, (int)nID, self);
                    utsConstructed = true;
                    return (CSensor*)result2;
                }
                utsConstructed = true;
                return null;
            }
            finally
            {
                if (!utsConstructed)
                {
                    delete(uts, 184uL);
                }
            }
        }
        // Fallback for every family other than 0x0100 and 0x0200, using the same construct-or-free
        // guard as the two branches above.
        CSensor* sensor = (CSensor*)@new(184uL);
        bool sensorConstructed = false;
        CSensor* created;
        try
        {
            if (sensor != null)
            {
                created = ConstructSensor(sensor, (int)nID, self);
                sensorConstructed = true;
                return created;
            }
            sensorConstructed = true;
            return null;
        }
        finally
        {
            if (!sensorConstructed)
            {
                delete(sensor, 184uL);
            }
        }
    }

    /// <summary>
    /// Calibration records hold nothing to release, so their destructors do nothing.
    /// </summary>
    internal unsafe static void ClearC4amCalibration(C4AMCalDatum* self)
    {
    }

    internal unsafe static void ClearC4pmCalibration(C4PMCalDatum* self)
    {
    }

    /// <summary>
    /// Destroys the load object and frees it only when bit 0 of flags is set.
    /// </summary>
    internal unsafe static void* DeleteLoad(CLoad* self, uint flags)
    {
        DestroyLoad(self);
        if ((flags & 1u) != 0)
        {
            delete(self);
        }
        return self;
    }

    /// <summary>
    /// Placement new: nothing is allocated, the given address becomes the object's storage, and
    /// _Size is ignored.
    /// </summary>
    internal unsafe static void* PlaceNew(ulong _Size, void* _Where)
    {
        return _Where;
    }

    /// <summary>
    /// Byte copy that handles overlapping ranges. A zero count returns the destination without
    /// calling memmove.
    /// </summary>
    internal unsafe static sbyte* MoveBytes(sbyte* _First1, sbyte* _First2, ulong _Count)
    {
        if (_Count == 0L)
        {
            return _First1;
        }
        return (sbyte*)memmove(_First1, _First2, _Count);
    }

    internal unsafe static void AssignByte(sbyte* _Left, sbyte* _Right)
    {
        *_Left = *_Right;
    }

    /// <summary>
    /// GetUpperLimit20 and GetUpperBound20 both return 20.0, the same full scale that PowerToRaw
    /// and RawToPower use.
    /// </summary>
    internal static double GetUpperLimit20()
    {
        return 20.0;
    }

    internal static double GetRange5()
    {
        return 5.0;
    }

    internal static double GetRange4()
    {
        return 4.0;
    }

    internal static double GetScaleFactor()
    {
        return 8.984100818634033;
    }

    internal static double GetUpperBound20()
    {
        return 20.0;
    }

    /// <summary>
    /// Sized delete of 344 bytes for the C4PM object.
    /// </summary>
    internal unsafe static void* DeleteC4pm(C4PM* self, uint flags)
    {
        DestroyC4pm(self);
        if ((flags & 1u) != 0)
        {
            delete(self, 344uL);
        }
        return self;
    }

    /// <summary>
    /// Fixed point with 2048 counts per unit, rounded half up for non-negative values: 1.25 gives
    /// 2560.5, which truncates to 2560. Negative values round differently because the cast
    /// truncates toward zero, so -0.25 gives -511.5 and then -511.
    /// </summary>
    internal static int ToFixed2048(double dS)
    {
        return (int)(dS * 2048.0 + 0.5);
    }

    /// <summary>
    /// Full scale 5.0 maps to 24576 counts. For example 2.5 gives 12288.5, which truncates to
    /// 12288.
    /// </summary>
    internal static int VoltageToRaw(double dV)
    {
        return (int)(dV / 5.0 * 24576.0 + 0.5);
    }

    /// <summary>
    /// 2300 maps to 8388608 counts. For example 1150 gives 4194304.5, which truncates to 4194304.
    /// </summary>
    internal static int SpeedToRaw(double dVps)
    {
        return (int)(dVps * 8388608.0 / 2300.0 + 0.5);
    }

    /// <summary>
    /// The current is scaled by a quarter, so 4.0 maps to 24576 counts. For example 1.0 gives
    /// 6144.5, which truncates to 6144.
    /// </summary>
    internal static int CurrentToRaw(double dI)
    {
        return (int)(dI * 0.25 * 24576.0 + 0.5);
    }

    /// <summary>
    /// 65536 counts per unit. For example 0.5 gives 32768.5, which truncates to 32768.
    /// </summary>
    internal static int ResistanceToRaw(double dR)
    {
        return (int)(dR * 65536.0 + 0.5);
    }

    /// <summary>
    /// Full scale 20.0 maps to 24576 counts. For example 10.0 gives 12288.5, which truncates to
    /// 12288.
    /// </summary>
    internal static int PowerToRaw(double dP)
    {
        return (int)(dP / 20.0 * 24576.0 + 0.5);
    }

    /// <summary>
    /// The reverse conversions divide the scale out without rounding. RawToFixed2048(2560) = 1.25,
    /// RawToVoltage(12288) = 2.5, RawToCurrent(6144) = 1.0 and RawToPower(12288) = 10.0.
    /// </summary>
    internal static double RawToFixed2048(int i)
    {
        return (double)i / 2048.0;
    }

    internal static double RawToVoltage(int i)
    {
        return (double)i * 5.0 / 24576.0;
    }

    /// <summary>
    /// 1.1920928955078125E-07 equals 1 / 8388608, so 4194304 gives 0.5 * 2300 = 1150.
    /// </summary>
    internal static double RawToSpeed(int i)
    {
        return (double)i * 1.1920928955078125E-07 * 2300.0;
    }

    internal static double RawToCurrent(int i)
    {
        return (double)i * 4.0 / 24576.0;
    }

    /// <summary>
    /// Multiplies by 9.5367431640625E-07, which is 1 / 1048576, so 1048576 gives 1.0.
    /// </summary>
    internal static double RawToResistance(int i)
    {
        return (double)i * 9.5367431640625E-07;
    }

    internal static double RawToPower(int i)
    {
        return (double)i * 20.0 / 24576.0;
    }

    /// <summary>
    /// These wrapper types hold nothing to release, so their destructors do nothing.
    /// </summary>
    internal unsafe static void ReleaseAv(std.av* self)
    {
    }

    internal unsafe static void ReleaseAx(std.ax* self)
    {
    }

    internal unsafe static void ReleaseAw(std.aw* self)
    {
    }

    internal unsafe static void ReleaseBxty(std.aw._Bxty* self)
    {
    }

    /// <summary>
    /// Returns value unchanged; the _Nil tag only selects this overload.
    /// </summary>
    internal unsafe static std.en* ForwardEnWithNil(std.en* self, std.en* value, std._Nil nil)
    {
        return value;
    }

    /// <summary>
    /// Reinterpreting views: each returns the same address typed as another wrapper, so the types
    /// involved must share their leading layout.
    /// </summary>
    internal unsafe static std.en* ViewAvAsEn(std.av* self)
    {
        return (std.en*)self;
    }

    internal unsafe static std.en* ViewAvAsEnRaw(std.av* self)
    {
        return (std.en*)self;
    }

    internal unsafe static std.en* ViewAxAsEn(std.ax* self)
    {
        return (std.en*)self;
    }

    internal unsafe static std.en* ViewAxAsEnRaw(std.ax* self)
    {
        return (std.en*)self;
    }

    internal unsafe static std.ez* AssignEz(std.ez* self, std.ez* _Al)
    {
        return self;
    }

    /// <summary>
    /// Frees a byte buffer with element size 1, the same pairing AllocateEnBuffer uses.
    /// </summary>
    internal unsafe static void DeallocateEnBuffer(std.en* self, sbyte* _Ptr, ulong _Count)
    {
        DeallocateBytes(_Ptr, _Count, 1uL);
    }

    internal unsafe static std.aw._Bxty* ViewAvAsBxty(std.av* self)
    {
        return (std.aw._Bxty*)self;
    }

    internal unsafe static std.aw* ViewAvAsAw(std.av* self)
    {
        return (std.aw*)self;
    }

    internal unsafe static std.aw* ViewAvAsAwRaw(std.av* self)
    {
        return (std.aw*)self;
    }

    internal unsafe static std.aw* ViewAxAsAw(std.ax* self)
    {
        return (std.aw*)self;
    }

    internal unsafe static std.aw* ViewAxAsAwRaw(std.ax* self)
    {
        return (std.aw*)self;
    }

    /// <summary>
    /// Largest request accepted, one less than ulong.MaxValue.
    /// </summary>
    internal unsafe static ulong GetMaxSizeAq(std.aq* self)
    {
        return 18446744073709551614uL;
    }

    [SpecialName]
    internal unsafe static std.fa* AssignFa(std.fa* self, std.fa* other)
    {
        return self;
    }

    internal unsafe static void DeallocateEzBuffer(std.ez* self, sbyte* _Ptr, ulong _Count)
    {
        DeallocateBytes(_Ptr, _Count, 1uL);
    }

    [SpecialName]
    internal unsafe static std.ez* AssignEzCopy(std.ez* self, std.ez* other)
    {
        return self;
    }

    /// <summary>
    /// For byte buffers the only size limit is ulong.MaxValue.
    /// </summary>
    internal unsafe static ulong GetMaxSizeEn(std.en* self, std._Nil nil)
    {
        return ulong.MaxValue;
    }

    /// <summary>
    /// Allocates _Count bytes (element size 1) through AllocateBytes. DeallocateEnBuffer frees the
    /// buffer with the same size.
    /// </summary>
    internal unsafe static sbyte* AllocateEnBuffer(std.en* self, ulong _Count)
    {
        return (sbyte*)AllocateBytes(_Count, 1uL, true);
    }

    internal unsafe static ulong GetMaxSizeEz(std.ez* _Al)
    {
        return ulong.MaxValue;
    }

    internal unsafe static sbyte* AllocateEzBuffer(std.ez* self, ulong _Count)
    {
        return (sbyte*)AllocateBytes(_Count, 1uL, true);
    }

    internal unsafe static ulong GetEzCapacity(std.ez* self)
    {
        return ulong.MaxValue;
    }

    /// <summary>
    /// The destination capacity is 17 wide characters, so the source may hold at most 16 characters
    /// before its terminator. The wcscpy_s result is returned.
    /// </summary>
    internal unsafe static int CopyWideString17(c.fk* _Destination, char* _Source)
    {
        return wcscpy_s((char*)_Destination, 17uL, _Source);
    }

    internal unsafe static std.en* ForwardEnArg(std.en* _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Assigning from the other allocator type copies nothing and returns self.
    /// </summary>
    internal unsafe static std.en* AssignEnFromEz(std.en* self, std.ez* _Right)
    {
        return self;
    }

    internal unsafe static sbyte** ForwardPtrRef(sbyte** _Val)
    {
        return _Val;
    }

    /// <summary>
    /// Slots holding plain pointers need no destruction.
    /// </summary>
    internal unsafe static void ReleaseEnPtr(std.en* self, sbyte** _Ptr)
    {
    }

    internal unsafe static sbyte* ForwardPtr(sbyte* _Ptr)
    {
        return _Ptr;
    }

    /// <summary>
    /// In-place construction of a pointer slot: a non-null _Ptr receives the 8-byte value, and a
    /// null _Ptr is skipped.
    /// </summary>
    internal unsafe static void CopyEnPtr(std.en* self, sbyte** _Ptr, sbyte** value)
    {
        if (_Ptr != null)
        {
            ulong* target = (ulong*)_Ptr;
            ulong* source = (ulong*)value;
            *target = *source;
        }
    }

    internal unsafe static std.aw._Bxty* ForwardBxty(std.aw._Bxty* self)
    {
        return self;
    }

    internal unsafe static std.en* ForwardEnOnly(std.en* _Arg)
    {
        return _Arg;
    }

    internal unsafe static std.ez* ForwardEz(std.ez* _Arg)
    {
        return _Arg;
    }

    internal unsafe static void ReleaseEzPtr(std.ez* _Al, sbyte** _Ptr)
    {
    }

    internal unsafe static sbyte** ForwardPtrArg(sbyte** _Arg)
    {
        return _Arg;
    }

    internal unsafe static void CopyEzPtr(std.ez* _Al, sbyte** _Ptr, sbyte** value)
    {
        if (_Ptr != null)
        {
            ulong* target = (ulong*)_Ptr;
            ulong* source = (ulong*)value;
            *target = *source;
        }
    }

    internal unsafe static std.en* AssignEnRight(std.en* self, std.en* _Right)
    {
        return self;
    }

    internal unsafe static void ReleaseEzSlot(std.ez* self, sbyte** _Ptr)
    {
    }

    internal unsafe static void CopyEzSlot(std.ez* self, sbyte** _Ptr, sbyte** value)
    {
        if (_Ptr != null)
        {
            ulong* target = (ulong*)_Ptr;
            ulong* source = (ulong*)value;
            *target = *source;
        }
    }

    /// <summary>
    /// FillValveCal clears the record with 0 before it is returned.
    /// </summary>
    internal unsafe static SValveCal* InitValveCal(SValveCal* self)
    {
        FillValveCal(self, 0);
        return self;
    }

    internal unsafe static void ResetValveCal(SValveCal* self)
    {
    }

    /// <summary>
    /// Destroys the valve and frees it only when bit 0 of flags is set.
    /// </summary>
    internal unsafe static void* DeleteValve(CValve* self, uint flags)
    {
        DestroyValve(self);
        if ((flags & 1u) != 0)
        {
            delete(self);
        }
        return self;
    }

    internal unsafe static void ResetCalTweak(C4VM.caltweak* self)
    {
    }

    /// <summary>
    /// Bits 4 to 11 of the status word. For example 0x1A7 gives 0x1A, which is 26.
    /// </summary>
    internal static int GetVxStatusField(int VXStatus)
    {
        return VXStatus >> 4 & 255;
    }

    /// <summary>
    /// Bit 2 of the status word. For example 0x1A7 has that bit set, so the result is true.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsVxStatusFlagSet(int VXStatus)
    {
        return (VXStatus >> 2 & 1) != 0;
    }

    /// <summary>
    /// Bits 0 and 1 of the status word. For example 0x1A7 gives 3.
    /// </summary>
    internal static int GetVxStatusMode(int VXStatus)
    {
        return VXStatus & 3;
    }

    /// <summary>
    /// Destroys the C4VM and frees it only when bit 0 of flags is set.
    /// </summary>
    internal unsafe static void* DeleteC4vm(C4VM* self, uint flags)
    {
        DestroyC4vm(self);
        if ((flags & 1u) != 0)
        {
            delete(self);
        }
        return self;
    }

    /// <summary>
    /// PrepareDevice runs on the shared base-device part first. If it fails, StartVm is never
    /// called and false is returned.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool TryStartVm(C4VM* self)
    {
        if (PrepareDevice((CUDevice*)self))
        {
            StartVm(self);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Routes a setting to one of four channels by putting it in that channel's argument position
    /// and zeros in the others. nSet 0 and nSet 3294967296 return true with nothing applied. A
    /// channel outside 1 to 4 returns false.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool ApplyChannelSetting(C4VM* self, uint nCh, uint nSet)
    {
        if (nSet != 0 && nSet != 3294967296u)
        {
            // Unsigned wraparound turns this into a range test. nSet 4 to 15 gives 0 to 11 and
            // passes to ApplyExtendedSetting. nSet 1 to 3 wraps to values near uint.MaxValue and
            // fails, so for example nSet 2 goes to ApplyBasicSetting, as do values above 15.
            if (nSet - 4 <= 11)
            {
                if (nCh == 1)
                {
                    return ApplyExtendedSetting(self, (int)nSet, 0, 0, 0);
                }
                if (nCh == 2)
                {
                    return ApplyExtendedSetting(self, 0, (int)nSet, 0, 0);
                }
                if (nCh == 3)
                {
                    return ApplyExtendedSetting(self, 0, 0, (int)nSet, 0);
                }
                if (nCh == 4)
                {
                    return ApplyExtendedSetting(self, 0, 0, 0, (int)nSet);
                }
                return false;
            }
            if (nCh == 1)
            {
                return ApplyBasicSetting(self, (int)nSet, 0, 0, 0);
            }
            if (nCh == 2)
            {
                return ApplyBasicSetting(self, 0, (int)nSet, 0, 0);
            }
            if (nCh == 3)
            {
                return ApplyBasicSetting(self, 0, 0, (int)nSet, 0);
            }
            if (nCh == 4)
            {
                return ApplyBasicSetting(self, 0, 0, 0, (int)nSet);
            }
            return false;
        }
        return true;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool IsChannelReady(C4VM* self, uint nCh)
    {
        return QueryChannelReady(self, nCh);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool IsChannelActive(C4VM* self, uint nCh)
    {
        return QueryChannelActive(self, nCh);
    }

    /// <summary>
    /// Fixed command code 2 for every CCommand.
    /// </summary>
    internal unsafe static uint GetCommandCode(CCommand* self)
    {
        return 2u;
    }

    internal unsafe static void ResetCommand(CCommand* self)
    {
    }

    /// <summary>
    /// 256-character destination capacity, so at most 255 characters plus the terminator.
    /// </summary>
    internal unsafe static int CopyWideString256(c.hm* _Destination, char* _Source)
    {
        return wcscpy_s((char*)_Destination, 256uL, _Source);
    }

    /// <summary>
    /// Copies at most _Count characters into a 256-character destination, which must still have
    /// room for the terminator after them.
    /// </summary>
    internal unsafe static int CopyWideStringN(c.hm* _Destination, char* _Source, ulong _Count)
    {
        return wcsncpy_s((char*)_Destination, 256uL, _Source, _Count);
    }

    /// <summary>
    /// Single-bit tests on the register status word, for bits 0, 1, 2, 3 and 5. For example regstat
    /// 0x21 makes bits 0 and 5 true and the rest false.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool GetStatusBit0(uint regstat)
    {
        return (regstat & 1) != 0;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool GetStatusBit1(uint regstat)
    {
        return (regstat >> 1 & 1) != 0;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool GetStatusBit2(uint regstat)
    {
        return (regstat >> 2 & 1) != 0;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool GetStatusBit3(uint regstat)
    {
        return (regstat >> 3 & 1) != 0;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool GetStatusBit5(uint regstat)
    {
        return (regstat >> 5 & 1) != 0;
    }

    /// <summary>
    /// Flag queries by index 0, 1 and 2 through GetEp01Flag.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool IsEp01Flag0(CEP01* self)
    {
        return GetEp01Flag(self, 0u);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool IsEp01Flag1(CEP01* self)
    {
        return GetEp01Flag(self, 1u);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool IsEp01Flag2(CEP01* self)
    {
        return GetEp01Flag(self, 2u);
    }

    /// <summary>
    /// Destroys the EP01 object and frees it only when bit 0 of flags is set.
    /// </summary>
    internal unsafe static void* DeleteEp01(CEP01* self, uint flags)
    {
        DestroyEp01(self);
        if ((flags & 1u) != 0)
        {
            delete(self);
        }
        return self;
    }

    /// <summary>
    /// An exponent of 2 is computed by plain multiplication, and every other exponent uses
    /// Math.Pow. For example (3, 2) gives 9 and (2, -1) gives 0.5.
    /// </summary>
    internal static double RaiseToPower(double _Xx, int _Yx)
    {
        if (_Yx == 2)
        {
            return _Xx * _Xx;
        }
        return Math.Pow(_Xx, _Yx);
    }

    internal static double GetPositiveInfinity()
    {
        return double.PositiveInfinity;
    }

    /// <summary>
    /// Scales by 0.01220703125, the reciprocal of the 81.92 factor in ToRawInt. For example (3, -1)
    /// gives 1.5 * 0.01220703125 = 0.018310546875. ScaleByExponentAlt gives the same value, and
    /// exponent 127 passes positive infinity through.
    /// </summary>
    internal static double ScaleByExponent(int n, int exp)
    {
        return (double)ComputeExponentValue(n, exp) * 0.01220703125;
    }

    internal static double ScaleByExponentAlt(int n, int exp)
    {
        return (double)ComputeExponentValue(n, exp) * 0.01220703125;
    }

    /// <summary>
    /// Returns n * 2^exp. Exponent 2 uses 4.0 directly, and exponent 127 returns positive infinity
    /// for any n, including 0. For example (5, 3) gives 40.0 and (3, -1) gives 1.5.
    /// </summary>
    internal static double ComputeExponentValue(int n, int exp)
    {
        double result;
        if (exp == 127)
        {
            result = double.PositiveInfinity;
        }
        else
        {
            if (exp == 2)
            {
                result = 4.0;
            }
            else
            {
                result = Math.Pow(2.0, exp);
            }
            result = (double)n * result;
        }
        return result;
    }

    /// <summary>
    /// Multiplies by 0.001220703125, the reciprocal of the 819.2 factor in ToUnsignedRaw, so 819.2
    /// gives 1.0.
    /// </summary>
    internal static double ScaleByThousandth(double n)
    {
        return n * 0.001220703125;
    }

    /// <summary>
    /// Same 0.01220703125 scale as the integer overloads, applied to a value that is already a
    /// double.
    /// </summary>
    internal static double ScaleByExponent(double n)
    {
        return n * 0.01220703125;
    }

    internal static double ScaleByExponentAlt(double n)
    {
        return n * 0.01220703125;
    }

    /// <summary>
    /// Truncates with no rounding offset. For example 1.0 gives 819 and 2.0 gives 1638.
    /// </summary>
    internal static uint ToUnsignedRaw(double d)
    {
        return (uint)(d * 819.2);
    }

    /// <summary>
    /// Truncating conversion with factor 81.92. For example 1.0 gives 81 and 12.5 gives exactly
    /// 1024.
    /// </summary>
    internal static int ToRawInt(double d)
    {
        return (int)(d * 81.92);
    }

    internal static int ToRawIntAlt(double d)
    {
        return (int)(d * 81.92);
    }

    /// <summary>
    /// Always ready, whatever the device's state.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool IsEp01Ready(CEP01* self)
    {
        return true;
    }

    /// <summary>
    /// Delegates to the base device's connection check through the CUDevice view.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool IsEp01Connected(CEP01* self)
    {
        return IsDeviceConnected((CUDevice*)self);
    }

    internal unsafe static void ResetIteratorBase(std._Iterator_base0* self, void* container)
    {
    }

    /// <summary>
    /// Sized delete of 144 bytes for the syringe object.
    /// </summary>
    internal unsafe static void* DeleteSyringe(CSyringe* self, uint flags)
    {
        DestroySyringe(self);
        if ((flags & 1u) != 0)
        {
            delete(self, 144uL);
        }
        return self;
    }

    /// <summary>
    /// Device factory keyed on type. Codes 1, 2, 3, 5 and 8 each have their own creator, and any
    /// other code, including 4, 6 and 7, goes to CreateDefaultDevice. The address is passed through
    /// unchanged.
    /// </summary>
    internal unsafe static CUDevice* CreateDevice(CInterface* self, byte type, byte nAddress)
    {
        return type switch
        {
            1 => (CUDevice*)CreateDeviceType1(self, nAddress), 
            2 => (CUDevice*)CreateDeviceType2(self, nAddress), 
            3 => (CUDevice*)CreateDeviceType3(self, nAddress), 
            5 => (CUDevice*)CreateDeviceType5(self, nAddress), 
            8 => (CUDevice*)CreateDeviceType8(self, nAddress), 
            _ => CreateDefaultDevice(self, nAddress), 
        };
    }

    /// <summary>
    /// Reads the status through the serial-device view, at the same address as the interface.
    /// </summary>
    internal unsafe static int GetSerialStatus(CInterface* self)
    {
        return QuerySerialStatus((CSerDev*)self);
    }

    /// <summary>
    /// An iterator holds the node pointer in its first 8 bytes. The stored CUDevice pointer sits 16
    /// bytes into the 24-byte node, so this returns the address of that slot.
    /// </summary>
    internal unsafe static CUDevice** GetDeviceSlot(std.hz* self)
    {
        return (CUDevice**)(*(long*)self + 16L);
    }

    /// <summary>
    /// Iterators compare equal exactly when they hold the same node pointer; the list itself plays
    /// no part.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool NotEqualIterators(std.hu* self, std.hu* _Right)
    {
        return *(long*)self != *(long*)_Right;
    }

    /// <summary>
    /// Copies the 8-byte node pointer from self into target and returns target.
    /// </summary>
    internal unsafe static std.hz* CopyNodeRef(std.hy* self, std.hz* target)
    {
        *(long*)target = *(long*)self;
        return target;
    }

    /// <summary>
    /// Frees the node whose pointer is held in the first 8 bytes of self, as one 24-byte element.
    /// </summary>
    internal unsafe static void DeallocateIa(std.ia* self)
    {
        DeallocateBytes((void*)(*(long*)self), 1uL, 24uL);
    }

    /// <summary>
    /// Stores only the node pointer; _Plist is ignored.
    /// </summary>
    internal unsafe static std.hz* InitNodeRef(std.hz* self, std.ib* _Pnode, std.ic* _Plist)
    {
        *(long*)self = (long)_Pnode;
        return self;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool EqualIterators(std.hu* self, std.hu* _Right)
    {
        return *(long*)self == *(long*)_Right;
    }

    internal unsafe static CUDevice** GetIteratorSlot(std.hu* self)
    {
        return (CUDevice**)(*(long*)self + 16L);
    }

    internal unsafe static std.ib** AsNodePtrPtr(std.ie* self)
    {
        return (std.ib**)self;
    }

    internal unsafe static std.ic* AsListRef(std.ie* self)
    {
        return (std.ic*)self;
    }

    internal unsafe static void DeallocateIe(std.ie* self)
    {
        DeallocateBytes((void*)(*(long*)self), 1uL, 24uL);
    }

    internal unsafe static std.ib** AsNodePtrPtrFromNode(std.ib* _Pnode)
    {
        return (std.ib**)_Pnode;
    }

    /// <summary>
    /// Frees one node with element size 24, the node size AllocateNodes uses.
    /// </summary>
    internal unsafe static void DeallocateNode(std.ia* self, std.ib* _Pnode)
    {
        DeallocateBytes(_Pnode, 1uL, 24uL);
    }

    /// <summary>
    /// All clearing work is done by TidyList.
    /// </summary>
    internal unsafe static void ClearList(std.hy* self)
    {
        TidyList(self);
    }

    internal unsafe static void SpliceRange(std.hy* self, std.hu _Where, std.hy* _Right, std.hu _First, std.hu _Last, ulong _Count)
    {
        SpliceNodes(self, _Where, _Right, _First, _Last, _Count);
    }

    internal unsafe static std.ig* CopyIterBase(std.hy* self, std.ig* target)
    {
        *(long*)target = *(long*)self;
        return target;
    }

    internal unsafe static std.ic* AsListRefFromIh(std.ih* self)
    {
        return (std.ic*)self;
    }

    internal unsafe static std.ig* InitIterNode(std.ig* self, std.ib* _Pnode, std.ic* _Plist)
    {
        *(long*)self = (long)_Pnode;
        return self;
    }

    internal unsafe static std.hu* InitIterator(std.hu* self, std.ib* _Pnode, std.ic* _Plist)
    {
        *(long*)self = (long)_Pnode;
        return self;
    }

    internal unsafe static std.ib** AsNodePtrPtrRaw(std.ib* _Pnode)
    {
        return (std.ib**)_Pnode;
    }

    internal unsafe static void DeallocateNodes(std.ii* self, std.ib* _Ptr, ulong _Count)
    {
        DeallocateBytes(_Ptr, _Count, 24uL);
    }

    internal unsafe static std.ii* AsIiRef(std.ie* self)
    {
        return (std.ii*)self;
    }

    internal unsafe static void DeallocateNodeIe(std.ie* self, std.ib* _Pnode)
    {
        DeallocateBytes(_Pnode, 1uL, 24uL);
    }

    internal unsafe static std.ii* AsIiRefFromIh(std.ih* self)
    {
        return (std.ii*)self;
    }

    internal unsafe static std.ib* GetHwNode(std.hw* self)
    {
        return (std.ib*)(*(long*)self);
    }

    internal unsafe static std.hw* InitHwNode(std.hw* self, std.ib* _Pnode, std.ic* _Plist)
    {
        *(long*)self = (long)_Pnode;
        return self;
    }

    internal unsafe static void DeallocateNodesIj(std.ij* self, std.ib* _Ptr, ulong _Count)
    {
        DeallocateBytes(_Ptr, _Count, 24uL);
    }

    internal unsafe static std.ic* AsIcRef(std.ie* self)
    {
        return (std.ic*)self;
    }

    /// <summary>
    /// The head node comes from AllocateHeadNode with both link arguments null.
    /// </summary>
    internal unsafe static std.ib* GetEndNode(std.ie* self)
    {
        return AllocateHeadNode(self, null, null);
    }

    internal unsafe static std.ic* AsIcRefFromIh(std.ih* self)
    {
        return (std.ic*)self;
    }

    /// <summary>
    /// Largest node count, ulong.MaxValue / 24 rounded down, because each node takes 24 bytes.
    /// </summary>
    internal unsafe static ulong GetMaxSizeHy(std.hy* self)
    {
        return 768614336404564650uL;
    }

    internal unsafe static ulong GetMaxSizeIi(std.ii* self, std._Nil nil)
    {
        return 768614336404564650uL;
    }

    /// <summary>
    /// Allocates _Count nodes of 24 bytes each through AllocateBytes.
    /// </summary>
    internal unsafe static std.ib* AllocateNodes(std.ii* self, ulong _Count)
    {
        return (std.ib*)AllocateBytes(_Count, 24uL, true);
    }

    internal unsafe static std.ii* AsIiRefFromIe(std.ie* self)
    {
        return (std.ii*)self;
    }

    internal unsafe static std.ii* AsIiRefFromIhRaw(std.ih* self)
    {
        return (std.ii*)self;
    }

    internal unsafe static ulong GetMaxSizeIj(std.ij* _Al)
    {
        return 768614336404564650uL;
    }

    internal unsafe static std.ib* AllocateNodesIj(std.ij* self, ulong _Count)
    {
        return (std.ib*)AllocateBytes(_Count, 24uL, true);
    }

    internal unsafe static ulong GetMaxSizeIjAlt(std.ij* self)
    {
        return 768614336404564650uL;
    }

    internal unsafe static CUDevice** ForwardDeviceSlot(CUDevice** _Arg)
    {
        return _Arg;
    }

    internal unsafe static std.ib** ForwardNodePtr(std.ib** _Val)
    {
        return _Val;
    }

    internal unsafe static void ReleaseNodePtr(std.ii* self, std.ib** _Ptr)
    {
    }

    internal unsafe static CUDevice** ForwardDeviceSlotRef(CUDevice** _Val)
    {
        return _Val;
    }

    internal unsafe static void ReleaseDeviceSlot(std.ii* self, CUDevice** _Ptr)
    {
    }

    /// <summary>
    /// These node allocators carry no state, so any two compare equal: EqualIi returns true and
    /// NotEqualIi returns false.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool NotEqualIi(std.ii* _Left, std.ii* _Right)
    {
        return false;
    }

    /// <summary>
    /// Constructs a node-pointer slot in place: a non-null _Ptr receives the 8-byte value, and a
    /// null _Ptr is skipped.
    /// </summary>
    internal unsafe static void CopyNodePtr(std.ii* self, std.ib** _Ptr, std.ib** value)
    {
        if (_Ptr != null)
        {
            ulong* target = (ulong*)_Ptr;
            ulong* source = (ulong*)value;
            *target = *source;
        }
    }

    internal unsafe static std.ii* ForwardIi(std.ii* self)
    {
        return self;
    }

    internal unsafe static std.ij* ForwardIj(std.ij* self)
    {
        return self;
    }

    internal unsafe static void ReleaseIjNodePtr(std.ij* _Al, std.ib** _Ptr)
    {
    }

    internal unsafe static void ReleaseIjDeviceSlot(std.ij* _Al, CUDevice** _Ptr)
    {
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool EqualIi(std.ii* _Left, std.ii* _Right)
    {
        return true;
    }

    internal unsafe static std.ib** ForwardNodePtrArg(std.ib** _Arg)
    {
        return _Arg;
    }

    internal unsafe static void CopyIjNodePtr(std.ij* _Al, std.ib** _Ptr, std.ib** value)
    {
        if (_Ptr != null)
        {
            ulong* target = (ulong*)_Ptr;
            ulong* source = (ulong*)value;
            *target = *source;
        }
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool EqualIj(std.ij* _Left, std.ij* _Right)
    {
        return true;
    }

    /// <summary>
    /// Same in-place construction, for a device-pointer slot.
    /// </summary>
    internal unsafe static void CopyDeviceSlot(std.ii* self, CUDevice** _Ptr, CUDevice** value)
    {
        if (_Ptr != null)
        {
            ulong* target = (ulong*)_Ptr;
            ulong* source = (ulong*)value;
            *target = *source;
        }
    }

    internal unsafe static void ReleaseIjPtr(std.ij* self, std.ib** _Ptr)
    {
    }

    internal unsafe static void ReleaseIjSlot(std.ij* self, CUDevice** _Ptr)
    {
    }

    internal unsafe static void CopyIjPtr(std.ij* self, std.ib** _Ptr, std.ib** value)
    {
        if (_Ptr != null)
        {
            ulong* target = (ulong*)_Ptr;
            ulong* source = (ulong*)value;
            *target = *source;
        }
    }

    internal unsafe static void CopyIjSlot(std.ij* _Al, CUDevice** _Ptr, CUDevice** value)
    {
        if (_Ptr != null)
        {
            ulong* target = (ulong*)_Ptr;
            ulong* source = (ulong*)value;
            *target = *source;
        }
    }

    internal unsafe static void CopyIjSlotAlt(std.ij* self, CUDevice** _Ptr, CUDevice** value)
    {
        if (_Ptr != null)
        {
            ulong* target = (ulong*)_Ptr;
            ulong* source = (ulong*)value;
            *target = *source;
        }
    }

    /// <summary>
    /// Marks the slot empty with all bits set, which is INVALID_HANDLE_VALUE, without closing
    /// anything. Use it only on a slot that holds no open handle.
    /// </summary>
    internal unsafe static void InvalidateHandle(CSerDev* self, void** hHandle)
    {
        *(long*)hHandle = -1L;
    }

    /// <summary>
    /// Only a real handle is closed: all bits set and 0 both count as no handle. After closing, the
    /// slot is set to all bits set, so a second call does nothing.
    /// </summary>
    internal unsafe static void CloseSerialHandle(CSerDev* self, void** hHandle)
    {
        ulong handle = (ulong)(*(long*)hHandle);
        if (handle != ulong.MaxValue && handle != 0L)
        {
            CloseHandle((void*)handle);
            *(long*)hHandle = -1L;
        }
    }

    internal static void ReleaseSerialResources()
    {
    }

    /// <summary>
    /// Range by hardware subtype: 256 gives 250, 512 gives 800, 768 gives 1800 and 1024 gives
    /// 10000. Any other code falls back to 800.
    /// </summary>
    internal static double GetHardwareRange(int nHardwareSubType)
    {
        return nHardwareSubType switch
        {
            256 => 250.0, 
            512 => 800.0, 
            768 => 1800.0, 
            1024 => 10000.0, 
            _ => 800.0, 
        };
    }

    /// <summary>
    /// Destination capacity of 9 wide characters, so at most 8 characters plus the terminator.
    /// </summary>
    internal unsafe static int CopyWideString9(c.jd* _Destination, char* _Source)
    {
        return wcscpy_s((char*)_Destination, 9uL, _Source);
    }

    /// <summary>
    /// Every subtype gets the same lower limit of -50.0. This equals the offset in CelsiusToRaw, so
    /// it maps to raw 0.
    /// </summary>
    internal static double GetMinimumTemperature(int nHardwareSubType)
    {
        return -50.0;
    }

    /// <summary>
    /// Subtype 256 allows 500.0, and every other subtype allows 250.0.
    /// </summary>
    internal static double GetSubTypeLimit(int nHardwareSubType)
    {
        if (nHardwareSubType != 256)
        {
            return 250.0;
        }
        return 500.0;
    }

    /// <summary>
    /// Used when cleanup after a failed load throws in turn; both the original exception and the
    /// nested one are kept.
    /// </summary>
    internal static void ThrowNestedModuleError(Exception innerException, Exception nestedException)
    {
        throw new ShutdownSupport.ModuleLoadExceptionHandlerException("A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n", innerException, nestedException);
    }

    internal static void ThrowModuleLoadError(string errorMessage)
    {
        throw new ShutdownSupport.ModuleLoadException(errorMessage);
    }

    internal static void ThrowModuleLoadError(string errorMessage, Exception innerException)
    {
        throw new ShutdownSupport.ModuleLoadException(errorMessage, innerException);
    }

    /// <summary>
    /// Adds the handler to the module uninitializer's handler list.
    /// </summary>
    internal static void RegisterUninitializer(EventHandler handler)
    {
        ShutdownSupport.ModuleUninitializer._ModuleUninitializer.AddHandler(handler);
    }

    /// <summary>
    /// True only when the recorded DllMain reason value is above 1. Process detach (0) and process
    /// attach (1) both give false.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool __scrt_is_safe_for_managed_code()
    {
        return __scrt_native_dllmain_reason > 1;
    }

    /// <summary>
    /// Ignores the cookie and returns 0.
    /// </summary>
    [SecuritySafeCritical]
    internal unsafe static int KeepAliveCookie(void* cookie)
    {
        GC.KeepAlive(int.MaxValue);
        return 0;
    }

    /// <summary>
    /// Pending in two cases: native startup exists but has not been entered, or per-process startup
    /// exists, has not been entered and the native startup state is still uninitialized.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    [SecuritySafeCritical]
    internal static bool IsNativeStartupPending()
    {
        return (HasNativeStartup() && !NativeStartupEntered) || (HasPerProcessStartup() && !PerProcessEntered && __scrt_current_native_startup_state == __scrt_native_startup_state.uninitialized);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsStartupCompleted()
    {
        return StartupCompleted;
    }

    /// <summary>
    /// Each Reset helper returns one flag, counter or progress marker to its starting value.
    /// </summary>
    internal static void ResetUnloadCount()
    {
        PendingUnloadCount = 0;
    }

    internal static void ResetExitGuard()
    {
        ExitGuardFlag = 0;
    }

    internal static void ResetInitialized()
    {
        IsInitialized = false;
    }

    internal static void ResetInitProgress()
    {
        InitProgress = ShutdownSupport.Progress.NotStarted;
    }

    internal static void ResetStartupProgress()
    {
        StartupProgress = ShutdownSupport.Progress.NotStarted;
    }

    internal static void ResetExitProgress()
    {
        ExitProgress = ShutdownSupport.Progress.NotStarted;
    }

    internal static void ResetUnloadProgress()
    {
        UnloadProgress = ShutdownSupport.Progress.NotStarted;
    }

    /// <summary>
    /// Sets a stage-specific message before InitializeDefaultDomain runs. If that call throws, this
    /// text is the current message for anything that reads GetErrorMessage.
    /// </summary>
    [SecuritySafeCritical]
    internal unsafe static void FailAppDomainInit(ShutdownSupport.LanguageSupport* self)
    {
        SetErrorMessage((NativeLongBlock8*)self, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
        InitializeDefaultDomain();
    }

    /// <summary>
    /// Same pattern: the message names the unload-event registration step before OnUnloadEvent is
    /// registered.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static void FailUnloadRegistration(ShutdownSupport.LanguageSupport* self)
    {
        SetErrorMessage((NativeLongBlock8*)self, "The C++ module failed to load during registration for the unload events.\n");
        RegisterUninitializer(new EventHandler(OnUnloadEvent));
    }

    [SecurityCritical]
    internal static void RunAppExitCallback()
    {
        _app_exit_callback();
    }

    /// <summary>
    /// Process-exit hook. It runs the exit callbacks first. Only if native initialization is still
    /// marked pending does it run _cexit and reset the native state to uninitialized. Both entry
    /// flags are cleared, and 0 is returned.
    /// </summary>
    [SecurityCritical]
    internal unsafe static int OnProcessExit(void* cookie)
    {
        _exit_callback();
        NativeStartupEntered = false;
        if (NativeInitPending)
        {
            _cexit();
            __scrt_current_native_startup_state = __scrt_native_startup_state.uninitialized;
            NativeInitPending = false;
        }
        PerProcessEntered = false;
        return 0;
    }

    /// <summary>
    /// Teardown runs at most once per guard reset. PendingUnloadCount must be non-zero, and the
    /// caller must be the first to change ExitGuardFlag from 0 to 1. The app exit callback always
    /// runs, and the default domain is uninitialized only by the caller whose decrement brings
    /// ActiveDomainCount to zero.
    /// </summary>
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical]
    [PrePrepareMethod]
    internal static void OnUnloadEvent(object sender, EventArgs e)
    {
        if (PendingUnloadCount != 0 && Interlocked.Exchange(ref ExitGuardFlag, 1) == 0)
        {
            bool lastDomain = Interlocked.Decrement(ref ActiveDomainCount) == 0;
            RunAppExitCallback();
            if (lastDomain)
            {
                UninitializeDefaultDomain();
            }
        }
    }

    /// <summary>
    /// Rolls back the domain-count increment from InitializeLanguageModule after a failed load. If
    /// cleanup throws an Exception, it is wrapped with the original in
    /// ModuleLoadExceptionHandlerException. The bare catch covers thrown objects that are not
    /// Exception and passes null as the nested exception.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal unsafe static void CleanupFailedLoad(ShutdownSupport.LanguageSupport* self, Exception innerException)
    {
        try
        {
            bool lastDomain = Interlocked.Decrement(ref ActiveDomainCount) == 0;
            RunAppExitCallback();
            if (lastDomain)
            {
                UninitializeDefaultDomain();
            }
        }
        catch (Exception nestedException)
        {
            ThrowNestedModuleError(innerException, nestedException);
        }
        catch
        {
            ThrowNestedModuleError(innerException, null);
        }
    }

    /// <summary>
    /// Allocates the GCHandle that holds the error message. This must happen before any
    /// SetErrorMessage or GetErrorMessage on the same block.
    /// </summary>
    [SecurityCritical]
    internal unsafe static ShutdownSupport.LanguageSupport* AllocateHandleSlot(ShutdownSupport.LanguageSupport* self)
    {
        AllocErrorHandle((NativeLongBlock8*)self);
        return self;
    }

    /// <summary>
    /// Frees that handle, after which the slot is zero.
    /// </summary>
    [SecurityCritical]
    internal unsafe static void FreeHandleSlot(ShutdownSupport.LanguageSupport* self)
    {
        FreeErrorHandle((NativeLongBlock8*)self);
    }

    /// <summary>
    /// Loads the module under a generic error message. If initialization throws, the domain count
    /// is rolled back through CleanupFailedLoad only when flag shows the increment happened.
    /// ModuleLoadException is then thrown carrying whatever message the failing stage left in
    /// place.
    /// </summary>
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static void InitializeLanguageModule(ShutdownSupport.LanguageSupport* self)
    {
        bool flag = false;
        RuntimeHelpers.PrepareConstrainedRegions();
        try
        {
            SetErrorMessage((NativeLongBlock8*)self, "The C++ module failed to load.\n");
            // The increment sits in the finally block of a constrained region, where a thread
            // abort cannot cut it short. This keeps flag and ActiveDomainCount in step.
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
            }
            finally
            {
                Interlocked.Increment(ref ActiveDomainCount);
                flag = true;
            }
            RunModuleInitialization(self);
        }
        catch (Exception innerException)
        {
            if (flag)
            {
                CleanupFailedLoad(self, innerException);
            }
            // GetErrorMessage returns the latest message, which a stage such as FailAppDomainInit
            // may have replaced.
            ThrowModuleLoadError(GetErrorMessage((NativeLongBlock8*)self), innerException);
        }
        catch
        {
            if (flag)
            {
                CleanupFailedLoad(self, null);
            }
            ThrowModuleLoadError(GetErrorMessage((NativeLongBlock8*)self), null);
        }
    }

    /// <summary>
    /// The first 8 bytes of the block hold a GCHandle value, and the message is that handle's
    /// target. AllocErrorHandle must already have run.
    /// </summary>
    [SecuritySafeCritical]
    internal unsafe static string GetErrorMessage(NativeLongBlock8* self)
    {
        IntPtr handlePtr = new IntPtr(*(long*)self);
        GCHandle handle = (GCHandle)handlePtr;
        return (string)handle.Target;
    }

    /// <summary>
    /// Replaces the handle's target with t, keeps the same handle, and returns self for chaining.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static NativeLongBlock8* SetErrorMessage(NativeLongBlock8* self, string t)
    {
        IntPtr handlePtr = new IntPtr(*(long*)self);
        GCHandle handle = (GCHandle)handlePtr;
        handle.Target = t;
        return self;
    }

    /// <summary>
    /// Frees the GCHandle and zeroes the slot. GetErrorMessage and SetErrorMessage must not be
    /// called on the block after this.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static void FreeErrorHandle(NativeLongBlock8* self)
    {
        IntPtr handlePtr = new IntPtr(*(long*)self);
        GCHandle handle = (GCHandle)handlePtr;
        handle.Free();
        *(long*)self = 0L;
    }

    /// <summary>
    /// Allocates a normal GCHandle with a null target and stores its value in the first 8 bytes.
    /// </summary>
    [SecuritySafeCritical]
    [DebuggerStepThrough]
    internal unsafe static NativeLongBlock8* AllocErrorHandle(NativeLongBlock8* self)
    {
        IntPtr value = (IntPtr)GCHandle.Alloc(null);
        *(long*)self = (long)value.ToPointer();
        return self;
    }

    /// <summary>
    /// These overloads widen the int count to ulong and forward to the ulong versions. The count
    /// must not be negative, because the cast would turn it into a huge element count.
    /// </summary>
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical]
    internal unsafe static void __ehvec_dtor(void* ptr, ulong size, int count, delegate*<void*, void> destructor)
    {
        __ehvec_dtor(ptr, size, (ulong)count, destructor);
    }

    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal unsafe static void __ehvec_copy_ctor(void* dst, void* src, ulong size, int count, delegate*<void*, void*, void> constructor, delegate*<void*, void> destructor)
    {
        __ehvec_copy_ctor(dst, src, size, (ulong)count, constructor, destructor);
    }

    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal unsafe static void __ehvec_ctor(void* ptr, ulong size, int count, delegate*<void*, void> constructor, delegate*<void*, void> destructor)
    {
        __ehvec_ctor(ptr, size, (ulong)count, constructor, destructor);
    }

    /// <summary>
    /// Returns the stored GCHandle itself, boxed as a ValueType, not its target. Returns null when
    /// no handle value is stored.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static ValueType GetStoredValueType()
    {
        if (StoredValueHandle != null)
        {
            IntPtr handlePtr = new IntPtr(StoredValueHandle);
            return (ValueType)GCHandle.FromIntPtr(handlePtr);
        }
        return null;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static void SetStoredValue(object value)
    {
        // The handle value is nulled before StoreValue stores the new object.
        StoredValueHandle = null;
        StoreValue(value);
    }

    /// <summary>
    /// The lock object exists exactly when GetLockObject returns non-null.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool HasStoredValue()
    {
        return GetLockObject() != null;
    }

    /// <summary>
    /// Creates the lock object on first use, restarts the depth at 0, and then counts this call.
    /// For example two acquires leave depth 2, and only the second matching release brings it to 0
    /// and clears the object.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void AcquireLoaderLock()
    {
        if (!HasStoredValue())
        {
            SetStoredValue(new object());
            LoaderLockDepth = 0;
        }
        LoaderLockDepth++;
    }

    /// <summary>
    /// Each call must match an earlier AcquireLoaderLock. At depth 0 the stored object is cleared,
    /// and HasStoredValue then returns false.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void ReleaseLoaderLock()
    {
        LoaderLockDepth--;
        if (LoaderLockDepth == 0)
        {
            ClearStoredValue();
        }
    }

    /// <summary>
    /// Monitor.Enter throws ArgumentNullException for null, so callers check HasStoredValue first,
    /// as TryEnterMonitor does.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void EnterMonitor()
    {
        Monitor.Enter(GetLockObject());
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void ExitMonitor()
    {
        Monitor.Exit(GetLockObject());
    }

    /// <summary>
    /// Enters only when the lock object exists and reports whether it did, so the caller knows
    /// whether an exit is owed later.
    /// </summary>
    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    [SecurityCritical]
    internal static bool TryEnterMonitor()
    {
        bool result = false;
        if (HasStoredValue())
        {
            EnterMonitor();
            result = true;
        }
        return result;
    }

    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    [SecurityCritical]
    internal static bool TryExitMonitor()
    {
        bool result = false;
        if (HasStoredValue())
        {
            ExitMonitor();
            result = true;
        }
        return result;
    }

    /// <summary>
    /// Always raises the depth, then reports whether the lock object exists. The depth goes up even
    /// when false is returned, so a ReleaseLock is still owed.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool TryAcquireLock()
    {
        AcquireLoaderLock();
        return HasStoredValue();
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void ReleaseLock()
    {
        ReleaseLoaderLock();
    }

    /// <summary>
    /// Creates the exit-callback list as a 256-byte unmanaged block stored in encoded form. End
    /// equals begin for an empty list, and capacity is 32 entries. Returns 1 when the lock object
    /// exists after acquiring, otherwise 0 with nothing allocated.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static int _initatexit_m()
    {
        int result = 0;
        if (TryAcquireLock())
        {
            IntPtr block = Marshal.AllocHGlobal(256);
            OnExitBegin = (delegate*<void>*)EncodePointer(block.ToPointer());
            OnExitEnd = OnExitBegin;
            ExitListSize = 32uL;
            result = 1;
        }
        return result;
    }

    /// <summary>
    /// Per-domain counterpart of _initatexit_m with the same 256-byte, 32-entry layout, but it
    /// returns 1 even when the list was not created.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static int _initatexit_app_domain()
    {
        if (TryAcquireLock())
        {
            IntPtr block = Marshal.AllocHGlobal(256);
            __onexitbegin_app_domain = (delegate*<void>*)EncodePointer(block.ToPointer());
            __onexitend_app_domain = __onexitbegin_app_domain;
            __exit_list_size_app_domain = 32uL;
        }
        return 1;
    }

    /// <summary>
    /// Handle of the module that defines ShutdownSupport.ThisModule, used to resolve method tokens.
    /// </summary>
    [DebuggerStepThrough]
    internal static ModuleHandle GetModuleHandle()
    {
        return typeof(ShutdownSupport.ThisModule).Module.ModuleHandle;
    }

    /// <summary>
    /// Treats the function-pointer argument as a metadata method token, resolves it in this module,
    /// and returns that method's native entry point. The token must name a method of this module.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static delegate*<void*> ResolveFunctionPointer(delegate*<void*> methodToken)
    {
        IntPtr functionPointer = GetModuleHandle().ResolveMethodHandle((int)methodToken).GetFunctionPointer();
        void* value = functionPointer.ToPointer();
        return (delegate*<void*>)value;
    }
}
