using System;
using System.Runtime.InteropServices;

#pragma warning disable 1591 //Disable warning about not exposing public XML comments

namespace LanleVan
{
    /// <summary>
    /// Frame descriptor. This object encapsulates an image metadata contained in a frame. 
    /// This object is populated and returned by Api.GetNextFrame and Api.FormatImage. 
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    [Serializable]
    public struct FrameDescriptor
    {
        // If you add fields to this structure, add to the end of the structure and make the
        // same change in Camera.h, FrameDescriptor structure.
        private int m_structSize; // size of structure.
        /// <summary>
        /// The time, in seconds relative to some undefined base that the frame was obtained.
        /// </summary>
        public float FrameTime;
        /// <summary>
        /// The up-counting frame number.
        /// </summary>
        public int FrameNumber;
        /// <summary>
        /// Brightness of frame. Valid only if GpioMode.ActionStrobe is in effect.
        /// </summary>
        public float Brightness;
        /// <summary>
        /// Automatic exposure value.
        /// </summary>
        public float AutoExposure;
        /// <summary>
        /// Sharpness feature value for this instance of frame.
        /// </summary>
        public float Sharpness;
        /// <summary>
        /// White Balance feature value for this instance of frame.
        /// </summary>
         public float WhiteBalance;
        /// <summary>
        /// Hue feature value for this instance of frame.
        /// </summary>
        public float Hue;
        /// <summary>
        /// Saturation feature value for this instance of frame.
        /// </summary>
        public float Saturation;
        /// <summary>
        /// Gamma feature value for this instance of frame.
        /// </summary>
        public float Gamma;
        /// <summary>
        /// Shutter value for this instance of frame.
        /// </summary>
        public float Shutter;
        /// <summary>
        /// Gain feature value for this instance of frame.
        /// </summary>
        public float Gain;
        /// <summary>
        /// Iris feature value for this instance of frame.
        /// </summary>
        public float Iris;
        /// <summary>
        /// Focus feature value for this instance of frame.
        /// </summary>
        public float Focus;
        /// <summary>
        /// Temperature feature value for this instance of frame.
        /// </summary>
        public float Temperature;
        /// <summary>
        /// Trigger mode value for this instance of frame.
        /// </summary>
        public float TriggerMode;
        /// <summary>
        /// Trigger type and polarity are stored as floats to match the native layout and are
        /// exposed only through the enum-typed TriggerType and TriggerPolarity properties below.
        /// </summary>
        private float m_triggerType;
        private float m_triggerPolarity;
        /// <summary>
        /// Trigger Delay feature value for this instance of frame.
        /// </summary>
        public float TriggerDelay;
        /// <summary>
        ///Trigger Parameter feature value for this instance of frame.
        /// </summary>
        public float TriggerParameter;
        /// <summary>
        /// Zoom feature value for this instance of frame.
        /// </summary>
        public float Zoom;
        /// <summary>
        /// Pan feature value for this instance of frame.
        /// </summary>
        public float Pan;
        /// <summary>
        /// Tilt feature value for this instance of frame.
        /// </summary>
        public float Tilt;
        /// <summary>
        /// Optical filter feature value for this instance of frame.
        /// </summary>
        public float OpticalFilter;
        /// <summary>
        /// GPIO mode for this instance of frame.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public float[] GpioMode;
        /// <summary>
        /// GPIO polarity for this instance of frame.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public float[] GpioPolarity;
        /// <summary>
        /// GPIO Parameter 1 feature value for this instance of frame.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public float[] GpioParameter1;
        /// <summary>
        /// GPIO Parameter 2 feature value for this instance of frame.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public float[] GpioParameter2;
        /// <summary>
        /// GPIO Parameter 3 feature value for this instance of frame.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public float[] GpioParameter3;
        /// <summary>
        /// Frame Rate feature value for this instance of frame.
        /// </summary>
        public float FrameRate;
        /// <summary>
        /// ROI, flip, pixel addressing and pixel format are kept as private floats so the
        /// sequential layout matches the native structure; the public properties below cast them to
        /// int, bool or an enum.
        /// </summary>
        private float m_roiLeft;
        private float m_roiTop;
        private float m_roiWidth;
        private float m_roiHeight;
        private float m_flipHorizontal;
        private float m_flipVertical;
        private float m_pixelAddressingValue;
        private float m_pixelFormat;
        /// <summary>
        /// Extended Shutter 
        /// </summary>
       [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public float[] ExtendedShutter;
        /// <summary>
        /// The auto ROI values sit after ExtendedShutter in the native order, so they cannot be
        /// grouped with the ROI fields above without breaking the layout.
        /// </summary>
        private float m_autoRoiLeft;
        private float m_autoRoiTop;
        private float m_autoRoiWidth;
        private float m_autoRoiHeight;
        private float m_pixelAddressingMode;
        /// <summary>
        /// White shading gain for red channel.
        /// </summary>
        public float WhiteShadingRedGain;
        /// <summary>
        /// White shading gain for green channel.
        /// </summary>
        public float WhiteShadingGreenGain;
        /// <summary>
        /// White shading gain for blue channel.
        /// </summary>
        public float WhiteShadingBlueGain;
        /// <summary>
        /// Every private field here is read through a property that casts it; a fractional float is
        /// truncated toward zero by those casts, so 2.9 reads as 2.
        /// </summary>
        private float m_rotation;
        private float m_imagerClockDivisor;
        private float m_triggerWithControlledLight;
        private float m_maxPixelSize;
        private float m_triggerNumber;
        /// <summary>
        /// This one is an int, not a float, so its bits can be tested directly as flags without any
        /// conversion.
        /// </summary>
        private int m_imageProcessing;     // Bit flags indicating which types of image processing have been done to frame (see Api.ImageProcessing)
        private float m_pixelAddressingValueHorizontal; //Horizontal pixel addressing value
        private float m_pixelAddressingValueVertical;   //Vertical pixel addressing value
        /// <summary>
        /// The time, in seconds relative to the Unix epoch (January 1, 1970 UTC) the frame was obtained.
        /// </summary>
        public double dFrameTime;
        /// <summary>
        /// The up-counting 64-bit frame number incremented for every successful frame received by the source filter.
        /// </summary>
        public long u64FrameNumber;
        /// <summary>
        /// Bandwidth Limit feature value for this instance of the frame.
        /// </summary>
        public float BandwidthLimit;
        /// <summary>
        /// Actual frame rate feature value for this instance of the frame.
        /// </summary>
        public float ActualFrameRate;
        /// <summary>
        /// Sharpness Score ROI left value for this instance of the frame (read-only)
        /// </summary>
        public float m_SSroiLeft; 
         /// <summary>
        /// Sharpness Score ROI top value for this instance of the frame (read-only)
        /// </summary>
        public float m_SSroiTop;
         /// <summary>
        /// Sharpness Score ROI width value for this instance of the frame (read-only)
        /// </summary>
        public float m_SSroiWidth;
         /// <summary>
        /// Sharpness Score ROI height value for this instance of the frame (read-only)
        /// </summary>
        public float m_SSroiHeight;
         /// <summary>
        /// Sharpness Score max value for this instance of the frame (read-only)
        /// </summary>
        public float m_SSMaxValue; 
        /// <summary>
        /// Sharpness Score display score for this instance of the frame(read-only)
        /// </summary>
        public float SharpnessScore;

        /// <summary>
        ///HDR mode feature value for this instance of the frame (raed-only)
        /// </summary>
        public int HDRMode;

        /// <summary>
        /// HDR dark gain feature value for this instance of the frame (raed-only)
        /// </summary>
        public float HDRDarkGain;

        /// <summary>
        /// HDR bright gain feature value for this instance of the frame (raed-only)
        /// </summary>
        public float HDRBrightGain;

        /// <summary>
        /// Polar color filter array value for this instance of the frame (read-only)
        /// </summary>
        public int PolarCFA;

        /// <summary>
        /// Polar 0 degree weighting for this instance of the frame (read-only)
        /// </summary>
        public float Polar0Weight;

        /// <summary>
        /// Polar 45 degree weighting for this instance of the frame (read-only)
        /// </summary>
        public float Polar45Weight;

        /// <summary>
        /// Polar 90 degree weighting for this instance of the frame (read-only)
        /// </summary>
        public float Polar90Weight;

        /// <summary>
        /// Polar 135 degree weighting for this instance of the frame (read-only)
        /// </summary>
        public float Polar135Weight;

        /// <summary>
        /// Polar HSV interpretation for this instance of the frame (read-only)
        /// </summary>
        public int PolarHSVInterpretation;
       
        /// <summary>
        /// Returns the Structure size in bytes.
        /// </summary>
        public int StructSize
        {
            // Callers are expected to set this to the managed marshalled size before the native
            // call, so that the library can tell how many trailing fields it may fill.
            get { return m_structSize; }
            set { m_structSize = value; }
        }
        /// <summary>
        /// Returns the trigger type.
        /// </summary>
        public TriggerType TriggerType
        {
            // The float is cast straight to the enum, so a value with no matching TriggerType
            // member comes back as an unnamed enum value and no exception is thrown.
            get { return (TriggerType)m_triggerType; }
        }
        /// <summary>
        /// Returns the trigger polarity.
        /// </summary>
        public Polarity TriggerPolarity
        {
            get { return (Polarity)m_triggerPolarity; }
        }
        /// <summary>
        /// Returns the GPIO mode. This is a convenience function to cast the GpioMode[index] to
        /// the appropriate enum.
        /// </summary>
        /// <param name="index">The index ordinal of the GPIO mode.</param>
        /// <returns>The GpioMode of the specified index.</returns>
        public GpioMode GetGpioMode(int index)
        {
            // The index is not checked. The array holds 16 elements when it is filled by
            // marshalling, so 0 through 15 is valid; any other index throws, and so does a
            // default-constructed struct whose array is still null.
            return (GpioMode)GpioMode[index];
        }
        /// <summary>
        /// Returns the GPIO polarity. This is a convenience function to cast the GpioPolarity[index] to
        /// the appropriate enum.
        /// </summary>
        /// <param name="index">The index ordinal of the GPIO polarity.</param>
        /// <returns>The GpioPolarity of the specified index.</returns>
        public Polarity GetGpioPolarity(int index)
        {
            // The same index rule and null-array case apply as for GetGpioMode.
            return (Polarity)GpioPolarity[index];
        }
        /// <summary>
        /// Returns the Roi's left boundary in pixels. This is a convenience function to cast the m_roiLeft to
        /// the appropriate value.
        /// </summary>
        public int RoiLeft
        {
            get { return (int)m_roiLeft; }
        }
        /// <summary>
        /// Returns the Roi's top boundary in pixels. This is a convenience function to cast the m_roi_top to
        /// the appropriate value.
        /// </summary>

        public int RoiTop
        {
            get { return (int)m_roiTop; }
        }
        /// <summary>
        /// Returns the Roi's width in pixels. This is a convenience function to cast the m_roi_width to
        /// the appropriate value.
        /// </summary>
        public int RoiWidth
        {
            get { return (int)m_roiWidth; }
        }
        /// <summary>
        /// Returns the Roi's height in pixels. This is a convenience function to cast the m_roi_height to
        /// the appropriate value.
        /// </summary>
        public int RoiHeight
        {
            get { return (int)m_roiHeight; }
        }
        /// <summary>
        /// Returns the horizontally flipped state. This is a convenience function to cast the m_flipHorizontal to
        /// the appropriate boolean value.
        /// </summary>
        public bool FlipHorizontal
        {
            // Any nonzero float counts as flipped, including negative values and NaN, because NaN
            // == 0 is false.
            get { return (m_flipHorizontal == 0 ? false : true); }
        }
        /// <summary>
        /// Returns the vertically flipped state. This is a convenience function to cast the m_flipVertical to
        /// the appropriate boolean value.
        /// </summary>
        public bool FlipVertical
        {
            get { return (m_flipVertical == 0 ? false : true); }
        }
        /// <summary>
        /// Returns the Pixel Addressing. 
        /// </summary>
        public int PixelAddressingValue
        {
            get { return (int)m_pixelAddressingValue; }
        }
        /// <summary>
        /// Returns the Pixel format. 
        /// </summary>
        public PixelFormat PixelFormat
        {
            get { return (PixelFormat)m_pixelFormat; }
        }
        /// <summary>
        /// Returns the Auto Roi's left boundary in pixels. This is a convenience function to cast the m_autoRoiLeft to
        /// the appropriate value.
        /// </summary>
        public int AutoRoiLeft
        {
            get { return (int)m_autoRoiLeft; }
        }
        /// <summary>
        /// Returns the Auto Roi's top boundary in pixels. This is a convenience function to cast the m_autoRoiTop to
        /// the appropriate value.
        /// </summary>

        public int AutoRoiTop
        {
            get { return (int)m_autoRoiTop; }
        }
        /// <summary>
        /// Returns the Auto Roi's width in pixels. This is a convenience function to cast the m_autoRoiWidth to
        /// the appropriate value.
        /// </summary>
        public int AutoRoiWidth
        {
            get { return (int)m_autoRoiWidth; }
        }
        /// <summary>
        /// Returns the Auto Roi's height in pixels. This is a convenience function to cast the m_autoRoiHeight to
        /// the appropriate value.
        /// </summary>
        public int AutoRoiHeight
        {
            get { return (int)m_autoRoiHeight; }
        }
        /// <summary>
        /// Returns the Pixel Addressing. 
        /// </summary>
        public PixelAddressingMode PixelAddressingMode
        {
            get { return (PixelAddressingMode)m_pixelAddressingMode; }
        }
        /// <summary>
        /// Returns the Rotation. 
        /// </summary>
        public Rotation Rotation
        {
            get { return (Rotation)m_rotation; }
        }
        /// <summary>
        /// Returns the Imager Clock Divisor. 
        /// </summary>
        public float ImagerClockDivisor
        {
            // The value is truncated to int and then widened back to float, so the property only
            // ever returns whole numbers; for example, 2.5 reads as 2.0.
            get { return (int)m_imagerClockDivisor; }
        }
        /// <summary>
        /// Returns Trigger With Controlled Light
        /// </summary>
        public float TriggerWithControlledLight
        {
            // This has the same int round trip as ImagerClockDivisor, so any fraction stored in
            // the field is dropped.
            get { return (int)m_triggerWithControlledLight; }
        }
        /// <summary>
        /// Returns Max Pixel size.
        /// </summary>
        public int MaximumPixelSize
        {
            get { return (int)m_maxPixelSize; }
        }
        /// <summary>
        /// Returns Trigger number since streaming started
        /// </summary>
        public int TriggerNumber
        {
            get { return (int)m_triggerNumber; }
        }
        /// <summary>
        /// Returns image processing value indicating what type of image processing has been done to the image.
        /// </summary>
        public int ImageProcessing
        {
            get { return m_imageProcessing; }
        }
        /// <summary>
        /// Returns the horizontal pixel addressing in pixels.
        /// </summary>
        public int PixelAddressingValueHorizontal
        {
            get { return (int)m_pixelAddressingValueHorizontal; }
        }
        /// <summary>
        /// Returns the vertical pixel addressing in pixels.
        /// </summary>
        public int PixelAddressingValueVertical
        {
            get { return (int)m_pixelAddressingValueVertical; }
        }

        /// <summary>
        /// Sharpness Score Roi left.
        /// </summary>
        public int SSRoiLeft
        {
            // These sharpness score ROI fields are public, unlike the other ROI fields, so they
            // can be read directly as raw floats or through these truncating int properties.
            get { return (int)m_SSroiLeft; }
        }
        /// <summary>
        /// Sharpness Score Roi top.
        /// </summary>
        public int SSRoiTop
        {
            get { return (int)m_SSroiTop; }
        }
        /// <summary>
        /// Sharpness Score Roi width.
        /// </summary>
        public int SSRoiWidth
        {
            get { return (int)m_SSroiWidth; }
        }
        /// <summary>
        /// Sharpness Score Roi height.
        /// </summary>
        public int SSRoiHeight
        {
            get { return (int)m_SSroiHeight; }
        }

        /// <summary>
        /// Returns framesize in bytes.
        /// </summary>
        /// <returns>The framesize in bytes.</returns>
        public int FrameSize()
        {
            // The pixel count is multiplied by the per-format byte count and the result is
            // truncated to int. For example, 1000 pixels at 1.5 bytes per pixel gives 1500 bytes.
            return (int)(NumberOfPixels() * Api.BytesPerPixel(PixelFormat));
        }

        /// <summary>
        /// /// Returns the number of pixels in the frame.
        /// </summary>
        /// <returns>The number of pixels in the frame.</returns>
        public int NumberOfPixels()
        {
            // Pixel addressing reduces both axes, so the pixel count is divided by the square of
            // the value. For example, 640x480 with a value of 2 gives 307200 / 4 = 76800 pixels. A
            // value of 0 throws DivideByZeroException.
            int addr = PixelAddressingValue;
            // Integer division truncates: a 5x5 region with a value of 2 gives 25 / 4 = 6.
            return ((RoiWidth * RoiHeight) / (addr * addr));
        }
    }

