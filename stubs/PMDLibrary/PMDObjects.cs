// Stand-in for PMDLibrary (device SDK): no hardware here; written from this repo's callers.
namespace PMDLibrary.PMD
{
    /// <summary>
    /// A communication link to PMD controllers. Each layer reports failure through LastError
    /// rather than by throwing.
    /// </summary>
    public class PMDPeripheral
    {
        protected PMDPeripheral(PMDResult lastError)
        {
            LastError = lastError;
        }

        public PMDResult LastError { get; protected set; }

        public void Close()
        {
        }
    }

    /// <summary>
    /// A serial port link. This stand-in has no serial transport to a controller, so the link
    /// reports NotConnected.
    /// </summary>
    public class PMDPeripheralCOM : PMDPeripheral
    {
        public PMDPeripheralCOM(uint portNumber, uint baud, PMDSerialParity parity, PMDSerialStopBits stopBits)
            : base(PMDResult.NotConnected)
        {
        }
    }

    /// <summary>
    /// A multi-drop address on an existing link; it is only as connected as that link.
    /// </summary>
    public class PMDPeripheralMultiDrop : PMDPeripheral
    {
        public PMDPeripheralMultiDrop(ref PMDPeripheral parent, int address)
            : base(parent?.LastError ?? PMDResult.NotConnected)
        {
        }
    }

    /// <summary>
    /// A controller reached through a peripheral.
    /// </summary>
    public class PMDDevice
    {
        public PMDDevice(PMDPeripheral peripheral, PMDDeviceType deviceType)
        {
            LastError = peripheral?.LastError ?? PMDResult.NotConnected;
        }

        public PMDResult LastError { get; private set; }

        public void Close()
        {
        }
    }

    /// <summary>
    /// One axis of a controller. With no controller behind it, every read returns 0, every write
    /// is dropped, and each access leaves NotConnected in LastError.
    /// </summary>
    public class PMDAxis
    {
        public PMDAxis(PMDDevice device, PMDAxisNumber axisNumber)
        {
            LastError = device?.LastError ?? PMDResult.NotConnected;
        }

        public PMDResult LastError { get; private set; }

        private T NoController<T>()
        {
            LastError = PMDResult.NotConnected;
            return default(T);
        }

        private void NoController()
        {
            LastError = PMDResult.NotConnected;
        }

        public uint Acceleration { get => NoController<uint>(); set => NoController(); }

        public uint Deceleration { get => NoController<uint>(); set => NoController(); }

        public int Velocity { get => NoController<int>(); set => NoController(); }

        public int Position { get => NoController<int>(); set => NoController(); }

        public uint Jerk { get => NoController<uint>(); set => NoController(); }

        public int ActualPosition { get => NoController<int>(); set => NoController(); }

        public ushort OperatingMode { get => NoController<ushort>(); set => NoController(); }

        public ushort ActiveOperatingMode => NoController<ushort>();

        public short ActiveMotorCommand => NoController<short>();

        public ushort ActivityStatus => NoController<ushort>();

        public ushort EventStatus => NoController<ushort>();

        public ushort SignalSense => NoController<ushort>();

        public ushort SignalStatus => NoController<ushort>();

        public int CaptureValue => NoController<int>();

        public uint Checksum => NoController<uint>();

        public ushort CurrentLimit => NoController<ushort>();

        public PMDCaptureSource CaptureSource { get => NoController<PMDCaptureSource>(); set => NoController(); }

        public PMDProfileMode ProfileMode { get => NoController<PMDProfileMode>(); set => NoController(); }

        public PMDMotionCompleteMode MotionCompleteMode { get => NoController<PMDMotionCompleteMode>(); set => NoController(); }

        public void ResetEventStatus(ushort mask)
        {
            NoController();
        }

        public void SetBreakpointValue(ushort breakpointId, int value)
        {
            NoController();
        }

        public void SetBreakpoint(ushort breakpointId, PMDAxisNumber sourceAxis, PMDBreakpointAction action, PMDBreakpointTrigger trigger)
        {
            NoController();
        }

        public void Update()
        {
            NoController();
        }

        public void Reset()
        {
            NoController();
        }

        public void GetVersion(out ushort majorVersion, out PMDMotorTypeVersion motorType, out ushort minorVersion,
            out ushort majorRevision, out ushort minorRevision, out ushort majorCpcRevision, out ushort minorCpcRevision)
        {
            majorVersion = 0;
            motorType = default(PMDMotorTypeVersion);
            minorVersion = 0;
            majorRevision = 0;
            minorRevision = 0;
            majorCpcRevision = 0;
            minorCpcRevision = 0;
            NoController();
        }

        public void Close()
        {
        }
    }
}
