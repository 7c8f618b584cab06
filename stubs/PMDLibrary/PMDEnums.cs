// Stand-in for PMDLibrary (device SDK): no hardware here; written from this repo's callers.
using System;

namespace PMDLibrary.PMD
{
    public enum PMDResult
    {
        NoError,
        /// <summary>
        /// The stand-in's answer for any call that needs a controller: there is no serial link here.
        /// </summary>
        NotConnected
    }

    public enum PMDSerialParity
    {
        None
    }

    public enum PMDSerialStopBits
    {
        One
    }

    public enum PMDDeviceType
    {
        CANopenMotor
    }

    public enum PMDAxisNumber
    {
        Axis_1
    }

    /// <summary>
    /// Operating-mode bits; callers OR them together into the axis's operating mode word.
    /// </summary>
    [Flags]
    public enum PMDAxisControlMode : ushort
    {
        ClosedLoopEncoderCommutation = 0x0001,
        VoltageControlLoop = 0x0002,
        ProfileVelocityMode = 0x0004
    }

    public enum PMDCaptureSource
    {
        EncoderChannel1PositionCapture
    }

    public enum PMDBreakpointAction
    {
        GenerateMotorStopIntervalChange,
        StopMotorAndGenerateInterrupt
    }

    public enum PMDBreakpointTrigger
    {
        EventStatusRegisterBitReset
    }

    public enum PMDProfileMode
    {
        PointToPoint,
        Triangular
    }

    public enum PMDMotionCompleteMode
    {
        EventStatusBits
    }

    /// <summary>
    /// Bits of the axis event status word.
    /// </summary>
    [Flags]
    public enum PMDEventStatus : ushort
    {
        MotionTaskCompleted = 0x0001
    }

    /// <summary>
    /// The motor type reported with the firmware version.
    /// </summary>
    public enum PMDMotorTypeVersion
    {
    }
}