    /// <summary>
    /// This object returns the MAC address of a camera. The MAC address is a unique equipment-specific identifier
    /// assigned by the manufacturer of the camera.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    [Serializable]
    public struct MacAddress
    {
        /// <summary>
        /// The native layout holds exactly 6 bytes inline. A default-constructed struct has a null
        /// array, so the indexer throws until the array has been filled by marshalling.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
        private byte[] m_addressBytes;
        /// <summary>
        /// Individual MAC address of camera. Each element contains 2 hex digits of the 
        /// address. For example, if the MAC address was 10-0F-CA-10-00-02 then the individual
        /// elements would contain: MacAddress[0] = 0x10, MacAddress[1] = 0x0F, MacAddress[2] = 0xCA, 
        /// MacAddress[3] = 0x10, MacAddress[4] = 0x00, MacAddress[5] = 0x02
        /// </summary>
        /// <value>The byte value at the index.</value>
        public byte this[int index]
        {
            get { return m_addressBytes[index]; }
            set { m_addressBytes[index] = value; }
        }
        /// <summary>
        ///	Returns	MacAddress as a	printable string.
        /// </summary>
        /// <returns>MacAddress as a printable string</returns>
        public override string ToString()
        {
            // A default or unmarshalled instance has no array, so it prints as an empty string
            // rather than throwing.
            if (m_addressBytes == null) {
                return "";
            }
            else {
                // An array shorter than 6 elements throws IndexOutOfRangeException here; only a
                // null array is handled above.
                return string.Format(
                        "{0:X2}-{1:X2}-{2:X2}-{3:X2}-{4:X2}-{5:X2}",
                        m_addressBytes[0], m_addressBytes[1],
                        m_addressBytes[2], m_addressBytes[3],
                        m_addressBytes[4], m_addressBytes[5]);
            }
        }
        /// <summary>
        /// A printable string representing this instance.
        /// </summary>
        /// <value>This instance formatted as a printable string.</value>
        public string String
        {
            get { return ToString(); }
        }
    }

