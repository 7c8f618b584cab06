using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace LanleVan
{
    /// <summary>
    /// Filter Actions
    /// </summary>
    public enum Action
    {
        /// <summary>
        /// Frame Trigger Action
        /// </summary>
        FrameTrigger = 0,
        /// <summary>
        /// GPIO1 Action
        /// </summary>
        GPO1 = 1,
        /// <summary>
        /// GPIO2 Action
        /// </summary>
        GPO2 = 2,
        /// <summary>
        /// GPIO3 Action
        /// </summary>
        GPO3 = 3,
        /// <summary>
        /// GPIO4 Action
        /// </summary>
        GPO4 = 4
    }
    /// <summary>
    /// Flags to use in PxLSetPreviewCallback and PxLSetStreamCallback to cause
    /// the API SDK to call back into the application with each preview frame or each stream frame.
    /// </summary>
    [Flags]
    public enum Callbacks
    {
        /// <summary>
        /// Preview callback invoked when a processed frame is obtained for preview
        /// </summary>
        Preview = 0x00000001,
        /// <summary>
        /// Image callback invoked when the processed buffer has been filled
        /// </summary>
        FormatImage = 0x00000002,
        /// <summary>
        /// Video callback invoked when a processed frame has been formatted
        /// </summary>
        FormatClip = 0x00000004,
        /// <summary>
        /// Frame callback invoked when a processed frame has been obtained
        /// </summary>
        Frame = 0x00000008,
        /// <summary>
        /// Preview raw callback invoked when a raw frame is obtained for preview
        /// </summary>
        PreviewRaw = 0x00000010 | 0x00000001
    }

    /// <summary>
    /// Camera access properties bit-field flags.
    /// </summary>
    [Flags]
    public enum CameraProperties
    {
        /// <summary>
        /// Flags are combined with bitwise OR; the byte read from CameraIdInformation is cast
        /// directly to this type.
        /// </summary>
        MonitorAccessOnly = 0x0001,
        NotAccessible = 0x0002,
        IPUnreachable = 0x0004
    }

    /// <summary>
    /// Members take implicit values starting at 0, in declaration order, and these values are what
    /// ClipEncodingInfo carries across.
    /// </summary>
    public enum ClipEncoding
    {
        /// <summary>
        /// This value is 0, so it is also what a default ClipEncodingInfo holds.
        /// </summary>
        Pds,
        H264
    }
    /// <summary>
    /// Controller type flags.
    /// </summary>
    [Flags]
    public enum ControllerFlags
    {
        /// <summary>
        /// These are single-bit values, so several controller types can be combined in one mask.
        /// </summary>
        ControllerFocus = 0x00000001,
        ControllerZoom = 0x00000002,
        ControllerIris = 0x00000004,
        ControllerShutter = 0x00000008,
        ControllerLighting = 0x00000010
    }
    /// <summary>
    /// DescriptorUpdateMode constants are used in the PxLEnableDescriptorUpdates function.
    /// </summary>
    public enum DescriptorUpdateMode
    {
        /// <summary>
        /// Causes each setting in the frame descriptor to be updated with the corresponding
        /// value currently reported by the camera. Many camera features may take on a new
        /// value as a consequence of feature interactions, from automatic algorithms
        /// within the camera or as a result of previous feature changes.
        /// </summary>
        /// <remarks>
        /// If an affected feature is returned to an automatic mode by a frame
        /// descriptor change, a change event is sent for that feature. The
        /// updated value will be included in all subsequent frame descriptors.
        /// </remarks>
        Camera,
        /// <summary>
        /// Causes each setting in the frame descriptor to be updated with the corresponding
        /// value currently known to the host. This enables the frame descriptor to serve
        /// as an automatic feature-set cache, much like that maintained automatically by
        /// PxLSetFeature(). This mode eliminates any extraneous updates to feature
        /// settings that don't actually change, hastening frame descriptor updates. This
        /// cache is maintained, for all practical purposes, internally to the frame
        /// descriptor. Change events may be fired as a consequence of other feature
        /// interactions (as with Camera mode, above), although not guaranteed until
        /// a following frame descriptor is actually passed through PxLGetNextFrame().
        /// This is the default mode and will be used if any value other than Camera or Host is passed to functions
        /// that require a DescriptorUpdateMode.
        /// </summary>
        /// <remarks>
        /// Note that only some features support this mode. Unlike Camera mode,
        /// features that do not update the cache that way are unaffected by 
        /// PxLEnableDescriptorUpdates().
        /// </remarks>
        Host
    }
    /// <summary>
    /// Event notification constants are used in the PxLSetPreviewCallback and PxLSetStreamCallback functions. 
    /// </summary>
    public enum Events
    {
        /// <summary>
        /// Zero here means any event, not no event.
        /// </summary>
        EventAny = 0,
        /// <summary>
        /// The value 1 reports that the camera disconnected.
        /// </summary>
        EventCameraDisconnected = 1,
        /// <summary>
        /// Indicates a rising edge of the hardware trigger.
        /// </summary>
        EventHardwareTriggerRisingEdge = 2,
        /// <summary>
        /// Indicates a falling edge of the hardware trigger.
        /// </summary>
        EventHardwareTriggerFallingEdge = 3,
        /// <summary>
        /// This value signals a rising edge on a general purpose input, mirroring
        /// EventGPIFallingEdge.
        /// </summary>
        EventGPIRisingEdge = 4,
        /// <summary>
        /// Indicates a falling edge of a signal on a general purpose input (GPI).
        /// </summary>
        EventGPIFallingEdge = 5,
        /// <summary>
        /// Indicates that a frame scheduled to be imaged and captured, based on hardware trigger
        /// signal, was not. When camera is in trigger mode, this event indicates that driver
        /// is not able to handle incoming frames at given resolution and frame rate
        /// (which are determined by camera controlling host). Default frame rates
        /// can be cut down by reducing camera resolution. With software or action
        /// triggers, this event indicates when no frame is being received in time.
        /// </summary>
        EventHardwareTriggerMissed = 6,
        /// <summary>
        /// The camera has successfully synchronized itself with a time master.
        /// </summary>
        EventSynchronizedToMaster = 7,
        /// <summary>
        /// The camera has lost its synchronization with a time master.
        /// </summary>
        EventUnsynchronizedFromMaster = 8,
        /// <summary>
        /// One or more frames have been skipped.  Some frames may have been lost. For advanced camera controllers
        /// only.
        /// </summary>
        EventFramesSkipped = 9
    }
    /// <summary>
    /// Feature flags used to call PxLSetFeature with "All" defined and to describe a camera's feature.
    /// </summary>
    public enum Feature
    {
        /// <summary>
        /// Brightness feature.
        /// </summary>
        Brightness = 0,
        /// <summary>
        /// Sharpness feature.
        /// </summary>
        Sharpness = 2,
        /// <summary>
        /// White Balance feature.
        /// </summary>
        WhiteBalance = 3,
        /// <summary>
        /// Hue feature.
        /// </summary>
        Hue = 4,
        /// <summary>
        /// Saturation feature.
        /// </summary>
        Saturation = 5,
        /// <summary>
        /// Gamma feature.
        /// </summary>
        Gamma = 6, 
        /// <summary>
        /// Exposure feature (also known as the Shutter feature). 
        /// </summary>
        Exposure = 7,
        /// <summary>
        /// Shutter feature (also known as the Exposure feature). 
        /// </summary>
        Shutter = 7,
        /// <summary>
        /// Gain feature.
        /// </summary>
        Gain = 8,
        /// <summary>
        /// Iris feature.
        /// </summary>
        Iris = 9,
        /// <summary>
        /// Focus feature.
        /// </summary>
        Focus = 10,
        /// <summary>
        /// Sensor temperature feature (also known as temperature feature).
        /// </summary>
        SensorTemperature = 11,
        /// <summary>
        /// Temperature feature (also known as the sensor temperature feature).
        /// </summary>
        Temperature = 11,
        /// <summary>
        /// Trigger feature.
        /// </summary>
        Trigger = 12,
        /// <summary>
        /// Zoom feature.
        /// </summary>
        Zoom = 13,
        /// <summary>
        /// Pan feature
        /// </summary>
        Pan = 14,
        /// <summary>
        /// Tilt feature
        /// </summary>
        Tilt = 15,
        /// <summary>
        /// Optical filter
        /// </summary>
        OpticalFilter = 16,
        /// <summary>
        /// General purpose input/output feature.
        /// </summary>
        Gpio = 17,
        /// <summary>
        /// Frame rate feature.
        /// </summary> 
        FrameRate = 18,
        /// <summary>
        /// Region of interest feature.
        /// </summary>
        Roi = 19,
        /// <summary>
        /// Flip feature
        /// </summary>
        Flip = 20,
        /// <summary>
        /// Decimation (down sampling)feature
        /// </summary>
        Decimation = 21,
        /// <summary>
        /// The PixelAddressing feature .
        /// </summary> 
        PixelAddressing = 21,
        /// <summary>
        /// Pixel format feature.  Only applies to the streaming path.
        /// </summary>
        PixelFormat = 22,
        /// <summary>
        /// Extended shutter feature.
        /// </summary>
        ExtendedShutter = 23,
        /// <summary>
        /// Auto Roi feature.
        /// </summary>
        AutoRoi = 24,
        /// <summary>
        /// See PxLLoadLookupTableFromFile
        /// </summary>
        LookupTable = 25,
        /// <summary>
        /// A memory channel stores a group of camera feature settings that can be restored
        /// and made active at a later time.
        /// </summary>
        MemoryChannel = 26,
        /// <summary>
        /// Memory shading feature. DEPRECATED!
        /// </summary>
        MemoryShading = 26, 
        /// <summary>
        /// WhiteShading feature.
        /// </summary>
        WhiteShading = 27,
        /// <summary>
        /// Rotate feature.
        /// </summary>
        Rotate = 28,
        /// <summary>
        /// The imager clock divisor feature.
        /// </summary>
        ImagerClockDivisor = 29,
        /// <summary>
        /// Trigger with controlled light.  
        /// </summary>
        TriggerWithControlledLight = 30,
        /// <summary>
        ///  Maximum pixel size feature.
        /// </summary>
        MaximumPixelSize = 31,
        /// <summary>
        /// Body temperature feature.
        /// </summary>
        BodyTemperature = 32,
        /// <summary>
        /// The maximum packet size. This is useful in limiting the damage if part of a video
        /// frame packet is lost due to packet collision or drop outs.
        /// </summary>
        MaxPacketSize = 33,
        /// <summary>
        /// The maximum bandwidth the camera will consume.
        /// </summary>
        BandwidthLimit = 34,
        /// <summary>
        /// For applications that want the frame time to match the actual time frames
        /// appear, this special feature should be used  to read the ‘actual’ frame rate
        /// applications.
        /// </summary>
        ActualFrameRate = 35,
        /// <summary>
        /// Numbering continues at 36, so existing values stay fixed when new features are added.
        /// </summary>
        SharpnessScore = 36,
        /// <summary>
        /// Special Camera Mode Feature
        /// </summary>
        SpecialCameraMode = 37,
        /// <summary>
        /// Gain HDR feature
        /// </summary>
        GainHDR = 38,
        /// <summary>
        /// Polar Weightings
        /// </summary>
        PolarWeightings = 39,
        /// <summary>
        /// How to interpret hue,
        /// </summary>
        PolarHSVInterpretation = 40,
        /// <summary>
        /// Precision Time protocol
        /// </summary>
        PTP = 41,
        /// <summary>
        /// Select all features
        /// </summary>
        All = -1
    }      
    /// <summary>
    /// Feature descriptor flags.
	/// Used as a bit mask for flags field in FeatureInfo.
	/// One of the validity flags must be included, which indicates which of 
    /// the other fields is valid.
    /// Valid if the camera reports a control bit. 
	/// Reset bits of the mask can be used as a mode option when calling 
	/// PxLGetFeature, PxLSetFeature, PxLSetFeatureDefault, etc. In this case 
	/// the mode flags are ignored as input but may still be returned.
    /// </summary>
    [Flags]
    public enum FeatureFlags
    {
        /// <summary>
        /// These are bit flags; ModeBits is the union of the four mode bits and can be used to mask
        /// them out of a flags value.
        /// </summary>
        None = 0x0000,
        Presence = 0x0001,
        /// <summary>
        /// Manual, Auto, OnePush and Off are the mode bits gathered into ModeBits.
        /// </summary>
        Manual = 0x0002,
        /// <summary>
        /// The Auto mode bit.
        /// </summary>
        Auto = 0x0004,
        /// <summary>
        /// The OnePush mode bit.
        /// </summary>
        OnePush = 0x0008,
        /// <summary>
        /// The Off mode bit.
        /// </summary>
        Off = 0x0010,
        /// <summary>
        /// Marks a feature that supports the frame descriptor.
        /// </summary>
        DescriptorSupported = 0x0020,
        /// <summary>
        /// Marks a feature that cannot be written.
        /// </summary>
        ReadOnly = 0x0040,
        /// <summary>
        /// Marks a feature that can be changed while the camera is streaming.
        /// </summary>
        SettableWhileStreaming = 0x0080,
        /// <summary>
        /// Marks a feature whose setting can be persisted.
        /// </summary>
        Persistable = 0x0100,
        /// <summary>
        /// Marks an emulated feature.
        /// </summary>
        Emulated = 0x0200,
        /// <summary>
        /// Marks a volatile feature.
        /// </summary>
        Volatile = 0x0400,
        /// <summary>
        /// Marks a feature that lives on a controller.
        /// </summary>
        OnController = 0x0800,
        /// <summary>
        /// Marks a feature that asserts its lower limit.
        /// </summary>
        AssertLowerLimit = 0x1000,
        /// <summary>
        /// Marks a feature that asserts its upper limit.
        /// </summary>
        AssertUpperLimit = 0x2000,
        /// <summary>
        /// Marks a feature that uses the auto ROI.
        /// </summary>
        UsesAutoRoi =0x4000,
        /// <summary>
        /// 0x0002 | 0x0004 | 0x0008 | 0x0010 = 0x001E.
        /// </summary>
        ModeBits = Manual | Auto | OnePush | Off
    }
    /// <summary>
    /// Feature parameters indices.
	/// Feature values or vectors of values can be passed as parameter to functions such as PxLSetFeature,
	/// PxLGetFeature, PxLGetFeatureRange, etc. These indices indicate to the DLL which values those
	/// parameters are referring to.  For example, in the PxLGetFeature function a pointer to SHORT
	/// is used to pass a vector of values.
    /// </summary>
    public enum FeatureParameterIndex
    {
        /// <summary>
        /// Indices restart at 0 for each feature, so many names share a value; which feature is
        /// being addressed decides what the index means.
        /// </summary>
        Default = 0,
        //feature exposure
        ExposureValue = 0,
        /// <summary>
        /// These are positions within the exposure parameter vector.
        /// </summary>
        ExposureAutoMin = 1,
        /// <summary>
        /// The upper bound for automatic exposure, at position 2.
        /// </summary>
        ExposureAutoMax = 2,
        /// <summary>
        /// Positions 0 to 4 follow the trigger field order in FrameDescriptor: mode, type,
        /// polarity, delay, parameter.
        /// </summary>
        TriggerMode = 0,
        /// <summary>
        /// Position 1 of the trigger parameter vector.
        /// </summary>
        TriggerType = 1,
        /// <summary>
        /// Position 2 of the trigger parameter vector.
        /// </summary>
        TriggerPolarity = 2,
        /// <summary>
        /// Position 3 of the trigger parameter vector.
        /// </summary>
        TriggerDelay = 3,
        /// <summary>
        /// Position 4 of the trigger parameter vector.
        /// </summary>
        TriggerParameter = 4,
        /// <summary>
        /// Position 0 of a GPIO vector selects which GPIO; mode, polarity and the three parameters
        /// follow it at 1 to 5.
        /// </summary>
        GpioStrobeNumber = 0,
        /// <summary>
        /// This is the same position 0 as GpioStrobeNumber.
        /// </summary>
        GpioIndex = 0,
        /// <summary>
        /// Position 1 of the GPIO parameter vector.
        /// </summary>
        GpioMode = 1,
        /// <summary>
        /// Position 2 of the GPIO parameter vector.
        /// </summary>
        GpioPolarity = 2,
        /// <summary>
        /// Position 3 of the GPIO parameter vector.
        /// </summary>
        GpioParameter1 = 3,
        /// <summary>
        /// Position 4 of the GPIO parameter vector.
        /// </summary>
        GpioParameter2 = 4,
        /// <summary>
        /// Position 5 of the GPIO parameter vector.
        /// </summary>
        GpioParameter3 = 5,
        /// <summary>
        /// Position 0 holds the knee point count; knees 1 to 4 are at positions 1 to 4.
        /// </summary>
        ExtendedShutterNumberOfKneePoints = 0,
        /// <summary>
        /// Position 1 of the extended shutter vector.
        /// </summary>
        ExtendedShutterKnee1 = 1,
        /// <summary>
        /// Position 2 of the extended shutter vector.
        /// </summary>
        ExtendedShutterKnee2 = 2,
        /// <summary>
        /// Position 3 of the extended shutter vector.
        /// </summary>
        ExtendedShutterKnee3 = 3,
        /// <summary>
        /// Position 4 of the extended shutter vector.
        /// </summary>
        ExtendedShutterKnee4 = 4,
        /// <summary>
        /// The ROI vector order is left, top, width, height. The auto ROI and sharpness score ROI
        /// vectors use the same order.
        /// </summary>
        RoiLeft = 0,
        /// <summary>
        /// Position 1 of the ROI vector.
        /// </summary>
        RoiTop = 1,
        /// <summary>
        /// Position 2 of the ROI vector.
        /// </summary>
        RoiWidth = 2,
        /// <summary>
        /// Position 3 of the ROI vector.
        /// </summary>
        RoiHeight = 3,
        /// <summary>
        /// The auto ROI vector follows the same order as the ROI.
        /// </summary>
        AutoRoiLeft = 0,
        /// <summary>
        /// Position 1 of the auto ROI vector.
        /// </summary>
        AutoRoiTop = 1,
        /// <summary>
        /// Position 2 of the auto ROI vector.
        /// </summary>
        AutoRoiWidth = 2,
        /// <summary>
        /// Position 3 of the auto ROI vector.
        /// </summary>
        AutoRoiHeight = 3,
        /// <summary>
        /// The sharpness score ROI vector follows the same order as the ROI.
        /// </summary>
        SSRoiLeft=0,
        /// <summary>
        /// Position 1 of the sharpness score ROI vector.
        /// </summary>
        SSRoiTop=1,
        /// <summary>
        /// Position 2 of the sharpness score ROI vector.
        /// </summary>
        SSRoiWidth=2,
        /// <summary>
        /// Position 3 of the sharpness score ROI vector.
        /// </summary>
        SSRoiHeight=3,
        /// <summary>
        /// Position 0 is the horizontal flip and position 1 is the vertical flip.
        /// </summary>
        FlipHorizontal = 0,
        /// <summary>
        /// Position 1 of the flip vector.
        /// </summary>
        FlipVertical = 1,
        /// <summary>
        /// Position 0 is the addressing value and position 1 is the addressing mode.
        /// </summary>
        PixelAddressingValue = 0,
        /// <summary>
        /// Position 1 of the pixel addressing vector.
        /// </summary>
        PixelAddressingMode = 1,
        /// <summary>
        /// The channel order is red, green, blue.
        /// </summary>
        WhiteShadingRed = 0,
        /// <summary>
        /// Position 1 of the white shading vector.
        /// </summary>
        WhiteShadingGreen = 1,
        /// <summary>
        /// Position 2 of the white shading vector.
        /// </summary>
        WhiteShadingBlue = 2,
        /// <summary>
        /// The RGB gain vector uses the same red, green, blue order.
        /// </summary>
        RgbGainRed = 0,
        /// <summary>
        /// Position 1 of the RGB gain vector.
        /// </summary>
        RgbGainGreen = 1,
        /// <summary>
        /// Position 2 of the RGB gain vector.
        /// </summary>
        RgbGainBlue = 2,
        /// <summary>
        /// These HDR names are mode values, not vector positions.
        /// </summary>
        HDRModeNone = 0,
        /// <summary>
        /// The HDR mode value 1.
        /// </summary>
        HDRModeCamera = 1,
        /// <summary>
        /// The HDR mode value 2.
        /// </summary>
        HDRModeInterleaved = 2,
        /// <summary>
        /// Positions 0 to 3 hold the weights for 0, 45, 90 and 135 degrees.
        /// </summary>
        PolarWeighting0 = 0,
        /// <summary>
        /// Position 1 of the polar weighting vector.
        /// </summary>
        PolarWeighting45 = 1,
        /// <summary>
        /// Position 2 of the polar weighting vector.
        /// </summary>
        PolarWeighting90 = 2,
        /// <summary>
        /// Position 3 of the polar weighting vector.
        /// </summary>
        PolarWeighting135 = 3,
        /// <summary>
        /// These polar HSV names are interpretation values, not vector positions.
        /// </summary>
        PolarHSVInterpretationAsColor = 0,
        /// <summary>
        /// The polar HSV interpretation value 1.
        /// </summary>
        PolarHSVInterpretationAsAngle = 1,
        /// <summary>
        /// The polar HSV interpretation value 2.
        /// </summary>
        PolarHSVInterpretationAsDegree = 2,
        /// <summary>
        /// These are positions within the PTP parameter vector.
        /// </summary>
        PTPMode = 0,
        /// <summary>
        /// Position 1 of the PTP parameter vector.
        /// </summary>
        PTPStatus = 1,
        /// <summary>
        /// Position 2 of the PTP parameter vector.
        /// </summary>
        PTPAccuracy = 2,
        /// <summary>
        /// Position 3 of the PTP parameter vector.
        /// </summary>
        PTPOffsetFromMaster = 3
    }
    /// <summary>
    /// GPIO modes (can be camera-specific).
    /// </summary>
    /// <remarks>
    /// If Action modes are used, it is assumed that the camera is 
    /// appropriately equipped and wired to accept the GPIO commands.
    /// </remarks>
    public enum GpioMode
    {
        /// <summary>
        /// Deprecated. Same as Normal.
        /// </summary>
        Strobe = 0,
        /// <summary>
        /// GPIO is triggered when the camera's isochronous channel opens.
        /// </summary>
        Normal = 1,
        /// <summary>
        /// GPIO is triggered with a pulse width of configurable.
        /// </summary>
        Pulse = 2,
        /// <summary>
        /// Camera will signal Busy (ON) as long as it is not ready to receive
        /// communications.
        /// </summary>
        Busy = 3,
        /// <summary>
        /// Camera will keep the GPIO ON as long as it is exposing/integrating
        /// light. Also referred to as "Strobe Signal"
        /// </summary>
        Flash = 4,
        /// <summary>
        /// GPIO is an Input
        /// </summary>
        Input = 5,
        /// <summary>
        /// Camera will cause a GPIO strobe at the CurTick value provided.
        /// The CurTick value is the time at which the initial leading edge of the GPIO
        /// is to occur.
        /// </summary>
        ActionStrobe = 6,
        /// <summary>
        /// Camera will cause a GPIO edge (falling or rising depending on
        /// polarity) at the CurTick value provided.
        /// The CurTick value is the time at which the GPIO edge is to
        /// occur.
        /// </summary>
        ActionNormal = 7,
        /// <summary>
        /// Camera will cause a GPIO pulse of specific width to occur at the
        /// CurTick value. The first GPIO edge will be the specified edge
        /// depending on the polarity. The second GPIO edge will be the
        /// opposite direction of the first GPIO edge. After the GPIO Pulse is
        /// complete, it will revert to the default state of the specified
        /// polarity.
        /// </summary>
        ActionPulse = 8
    }
    /// <summary>
    /// IP Assignment Type
    /// </summary>
    public enum IPAssignmentType
    {
        /// <summary>
        /// A value of 0 stands for an unknown assignment type.
        /// </summary>
        Unknown = 0,
        /// <summary>
        /// Values 1 to 4 give the camera's IP assignment method.
        /// </summary>
        Dhcp = 1,
        /// <summary>
        /// The value for link-local addressing.
        /// </summary>
        LinkLocalAddressing = 2,
        /// <summary>
        /// The value for a static address that persists.
        /// </summary>
        StaticAndPersistent = 3,
        /// <summary>
        /// The value for a static address that does not persist.
        /// </summary>
        StaticAndVolatile = 4
    }

    /// <summary>
    /// Supported frame formats for image save.
    /// </summary>
    public enum ImageFormat
    {
        /// <summary>
        /// Values 0 to 4 are the encoded file formats.
        /// </summary>
        Bmp = 0,
        /// <summary>
        /// The value for TIFF.
        /// </summary>
        Tiff = 1,
        /// <summary>
        /// The value for PSD.
        /// </summary>
        Psd = 2,
        /// <summary>
        /// The value for JPEG.
        /// </summary>
        Jpeg = 3,
        /// <summary>
        /// The value for PNG.
        /// </summary>
        Png =4,
        /// <summary>
        /// The raw formats are 4096 plus the matching PixelFormat value: for example, 4096 + 5 for
        /// Rgb24 and 4096 + 34 for Bgr24NonDib.
        /// </summary>
        RawMono8 = 4096,
        /// <summary>
        /// 4096 + 5 pairs with PixelFormat.Rgb24.
        /// </summary>
        RawRgb24 = 4096 + 5,
        /// <summary>
        /// 4096 + 6 pairs with PixelFormat.Rgb48.
        /// </summary>
        RawRgb48 = 4096 + 6,
        /// <summary>
        /// 4096 + 18 pairs with PixelFormat.Rgb24NonDib.
        /// </summary>
        RawRgb24NonDib = 4096 + 18,
        /// <summary>
        /// 4096 + 34 pairs with PixelFormat.Bgr24NonDib.
        /// </summary>
        RawBgr24 = 4096+34
    }
    /// <summary>
    /// Used to specify behavior for cameras connected over GigE. Currently, the only available option is monitor access. When specified, the control host will be able to 'watch' the camera, changing camera settings only when those settings are done by the controlling process.
    /// </summary>
    [Flags]
    public enum Initialize2Properties
    {
        /// <summary>
        /// This has the same bit value as CameraProperties.MonitorAccessOnly.
        /// </summary>
        MonitorAccessOnly = 0x0001
    }
    /// <summary>
    /// Memory channel Id.
	/// Cameras contain multiple channels of memory for storing saved
	/// cameras settings. Memory channel zero (0) is read-only and
	/// contains the factory defaults.
    /// </summary>
    public enum MemoryChannel
    {
        /// <summary>
        /// Read Only. Contains the factory default settings, but cannot be modified.
        /// </summary>
        FactoryDefaults = 0,
        /// <summary>
        /// Read Write. User channel 1.
        /// </summary>
        UserChannel1 = 1
    }
    /// <summary>
    /// Flags to use in PxLSetPreviewCallback and PxLSetStreamCallback to cause
    /// the API SDK to call back into the application with each preview frame or each stream frame.
    /// </summary>
    [Flags]
    public enum Overlays
    {
        /// <summary>
        /// Overlay callback invoked when a preview frame is obtained for preview
        /// </summary>
        Preview = 0x00000001,
        /// <summary>
        /// Overlay callback invoked when a raw buffer has been filled
        /// </summary>
        FormatImage = 0x00000002,
        /// <summary>
        /// Overlay callback invoked when a raw frame has been formatted
        /// </summary>
        FormatClip = 0x00000004,
        /// <summary>
        /// Overlay callback invoked when a raw frame has been obtained
        /// </summary>
        Frame = 0x00000008
    }
    /// <summary>
    /// The PTP mode value, read at FeatureParameterIndex.PTPMode.
    /// </summary>
    public enum PTPMode
    {
        /// <summary>
        /// PTP not in use, time not synchronized
        /// </summary>
        Disabled = 0,
        /// <summary>
        /// PTP enabled, camera decides its role
        /// </summary>
        Automatic = 1,
        /// <summary>
        /// PTP enabled, camera is a slave
        /// </summary>
        SlaveOnly = 2
    }
    /// <summary>
    /// The PTP status value, read at FeatureParameterIndex.PTPStatus. Numbering starts at 1, so 0
    /// has no name.
    /// </summary>
    public enum PTPStatus
    {
        /// <summary>
        /// Sync device is initializing
        /// </summary>
        Initializing = 1,
        /// <summary>
        /// Sync device is in a faulty state
        /// </summary>
        Faulty = 2,
        /// <summary>
        /// Sync device is disabled
        /// </summary>
        Disabled = 3,
        /// <summary>
        /// Sync device is listening
        /// </summary>
        Listening = 4,
        /// <summary>
        /// Sync device is a pre-master
        /// </summary>
        PreMaster = 5,
        /// <summary>
        /// Sync device is master
        /// </summary>
        Master = 6,
        /// <summary>
        /// Sync device is passive
        /// </summary>
        Passive = 7,
        /// <summary>
        /// Sync device is uncalibrated
        /// </summary>
        Uncalibrated = 8,
        /// <summary>
        /// Sync device is slave
        /// </summary>
        Slave = 9
    }
 
    /// <summary>
    /// Camera Pixel Addressing
    /// </summary> 
	public enum PixelAddressingMode
	{
		/// <summary>
		/// The pixel addressing mode, read from FrameDescriptor as a float and cast to this enum.
		/// </summary>
		Decimate = 0,
        /// <summary>
        /// Mode 1 averages pixels.
        /// </summary>
        Average = 1,
		/// <summary>
		/// Mode 2 bins pixels.
		/// </summary>
		Bin = 2,
		/// <summary>
		/// Mode 3 resamples pixels.
		/// </summary>
		Resample = 3
	}
    /// <summary>
    /// Pixel formats.
	/// This list is subject to change as new pixel formats are defined. 
	/// Applications should gracefully handle unrecognized pixel formats.
	/// Special Interpretation for Mono16: For LanleVan cameras, Mono16 is interpreted as 12-bit
	/// data left-justified (shifted to the left by 4 bits).  The remaining 4 bits are always zero.
    /// </summary>
	public enum PixelFormat
	{
        /// <summary>
        /// 1, 8, 8 monochrome.
        /// </summary>
        Mono8 = 0,
        /// <summary>
        /// 1, 16, 16 monochrome.
        /// </summary>
        Mono16 = 1,
        /// <summary>
        /// 3, 16, 16 YUV422 encoding.
        /// </summary>
		Yuv422 = 2,
        /// <summary>
        /// 3, 8, 8 Bayer pattern with GRBG start.
        /// </summary>
        Bayer8GRBG = 3,
        /// <summary>
        /// 3, 16, 16 Bayer pattern with GRBG start.
        /// </summary>
        Bayer16GRBG = 4,
        /// <summary>
        /// 3, 24, 24 RGB.
        /// </summary>
        Rgb24 = 5,
        /// <summary>
        /// 3, 48, 48 RGB.
        /// </summary>
        Rgb48 = 6,
        /// <summary>
        /// 3, 8, 8 Bayer (RGGB).
        /// </summary>
        Bayer8RGGB = 7,
        /// <summary>
        /// 3, 8, 8 Bayer (GBRG).
        /// </summary>
        Bayer8GBRG = 8,
        /// <summary>
        /// 3, 8, 8 Bayer (BGGR).
        /// </summary>
        Bayer8BGGR = 9,
        /// <summary>
        /// 3, 16, 16 Bayer (RGGB).
        /// </summary>
        Bayer16RGGB = 10,
        /// <summary>
        /// 3, 16, 16 Bayer (GBRG).
        /// </summary>
        Bayer16GBRG = 11,
        /// <summary>
        /// 3, 16, 16 Bayer (BGGR).
        /// </summary>
        Bayer16BGGR = 12,
        /// <summary>
        /// 3, 8, 8 Bayer (GRBG).
        /// </summary>
        Bayer8 = Bayer8GRBG,
        /// <summary>
        /// 3, 16, 16 Bayer (GRBG).
        /// </summary>
        Bayer16 = Bayer16GRBG,
        /// <summary>
        /// 4, 12, 16 monochrome, LSBs first in memory (12 bits shifted left 4 bits). 
        /// </summary>
        /// <remarks>
        /// This is the natural way that LanleVan cameras exchange monochrome data 
        /// at high frame rates but this pixel format is interchangeable with Mono16,
        /// Mono8 and then applying Api.NormalizeImage16to12 on the Mono16 buffer.
        /// Note that the 4 most significant bits of each 16 bit word are always
        /// zero. When a function accepts multiple pixel formats and this pixel
        /// format would otherwise be accepted, it may be used. It will be silently
        /// internally converted to one of the other interchangeable pixel formats.
        /// </remarks>
        Mono12Packed = 13,
        /// <summary>
        /// 4, 12, 12 Bayer pattern with GRBG start, LSBs first in memory.
        /// </summary>
        Bayer12GRBGPacked = 14,
        /// <summary>
        /// 4, 12, 12 Bayer pattern with RGGB start, LSBs first in memory. 
        /// </summary>
        Bayer12RGGBPacked = 15,
        /// <summary>
        /// 4, 12, 12 Bayer pattern with GBRG start, LSBs first in memory.
        /// </summary>
        Bayer12GBRGPacked = 16,
        /// <summary>
        /// 4, 12, 12 Bayer pattern with BGGR start, LSBs first in memory. 
        /// </summary>
        Bayer12BGGRPacked = 17,
        /// <summary>
        /// 4, 12, 12 Bayer pattern with GRBG start, where each 16-bit word is the 12 bit pixel value, shifted right by 4 bits.
        /// </summary>
        Bayer12Packed = Bayer12GRBGPacked,
        /// <summary>
        /// 3, 24, 24 RGB legacy DIB format, byte order top to bottom (in conventional orientation), left to right, byte order Blue Green Red.
        /// </summary>
        /// <remarks>
        /// This always the interpretation of Rgb24 when passed in a LANLEVANCAPTURE struct.
        /// </remarks>
        Rgb24Dib = Rgb24,
        /// <summary>
        /// 3, 24, 24 RGB redundant format, byte order left to right, Blue Green Red.
        /// </summary>
        Rgb24NonDib = 18,
        /// <summary>
        /// 3, 48, 48 RGB redundant format, byte order left to right, Blue Green Red.
        /// </summary>
        Rgb48Dib = 19,
        /// <summary>
        /// 3, 48, 48 RGB rendundant format, byte order left to right, Blue Green Red.
        /// </summary>
        Rgb48NonDib = Rgb48,
        /// <summary>
        /// 4, 12, 16 monochrome, MSb first  (12 bits shifted left 4 bits).
        /// </summary>
        Mono12PackedMsfirst = 20,
        /// <summary>
        /// 4, 12, 12 Bayer pattern with GRBG start, MSb first in memory.
        /// </summary>
        Bayer12GRBGPackedMsfirst = 21,
        /// <summary>
        /// 4, 12, 12 Bayer pattern with RGGB start, MSb first in memory.
        /// </summary>
        Bayer12RGGBPackedMsfirst = 22,
        /// <summary>
        /// 4, 12, 12 Bayer pattern with GBRG start, MSb first in memory.
        /// </summary>
        Bayer12GBRGPackedMsfirst = 23,
        /// <summary>
        /// 4, 12, 12 Bayer pattern with BGGR start, MSb first in memory.
        /// </summary>
        Bayer12BGGRPackedMsfirst = 24,
        /// <summary>
        /// 4, 12, 12 Bayer pattern with GRBG start, MSb first in memory.
        /// </summary>
        Bayer12PackedMsfirst = Bayer12GRBGPackedMsfirst,
        /// <summary>
        /// 4, 10, 16 monochrome, MSb first  (10 bits shifted left 4 bits). 
        /// </summary>
        Mono10PackedMsfirst = 25,
        /// <summary>
        /// 4, 10, 10 Bayer pattern with GRBG start, MSb first in memory.
        /// </summary>
        Bayer10GRBGPackedMsfirst = 26,
        /// <summary>
        /// 4, 10, 10 Bayer pattern with RGGB start, MSb first in memory.
        /// </summary>
        Bayer10RGGBPackedMsfirst = 27,
        /// <summary>
        /// 4, 10, 10 Bayer pattern with GBRG start, MSb first in memory.
        /// </summary>
        Bayer10GBRGPackedMsfirst = 28,
        /// <summary>
        /// 4, 10, 10 Bayer pattern with BGGR start, MSb first in memory.
        /// </summary>
        Bayer10BGGRPackedMsfirst = 29,
        /// <summary>
        /// 4, 10, 10 Bayer pattern with GRBG start, MSb first in memory.
        /// </summary>
        Bayer10PackedMsfirst = Bayer10GRBGPackedMsfirst,
        /// <summary>
        /// 4, 12, 16 Mono12Packed format, with Stokes convention for polarization. TO BE DEPRECATED!
        /// </summary>
        Stokes412 = 30,
        /// <summary>
        /// 4, 12, 16 Mono12Packed format, with SAT+HUE convention for polarization dependent on setting of Feature.PolarHSVInterpretation. TO BE DEPRECATED!
        /// </summary>
        Polar412 = Stokes412 + 1,
        /// <summary>
        /// 4, 12, 16 Mono12Packed format, with Stokes convention on monochrome cameras and passed-through Bayer pixels on color cameras. TO BE DEPRECATED!
        /// </summary>
        PolarRaw412 = Stokes412 + 2,
        /// <summary>
        /// 3, 24, 24 formatted as HSV image suitable only for display, and not suitable for recovery of Stokes parameter. TO BE DEPRECATED!
        /// </summary>
        HSV412 = Stokes412 + 3,
        /// <summary>
        /// The raw image save value 4096 + 34 pairs with this value; Bgr24 is an alias for the same
        /// value.
        /// </summary>
        Bgr24NonDib = 34,
        /// <summary>
        /// This is an alias for the same value, 34.
        /// </summary>
        Bgr24 = Bgr24NonDib,
        /// <summary>
        /// 4, 32, 32 RGBA.
        /// </summary>
        Rgba = 35,
        /// <summary>
        /// 4, 32, 32 BGRA.
        /// </summary>
        Bgra = 36,
        /// <summary>
        /// 4, 32, 32 ARGB.
        /// </summary>
        Argb = 37,
        /// <summary>
        /// 4, 32, 32 ABGR.
        /// </summary>
        Abgr = 38
    }
    /// <summary>
    /// Polarity constants.
    /// </summary>
    public enum Polarity
    {
        /// <summary>
        /// Active low polarity.
        /// </summary>
        Negative = 0,
        /// <summary>
        /// Active high polarity.
        /// </summary>
        Positive = 1
    }

    /// <summary>
    /// PreviewState constants are used in the PxLPreview function's PreviewStateParam param.
    /// </summary>
    public enum PreviewState
    {
        /// <summary>
        /// The DLL starts preview. If the camera is not already streaming, it is started. If the preview window is hidden, it is shown.
        /// </summary>
        Start,
        /// <summary>
        /// The DLL pauses preview. If the preview window was not yet created, it is created but hidden.
        /// </summary>
        Pause,
        /// <summary>
        /// The DLL stops preview. After this call the preview window will no longer be visible.
        /// </summary>
        Stop
    }
    /// <summary>
    /// Preview window starting position.
    /// </summary>
    public enum PreviewWindowPosition
    {
        /// <summary>
        /// The value 0x80000000 is int.MinValue; unchecked lets the constant be stored in an int
        /// enum.
        /// </summary>
        UseDefault = unchecked((int)0x80000000)
    }
    /// <summary>
    /// Preview window styles.
    /// The constants used in the PreviewWindowStyle parameter  are modeled after the Windows Style constants of CreateWindowEx function.
    /// </summary>
    [Flags]
    public enum PreviewWindowStyles
    {
        /// <summary>
        /// These follow the Windows window style bits, so combining them with OR gives the same
        /// masks CreateWindowEx expects.
        /// </summary>
        Overlapped = 0x00000000,
        /// <summary>
        /// 0x80000000 needs unchecked because it exceeds int.MaxValue.
        /// </summary>
        Popup = unchecked((int)0x80000000),
        /// <summary>
        /// The Child style bit.
        /// </summary>
        Child = 0x40000000,
        /// <summary>
        /// The Minimize style bit.
        /// </summary>
        Minimize = 0x20000000,
        /// <summary>
        /// The Visible style bit.
        /// </summary>
        Visible = 0x10000000,
        /// <summary>
        /// The Disabled style bit.
        /// </summary>
        Disabled = 0x08000000,
        /// <summary>
        /// The ClipSiblings style bit.
        /// </summary>
        ClipSiblings = 0x04000000,
        /// <summary>
        /// The ClipChildren style bit.
        /// </summary>
        ClipChildren = 0x02000000,
        /// <summary>
        /// The Maximize style bit.
        /// </summary>
        Maximize = 0x01000000,
        /// <summary>
        /// The Border style bit.
        /// </summary>
        Border = 0x00800000,
        /// <summary>
        /// The DlgFrame style bit.
        /// </summary>
        DlgFrame = 0x00400000,
        /// <summary>
        /// The VScroll style bit.
        /// </summary>
        VScroll = 0x00200000,
        /// <summary>
        /// The HScroll style bit.
        /// </summary>
        HScroll = 0x00100000,
        /// <summary>
        /// 0x00800000 | 0x00400000 = 0x00C00000.
        /// </summary>
        Caption = Border | DlgFrame,
        /// <summary>
        /// The SysMenu style bit.
        /// </summary>
        SysMenu = 0x00080000,
        /// <summary>
        /// The ThickFrame style bit.
        /// </summary>
        ThickFrame = 0x00040000,
        /// <summary>
        /// Group and MinimizeBox share the bit 0x00020000, so a mask cannot tell them apart.
        /// </summary>
        Group = 0x00020000,
        /// <summary>
        /// TabStop and MaximizeBox share the bit 0x00010000.
        /// </summary>
        TabStop = 0x00010000,
        /// <summary>
        /// This is the same bit as Group.
        /// </summary>
        MinimizeBox = 0x00020000,
        /// <summary>
        /// This is the same bit as TabStop.
        /// </summary>
        MaximizeBox = 0x00010000,
        /// <summary>
        /// Tiled is the same as Overlapped, which is zero.
        /// </summary>
        Tiled = Overlapped,
        /// <summary>
        /// Iconic is the same as Minimize.
        /// </summary>
        Iconic = Minimize,
        /// <summary>
        /// SizeBox is the same as ThickFrame.
        /// </summary>
        SizeBox = ThickFrame,
        /// <summary>
        /// 0x00C00000 | 0x00080000 | 0x00040000 | 0x00020000 | 0x00010000 = 0x00CF0000.
        /// </summary>
        TiledWindow = Overlapped | Caption | SysMenu | ThickFrame | MinimizeBox | MaximizeBox,
        /// <summary>
        /// This has the same value as TiledWindow, 0x00CF0000.
        /// </summary>
        OverlappedWindow = Overlapped | Caption | SysMenu | ThickFrame | MinimizeBox | MaximizeBox,
        /// <summary>
        /// 0x80000000 | 0x00800000 | 0x00080000 = 0x80880000.
        /// </summary>
        PopupWindow = unchecked((int)0x80000000) | Border | SysMenu,
        /// <summary>
        /// ChildWindow is the same as Child.
        /// </summary>
        ChildWindow = Child
    }

    /// <summary>
    /// API Function return codes.
    /// Success and warning codes are zero or positive; error codes are negative.
    /// </summary>
    public enum ReturnCode
    {	
        // 
        // *************************************
        // Warning code list - non error status.
        // The function succeeded, but with caveats. Note that only specific functions return warning codes.
        Success = 0x00000000,
        /// <summary>
        /// All warning codes are positive, so callers treat any value of zero or more as success.
        /// </summary>
        SuccessParametersChanged = 0x00000001,
        /// <summary>
        /// A success result with the already-running caveat.
        /// </summary>
        SuccessAlreadyRunning = 0x00000002,
        /// <summary>
        /// A success result with the low-memory caveat.
        /// </summary>
        SuccessLowMemory = 0x00000003,
        /// <summary>
        /// A success result with a parameter warning.
        /// </summary>
        SuccessParameterWarning = 0x00000004,
        /// <summary>
        /// A success result with a reduced-speed warning.
        /// </summary>
        SuccessReducedSpeedWarning = 0x00000005,
        /// <summary>
        /// A success result after an exposure adjustment.
        /// </summary>
        SuccessExposureAdjustmentMade = 0x00000006,
        /// <summary>
        /// A success result with white balance too dark.
        /// </summary>
        SuccessWhiteBalanceTooDark = 0x00000007,
        /// <summary>
        /// A success result with white balance too bright.
        /// </summary>
        SuccessWhiteBalanceTooBright = 0x00000008,
        /// <summary>
        /// A success result with frame loss.
        /// </summary>
        SuccessWithFrameLoss = 0x00000009,
        /// <summary>
        /// A success result with a gain-ineffective warning.
        /// </summary>
        SuccessGainIneffectiveWarning = 0x0000000A,
        /// <summary>
        /// A success result with a suspected firewall block warning.
        /// </summary>
        SuccessSuspectedFirewallBlockWarning = 0x0000000B,
         // Generic error code. (client/server)
        UnknownError = unchecked((int)0x80000001),
        // The specified camera handle was not recognized. (client only)
        InvalidHandleError = unchecked((int)0x80000002),
        // Invalid parameter passed to function, eg. null pointer, or invalid
        // argument within structure. (client/server)
        InvalidParameterError = unchecked((int)0x80000003),
        // A buffer was too small to hold the needed data. (client/server)
        BufferTooSmall = unchecked((int)0x80000004),
        // Invalid combination of function calls, eg. trying to SetCameraConfig 
        // while streaming. (client)
        InvalidFunctionCallError = unchecked((int)0x80000005),
        // Used a feature or camera function that isn't supported by the camera 
        // (less severe than UnknownError). (client/server)
        NotSupportedError = unchecked((int)0x80000006),
        // The requested camera is already in use by another application (this
        // error is returned only when you open a camera in exclusive mode). (server only)
        CameraInUseError = unchecked((int)0x80000007),
        // There is no camera attached to the system, or attached camera are no longer available. (server only)
        NoCameraError = unchecked((int)0x80000008),
        // An unspecified hardware error has occurred. This may be a
        // communication error of some kind, or a more serious hardware failure. 
        // Normally caused by hardware issue such as camera being 
        // unplugged during operation or broken cable. (client/server)
        HardwareError = unchecked((int)0x80000009),
        // An unknown exception occurred in Camera.dll. 
        // This on should not happen in normal circumstances. (client/server)
        CameraUnknownError = unchecked((int)0x8000000A),
        // There was not enough bandwidth available to start streaming (server only)
        OutOfBandwidthError = unchecked((int)0x8000000B),
        // There was not enough memory available. (client/server)
        OutOfMemoryError = unchecked((int)0x8000000C),
        // The OS version is not supported. Upgrade the system software. (client/server)
        OSVersionError = unchecked((int)0x8000000D),
        // The camera does not have a readable serial number. This may indicate broken 
        // hardware. (client only)
        NoSerialNumberError = unchecked((int)0x8000000E),
        // The specified serial number was invalid. (client only)
        InvalidSerialNumberError = unchecked((int)0x8000000F),
        // The disk is full, no video clip can be created. (server only)
        DiskFullError = unchecked((int)0x80000010),
        // An error occurred in a video grabbing call. This normally indicates a
        // file issue.
        IOError = unchecked((int)0x80000011),
        // The source filter stream has been stopped (server only)
        StreamStopped = unchecked((int)0x80000012),
        // Passed a null pointer. (client/server)
        NullPointerError = unchecked((int)0x80000013),
        // The pPreviewWindow window canot be created. (server only)
        CreatePreviewWindowError = unchecked((int)0x80000014),
        // A feature or function parameter is out of range. (client/server)
        OutOfRangeError = unchecked((int)0x80000016),
        // Camera Available was called with None attached. (client/server)
        NoCameraAvailableError = unchecked((int)0x80000017),
        // the camera name is invalid. (client/server)
        InvalidCameraName = unchecked((int)0x80000018),
        // The GetNextFrame fucntion has returned because the timeout expired. 
        // This should not happen, but if it does, call GetNextFrame() again.
        GetNextFrameBusy = unchecked((int)0x80000019),    
        // The specified camera handle is already in use by the application.
        FrameInUseError = unchecked((int)0x8000001A),
        // 
        // ***************************************
        // Driver and camera error code list.
        StreamExistingError = unchecked((int)0x90000001),
        /// <summary>
        /// Every code from 0x90000000 up has the top bit set, so as an int it is negative and
        /// counts as an error.
        /// </summary>
        EnumDoneError = unchecked((int)0x90000002),
        /// <summary>
        /// An error code for not enough resources.
        /// </summary>
        NotEnoughResourcesError = unchecked((int)0x90000003),
        /// <summary>
        /// An error code for a bad frame size.
        /// </summary>
        BadFrameSizeError = unchecked((int)0x90000004),
        // No stream has been defined.
        NoStreamError = unchecked((int)0x90000005),
        /// <summary>
        /// An error code for a version mismatch.
        /// </summary>
        VersionError = unchecked((int)0x90000006),
        // There is no attached device of this type.
        NoDeviceError = unchecked((int)0x90000007),
        /// <summary>
        /// An error code for failure to map a frame.
        /// </summary>
        CannotMapFrameError = unchecked((int)0x90000008),
        /// <summary>
        /// An error code from the link driver.
        /// </summary>
        LinkDriverError = unchecked((int)0x90000009),
        /// <summary>
        /// An error code for an invalid ioctl parameter.
        /// </summary>
        InvalidIoctlParameter = unchecked((int)0x9000000A),
        /// <summary>
        /// An error code for an invalid OHCI driver.
        /// </summary>
        InvalidOhciDriverError = unchecked((int)0x9000000B),
        /// <summary>
        /// An error code for a camera timeout.
        /// </summary>
        CameraTimeoutError = unchecked((int)0x9000000C),
        /// <summary>
        /// An error code for an invalid frame received.
        /// </summary>
        InvalidFrameReceivedError = unchecked((int)0x9000000D),
        /// <summary>
        /// An error code from an OS service.
        /// </summary>
        OSServiceError = unchecked((int)0x9000000E),
        /// <summary>
        /// An error code for a timeout.
        /// </summary>
        TimeoutError = unchecked((int)0x9000000F),
        /// <summary>
        /// An error code meaning control access is required.
        /// </summary>
        RequiresControlAccess = unchecked((int)0x90000010),
        /// <summary>
        /// An error code for GigE Vision initialization failure.
        /// </summary>
        GevInitializationError = unchecked((int)0x90000011),
        /// <summary>
        /// An error code from IP services.
        /// </summary>
        IPServicesError = unchecked((int)0x90000012),
        /// <summary>
        /// An error code for IP addressing.
        /// </summary>
        IPAddressingError = unchecked((int)0x90000013),
        /// <summary>
        /// An error code for driver communication.
        /// </summary>
        DriverCommunicationError = unchecked((int)0x90000014),
        /// <summary>
        /// An error code for invalid XML.
        /// </summary>
        InvalidXmlError = unchecked((int)0x90000015),
        /// <summary>
        /// An error code for a value the camera rejected.
        /// </summary>
        CameraRejectedValueError = unchecked((int)0x90000016),
        /// <summary>
        /// An error code for a suspected firewall block.
        /// </summary>
        SuspectedFirewallBlockError = unchecked((int)0x90000017),
        /// <summary>
        /// An error code for an incorrect link speed.
        /// </summary>
        IncorrectLinkSpeedError = unchecked((int)0x90000018),
        /// <summary>
        /// An error code for a camera that is not ready.
        /// </summary>
        CameraNotReadyError = unchecked((int)0x90000019),
        /// <summary>
        /// An error code for an inconsistent configuration.
        /// </summary>
        InconsistentConfiguration = unchecked((int)0x9000001A),
        /// <summary>
        /// An error code for an action not permitted while streaming.
        /// </summary>
        NotPermittedWhileStreaming = unchecked((int)0x9000001B),
        /// <summary>
        /// An error code for OS access denied.
        /// </summary>
        OSAccessDeniedError = unchecked((int)0x9000001C),
        /// <summary>
        /// An error code for an invalid auto ROI.
        /// </summary>
        InvalidAutoRoiError = unchecked((int)0x9000001D),
        /// <summary>
        /// An error code for a GPI and hardware trigger conflict.
        /// </summary>
        GpiHardwareTriggerConflict = unchecked((int)0x9000001E),
        /// <summary>
        /// An error code for a GPIO configuration error.
        /// </summary>
        GpioConfigurationError = unchecked((int)0x9000001F),
        /// <summary>
        /// An error code for an unsupported pixel format.
        /// </summary>
        UnsupportedPixelFormatError = unchecked((int)0x90000020),
        /// <summary>
        /// An error code for an unsupported clip encoding.
        /// </summary>
        UnsupportedClipEncoding = unchecked((int)0x90000021),
        /// <summary>
        /// An error code for an H.264 encoding failure.
        /// </summary>
        H264EncodingError = unchecked((int)0x90000022),
        /// <summary>
        /// An error code for an H.264 frame that is too large.
        /// </summary>
        H264FrameTooLarge = unchecked((int)0x90000023),
        /// <summary>
        /// An error code for insufficient H.264 data.
        /// </summary>
        H264InsufficientDataError = unchecked((int)0x90000024),
        /// <summary>
        /// An error code for no controller.
        /// </summary>
        NoControllerError = unchecked((int)0x90000025),
        /// <summary>
        /// An error code for a controller already assigned.
        /// </summary>
        ControllerAlreadyAssignedError = unchecked((int)0x90000026),
        /// <summary>
        /// An error code for an inaccessible controller.
        /// </summary>
        ControllerInaccessibleError = unchecked((int)0x90000027),
        /// <summary>
        /// An error code for controller communication failure.
        /// </summary>
        ControllerCommunicationError = unchecked((int)0x90000028),
        /// <summary>
        /// An error code for a controller timeout.
        /// </summary>
        ControllerTimeoutError = unchecked((int)0x90000029),
        /// <summary>
        /// An error code for a buffer too small for interleaved data.
        /// </summary>
        BufferTooSmallForInterleavedError = unchecked((int)0x9000002A),
        /// <summary>
        /// An error code for an event that is not supported.
        /// </summary>
        ThisEventNotSupported = unchecked((int)0x9000002B),
        /// <summary>
        /// An error code for a feature conflict.
        /// </summary>
        FeatureConflictError = unchecked((int)0x9000002C),
        /// <summary>
        /// An error code for a GPI-only line.
        /// </summary>
        GpiOnlyError = unchecked((int)0x9000002D),
        /// <summary>
        /// An error code for a GPO-only line.
        /// </summary>
        GpoOnlyError = unchecked((int)0x9000002E),
        /// <summary>
        /// An error code for a call from the wrong thread.
        /// </summary>
        InvokedFromIncorrectThreadError = unchecked((int)0x9000002F)
    }
    /// <summary>
    /// The angle to rotate camera data
    /// </summary>
    public enum Rotation
    {
        /// <summary>
        /// The values are degrees, so the rotation field in FrameDescriptor casts straight to this
        /// enum.
        /// </summary>
        None = 0,
        /// <summary>
        /// A rotation of 90 degrees.
        /// </summary>
        Rotate90Degrees = 90,
        /// <summary>
        /// A rotation of 180 degrees.
        /// </summary>
        Rotate180Degrees = 180,
        /// <summary>
        /// A rotation of 270 degrees.
        /// </summary>
        Rotate270Degrees = 270
    }
    /// <summary>
    /// StreamState constants are used to start, pause or stop streaming.
    /// </summary>
    public enum StreamState
    {
        /// <summary>
        /// Members take implicit values 0, 1 and 2 in order, matching PreviewState.
        /// </summary>
        Start,
        /// <summary>
        /// Pause has the value 1.
        /// </summary>
        Pause,
        /// <summary>
        /// Stop has the value 2.
        /// </summary>
        Stop
    }
    /// <summary>
    /// The types of trigger are defined below.
    /// </summary>
    public enum TriggerType
    {
        /// <summary>
        /// Free running mode, no trigger.
        /// </summary>
        FreeRunning = 0,
        /// <summary>
        /// Software trigger.
        /// </summary>
        Software = 1,
        /// <summary>
        /// Hardware trigger.
        /// </summary>
        Hardware = 2,
        /// <summary>
        /// Action trigger.
        /// </summary>
        Action = 3
    }
    /// <summary>
    /// Video clip formats.
    /// </summary>
    public enum VideoFormat
    {
        /// <summary>
        /// AVI 2.0 formatted video.
        /// </summary>
        Avi,
        /// <summary>
        /// MP4 formatted video.
        /// </summary>
        Mp4
    }
}