    /// <summary>
    /// Access to the IP address of a camera.  This object contains 4 bytes, 
    /// each byte corresponds to 1 quad of an IP address (xxx.xxx.xxx.xxx).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    [Serializable]
    public struct IPAddress
    {
        /// <summary>
        /// The native layout holds exactly 4 bytes inline. Only the constructor below and
        /// marshalling allocate the array, so a default(IPAddress) has a null array.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        private byte[] m_addressBytes;

        /// <summary>
        /// Individual IP address. For example, if the IP address is 203.0.113.30, then
        /// the individual elements would contain: IPAddress[0] = 203, IPAddress[1] = 0,
        /// IPAddress[2] = 113, IPAddress[3] = 30
        /// </summary>
        /// <value>The byte value at the index.</value>
        public byte this[int index]
        {
            get { return m_addressBytes[index]; }
            set { m_addressBytes[index] = value; }
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="LanleVan.IPAddress"/> object with the specified IP address.
        /// </summary>
        /// <param name="a">The a octet.</param>
        /// <param name="b">The b octet.</param>
        /// <param name="c">The c octet.</param>
        /// <param name="d">The d octet.</param>
        public IPAddress(byte a, byte b, byte c, byte d)
        {
            // A new 4-byte array is allocated for each instance, so this constructor is the only
            // managed way to get a usable indexer without marshalling.
            m_addressBytes = new byte[4];
            m_addressBytes[0] = a;
            m_addressBytes[1] = b;
            m_addressBytes[2] = c;
            m_addressBytes[3] = d;
        }
        /// <summary>
        /// Returns	IPAddress as a printable	string.
        /// </summary>
        /// <returns>IPAddress as a printable string</returns>
        public override string ToString()
        {
            // A null array prints as an empty string, which is how a default-constructed or
            // never-marshalled address appears.
            if (m_addressBytes == null) {
                return "";
            }
            else {
                return Convert.ToString(m_addressBytes[0]) + "." +
                        Convert.ToString(m_addressBytes[1]) + "." +
                        Convert.ToString(m_addressBytes[2]) + "." +
                        Convert.ToString(m_addressBytes[3]);
            }
        }
        /// <summary>
        /// A printable string representing this instance.
        /// </summary>
        /// <value>This instance formatted as a printable string.</value>
        public string String
        {
            get { return ToString(); }
        }
    }

    /// <summary>
    /// This structure, must be populated after calling GetCameraIdInfo. Note 
    /// that some information is available only when runnung on a Win2k system
    /// or a WinXP system with Service Pack 2 installed. GetCameraIdInfo will
    /// load the the information available with the call to Api.GetCameraList.
    /// This function indicates whether it is a network (ip) camera.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    [Serializable]
    public struct CameraIdInformation
    {
        // If you add fields to this structure, add to the end of the structure and 
        // make the same change in Camera.h, CameraIdInformation structure.
        private int m_structSize;
        /// <summary>
        /// Fields stay in native declaration order; reordering, inserting or removing any of them
        /// shifts every later offset and misreads the native data.
        /// </summary>
        private int m_cameraSerialNumber; // serial number of camera.
        /// <summary>
        /// The MAC address is embedded inline as a 6-byte value, not as a reference.
        /// </summary>
        private MacAddress m_cameraMacAddress; // MAC address of camera.
        /// <summary>
        /// These two bytes round the 6-byte MAC up to 8, so the IP addresses that follow start at a
        /// 4-byte boundary that matches the native layout.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        private byte[] padding1;
        /// <summary>
        /// Each IPAddress is embedded inline as 4 bytes, so the five addresses here take 20
        /// consecutive bytes.
        /// </summary>
        private IPAddress m_cameraIPAddress; // BOOTP-assigned network address of camera.
        private IPAddress m_cameraIPMask; // BOOTP-assigned subnet mask of camera.
        private IPAddress m_cameraIPGateway; // BOOTP-assigned network gateway address of camera.
        private IPAddress m_nicIPAddress; // BOOTP-assigned network address of NIC which camera is linked to.
        private IPAddress m_nicIPMask; // BOOTP-assigned subnet mask of NIC which camera is linked to.
        /// <summary>
        /// This int comes after five 4-byte addresses, so it stays aligned without any padding.
        /// </summary>
        private int m_nicAccessMode;
        /// <summary>
        /// These eight single bytes together fill exactly 8 bytes, which keeps the next IPAddress
        /// aligned to 4.
        /// </summary>
        private byte m_cameraIpAssignmentType;
        private byte m_gigeVisionXmlVersionMajor;
        private byte m_gigeVisionXmlVersionMinor;
        private byte m_gigeVisionXmlVersionSubminor;
        private byte m_ipEngineLoadVersionMajor;
        private byte m_ipEngineLoadVersionMinor;
        private byte m_ipEngineLoadVersionSubminor;
        private byte m_cameraProperties;
        /// <summary>
        /// The controlling host address follows the eight bytes above with no padding between them.
        /// </summary>
        private IPAddress m_controllingIPAddress;
        /// <summary>
        /// This is the last native field; any new field has to be added after it, both here and in
        /// the native header.
        /// </summary>
        private int m_cameraLinkspeed;

        /// <summary>
        /// Returns the Structure size in bytes.
        /// </summary>
        public int StructSize
        {
            // Callers are expected to set this before the native call fills the structure, so that
            // the library knows the size of the buffer it has been given.
            get { return m_structSize; }
            set { m_structSize = value; }
        }
        /// <summary>
        ///	Indicates whether camera is connected via Ethernet driver.
        /// </summary>
        /// <returns><c>true</c>, if camera is connected via Ethernet driver, <c>false</c> otherwise.</returns>
        public bool IsIPCamera()
        {
            // The six bytes are summed as an int, so the total cannot overflow; at most it is 6 *
            // 255 = 1530.
            int macAddressByteSum = 0;

            // All bytes are unsigned, so the sum is zero only when every byte is zero. An all-zero
            // MAC is therefore the only case treated as not networked.
            for (int n = 0; n < 6; n++)
                macAddressByteSum += m_cameraMacAddress[n];
         
            return macAddressByteSum != 0;
        }

        /// <summary>
        /// Returns MAC address of camera.
        /// </summary>
        /// <value>The MAC address of the camera.</value>
        public MacAddress MacAddress
        {
            get { return m_cameraMacAddress; }
        }
        /// <summary>
        /// Returns	serial number of camera.
        /// </summary>
        public int SerialNumber
        {
            get { return m_cameraSerialNumber; }
        }
        /// <summary>
        /// Returns network	address of camera as	assigned by	BOOTP.
        /// </summary>
        /// <returns>The network address of the camera when assigned by BOOTP.</returns>
        public IPAddress IPAddress
        {
            get { return m_cameraIPAddress; }
        }
        /// <summary>
        /// Returns	subnet mask of camera as assigned by BOOTP.
        /// </summary>
        /// <returns>The subnet mask of the camera when assigned by BOOTP.</returns>
        public IPAddress IPMask
        {
            get { return m_cameraIPMask; }
        }
        /// <summary>
        /// Returns	network gateway	address of camera as assigned by BOOTP.
        /// </summary>
        /// <returns>The network gateway	address of the camera when assigned by BOOTP.</returns>
        public IPAddress IPGateway
        {
            get	 { return m_cameraIPGateway; }
        }
        /// <summary>
        /// Returns network address of the camera's NIC role driver adapter as 
        /// assigned by BOOTP. If the IP address is all 0x00 the camera is connected
        /// to a ethernet driver that does not yet support this field.
        /// </summary>
        public IPAddress NicIPAddress
        {
            get { return m_nicIPAddress; }
        }
        /// <summary>
        /// Returns subnet mask of the camera's NIC role driver adapter as assigned
        ///  by BOOTP. If the IP address is all 0x00 the camera is connected to a
        /// ethernet driver that does not yet support this field.
        /// </summary>
        public IPAddress NicIPMask
        {
            get { return m_nicIPMask; }
        }
        /// <summary>
        /// Returns NIC access mode. Applicable to camera using the Ethernet driver.
        /// </summary>
        public int NicAccessMode
        {
            get { return m_nicAccessMode; }
        }
        /// <summary>
        /// Returns camera's current IP assignment mode
        /// </summary>
        public IPAssignmentType CameraIPAssignmentType
        {
            get { return (IPAssignmentType)m_cameraIpAssignmentType; }
        }
        /// <summary>
        /// Returns major.minor.subminor version number value of the camera's GigE Vision XML file.
        /// </summary>
        public string GigEVisionXmlVersion
        {
            // The three bytes are joined in decimal; for example, bytes 1, 0 and 3 give "1.0.3".
            get { return string.Format("{0}.{1}.{2}", m_gigeVisionXmlVersionMajor, m_gigeVisionXmlVersionMinor, m_gigeVisionXmlVersionSubminor); }
        }
        /// <summary>
        /// Returns the major version number value of the camera's GigE Vision XML file
        /// </summary>
        public int GigEVisionXmlVersionMajor
        {
            get { return m_gigeVisionXmlVersionMajor; }
        }
        /// <summary>
        /// Returns the minor version number value of the camera's GigE Vision XML file
        /// </summary>
        public int GigEVisionXmlVersionMinor
        {
            get { return m_gigeVisionXmlVersionMinor; }
        }
        /// <summary>
        /// Returns the subminor version number value of the camera's GigE Vision XML file
        /// </summary>
        public int GigEVisionXmlVersionSubminor
        {
            get { return m_gigeVisionXmlVersionSubminor; }
        }
        /// <summary>
        /// Returns major.minor.subminor version number value of the camera's PEgLoad (the true camera's GigE Vision XML
        /// file is embedded into PEgLoad). In the case of an emulated camera, this value
        /// is zero. For a normal camera this value applies only to a firmware image which
        /// supports this feature; otherwise the value returned will be zero.
        /// </summary>
        public string IPEngineLoadVersion
        {
            // The three bytes are joined in the same decimal form as the XML version; an all-zero
            // version reads "0.0.0".
            get { return string.Format("{0}.{1}.{2}", m_ipEngineLoadVersionMajor, m_ipEngineLoadVersionMinor, m_ipEngineLoadVersionSubminor); }
        }
        /// <summary>
        /// Returns the major version number value of the camera's PEgLoad
        /// </summary>
        public int IPEngineLoadVersionMajor
        {
            get { return m_ipEngineLoadVersionMajor; }
        }
        /// <summary>
        /// Returns the minor version number value of the camera's PEgLoad
        /// </summary>
        public int IPEngineLoadVersionMinor
        {
            get { return m_ipEngineLoadVersionMinor; }
        }
        /// <summary>
        /// Returns the subminor version number value of the camera's PEgLoad
        /// </summary>
        public int IPEngineLoadVersionSubminor
        {
            get { return m_ipEngineLoadVersionSubminor; }
        }
        /// <summary>
        /// Gets a bit-field of camera properties that describe how a camera can be accessed.
        /// </summary>
        public CameraProperties CameraProperties
        {
            // The byte is cast straight to the flags enum, so any bits set outside the named flags
            // are kept in the result.
            get { return (CameraProperties)m_cameraProperties; }
        }
        /// <summary>
        /// Gets the IP address of the host that holds control access (if controlling
        /// host is empty, control access is assumed to be available to the caller).
        /// </summary>
        public IPAddress IPAddressOfControllingHost
        {
            get { return m_controllingIPAddress; }
        }
    }
    /// <summary>
    /// This is a sequential layout passed to the native library. The enum field is marshalled as a
    /// 4-byte int, so the structure is four 4-byte fields totalling 16 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    [Serializable]
    public struct ClipEncodingInfo
    {
        /// <summary>
        /// ClipEncoding has no explicit values, so Pds is 0 and H264 is 1. Reordering its members
        /// would change what is sent to the native side.
        /// </summary>
        private ClipEncoding m_streamEncoding;
        private int m_decimationFactor;
        private float m_playbackFrameRate;
        /// <summary>
        /// Per the property summary, the bit rate is used for H.264 encoding.
        /// </summary>
        private int m_playbackBitRate;
        /// <summary>
        /// Get or set the StreamEncoding.
        /// </summary>
        public ClipEncoding StreamEncoding
		{
            get { return m_streamEncoding; }
			set { m_streamEncoding = value; }
		}
        /// <summary>
        /// Get or set the DecimationFactor (1/2).
        /// </summary>
        public int DecimationFactor
		{
            get { return m_decimationFactor; }
			set { m_decimationFactor = value; }
		}
        /// <summary>
        /// Get or set the PlaybackFrameRate.
        /// </summary>
        public float PlaybackFrameRate
		{
            get { return m_playbackFrameRate; }
            set { m_playbackFrameRate = value; }
		}
        /// <summary>
        /// Get or set the PlaybackBitRate
        ///  The bit rate for H.264 encoding
        /// </summary>
        public int PlaybackBitRate
		{
            get { return m_playbackBitRate; }
			set { m_playbackBitRate = value; }
		}
    }
}
