namespace BranoTro.SolmetoCamera;

using BranoTro.Common;

using BrineTo.DataModel;

using log4net;

using LanleVan;
using static LanleVan.Api;

using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

/// <summary>
/// LanleVan implementation of the camera interface.
/// </summary>
public class PxCamera
{
    #region private data members

    /// <summary> Return code used before the first frame request has been made </summary>
    private const int NotCapturedReturnCode = -1879048190;

    /// <summary> The LanleVan camera handle</summary>
    private int _hCamera = 0;

    /// <summary> array to contains the image pixel data </summary>
    private byte[] _imageArray = null;

    /// <summary> The image height </summary>
    private int _imageHeight;

    /// <summary> The image width. </summary>
    private int _imageWidth;

    /// <summary> pixel format</summary>
    private PixelFormat _pixekFormat;

    /// <summary> size of buffer.</summary>
    private int _bufferSize;

    /// <summary> The The lanlevan camera </summary>
    private LanleVanCamera _TheLanlevan;

    /// <summary> Action to return a camera image</summary>
    private Action<CameraImage> cameraImageReturnFunc;

    /// <summary> The logger</summary>
    private readonly ILog LCLog = LogManager.GetLogger("HdwDev");

    /// <summary> True if a single frame capture stream has been started</summary>
    private bool _streamForSingleFrameStarted = false;

    /// <summary> The camera grabbing indicator</summary>
    public bool IsCamereGrabbing { get; private set; }

    /// <summary>The call back locker object</summary>
    private object _imageProcessObj = new object();

    /// <summary>
    /// Times the gap between frames in callback mode to throttle delivery; reset whenever streaming
    /// starts or stops.
    /// </summary>
    private Stopwatch _stopWatch = new Stopwatch();

    /// <summary>
    /// Each entry is its index shifted left by 8, e.g. 3 becomes 768.
    /// </summary>
    private int[] _shift8BitTable = new int[256];

    /// <summary>  The counter of number captured </summary>
    private int _counter;
    #endregion

    /// <summary> The return code </summary>
    public ReturnCode rc;

    /// <summary> The result code </summary>
    public bool res;

    /// <summary> The image width 
    /// This is only used for to size the array that
    /// will be used to transfer the buffer in many, but not all, cases.
    /// </summary>
    public int Whd;

    /// <summary> The my integer </summary>
    public int myint;

    /// <summary> Gets the camera handle. </summary>
    /// <value> The identifier of the camera.</value>
    public int HCamera
    {
        get
        {
            return _hCamera;
        }
    }

    /// <summary>
    /// The Image data
    /// </summary>
    public byte[] imageData
    {
        get
        {
            return _imageArray;
        }

        set
        {
            _imageArray = value;
        }
    }

    /// <summary> True if camera open </summary>
    public bool IsOpen;

    /// <summary>
    ///  True if a single frame capture stream has been started
    /// </summary>
    public bool StreamForSingleFrameStarted
    {
        get
        {
            return _streamForSingleFrameStarted;
        }
    }


    /// <summary>
    /// Initializes a new instance of the <see cref="PxCamera"/> class.
    /// </summary>
    /// <param name="parent">The parent.</param>
    public PxCamera(LanleVanCamera parent)
    {
        _TheLanlevan = parent;

        for (int table_index = 0; table_index < 256; table_index++)
        {
            _shift8BitTable[table_index] = ((byte)table_index) << 8;
        }
    }

    /// <summary> The stream callback delegate, kept alive while registered </summary>
    private static Api.Callback s_callbackDelegate;

    #region Inicialization and Uninicializaton
    /// <summary>
    /// Initializes the camera.
    /// </summary>
    /// <returns></returns>
    public bool InitializeCamera()
    {
        // Passing 0 asks the LanleVan API for the first available camera; the handle is written
        // back into _hCamera.
        rc = Api.Initialize(0, ref _hCamera);
        IsOpen = Api.IsSuccess(rc);

        if (IsOpen)
        {
            IsOpen = Api.IsSuccess(rc);
        }

        // A fresh initialise always clears the single-frame stream state.
        _streamForSingleFrameStarted = false;
        return IsOpen;
    }

    /// <summary>
    /// Uninitializes the camera.
    /// </summary>
    /// <returns></returns>
    public bool UninitializeCamera()
    {
        // IsOpen is cleared even on failure, but the handle is kept so a later close can retry
        // with it.
        rc = Api.Uninitialize(_hCamera);
        IsOpen = false;

        if (!Api.IsSuccess(rc))
        {
            return false;
        }

        _hCamera = 0;
        return true;
    }

    public bool IsAutoExposureEnabled()
    {
        var flags = FeatureFlags.None;
        var numberOfParams = 1;
        var parameters = new float[numberOfParams];
        rc = Api.GetFeature(_hCamera, Feature.Shutter, ref flags, ref numberOfParams, parameters);

        if (!Api.IsSuccess(rc))
        {
            return false;
        }

        // Auto exposure is reported from the Shutter feature's Auto flag; a failed read reports
        // false.
        res = (flags & FeatureFlags.Auto) != 0;
        return res;
    }

    /// <summary>
    /// Gets information about the attache camera and places it in the class.
    ///
    /// The camera must be Initialized() before this function is called.
    /// </summary>
    /// <param name="cameraInfo"></param>
    /// <returns></returns>
    public bool GetCameraInfo(ref CameraInformation cameraInfo)
    {
        // The API needs the marshalled size of the structure to fill it.
        int cameraInfoSize = Marshal.SizeOf(cameraInfo);
        rc = GetCameraInformation(_hCamera, ref cameraInfo, cameraInfoSize);

        if (!Api.IsSuccess(rc))
        {
            throw new CameraException("GetCameraInfo error: when getting the camera info");
        }

        return true;
    }

    /// <summary>
    /// Gets the simple Feature setting.
    /// </summary>
    /// <param name="featureId"></param>LanleVan Feature ID
    /// <returns></returns>Feature setting
    private float GetSimpleFeature(Feature featureId)
    {
        FeatureFlags flags = 0;
        Int32 numberOfParams = 1;
        float[] parms = new float[numberOfParams];
        // The return code is ignored, so a failed read returns 0.
        Api.GetFeature(_hCamera, featureId, ref flags, ref numberOfParams, parms);
        return parms[0];
    }

    public bool GetRoi(ref int top, ref int left, ref int width, ref int height)
    {
        FeatureFlags flags = 0;
        int numParams = 4;
        float[] roi = new float[numParams];

        ReturnCode rc = Api.GetFeature(_hCamera, Feature.Roi, ref flags, ref numParams, roi);
        // The LanleVan ROI order is left, top, width, height, so top comes from index 1 and left
        // from index 0.
        top = Convert.ToInt32(roi[1]);
        left = Convert.ToInt32(roi[0]);
        width = Convert.ToInt32(roi[2]);
        height = Convert.ToInt32(roi[3]);

        return Api.IsSuccess(rc);
    }
    #endregion

    #region Stream Mode Capture
    /// <summary>
    /// Start the camera capture
    /// </summary>
    /// <returns> false: the camera isalready in grabbing; true: successful</returns>
    public bool StartSingleCaptureStream()
    {
        // Single-frame streaming is refused while continuous callback grabbing owns the stream.
        if (IsCamereGrabbing) { return false; }

        // Initiate the single frame capture.
        // First set the device in idle mode.
        SetStreamState(_hCamera, StreamState.Stop);
        // The pauses after each stream state change give the camera time to settle before the next
        // setting is applied.
        Thread.Sleep(100);

        // The camera should be in trigger mode with 'Software Trigger Next' selected.
        SetFeatureSoftwareTrigger();

        // Next start the stream in one-shot mode.
        SetStreamState(_hCamera, StreamState.Start);
        Thread.Sleep(100);
        _streamForSingleFrameStarted = true;

        return true;
    }

    /// <summary>
    /// Stop the Stream Mode capture
    /// </summary>
    public void EndSingleCaptureStream()
    {
        // Leaves the stream running when continuous grabbing has taken it over.
        if (IsCamereGrabbing) { return; }

        _streamForSingleFrameStarted = false;
        SetStreamState(_hCamera, StreamState.Stop);
    }
    #endregion

    #region Single Frame Mode Capture
    /// <summary>
    /// Capture one image frame from the camera.
    /// </summary>
    /// <returns>CameraImage</returns>
    public CameraImage CaptureSingleFrame()
    {
        if (IsCamereGrabbing) { return null; }

        var stopwatch = Stopwatch.StartNew();

        bool startStream = false;
        // If no single-frame stream is open, one is started for this capture only and stopped
        // again before returning.
        if (!_streamForSingleFrameStarted)
        {
            Api.SetStreamState(_hCamera, StreamState.Start);
            startStream = true;
        }

        _stopWatch.Reset();

        TransferBits sc = new TransferBits()
        {
            bits = new byte[this.getBufferSize()],
        };

        FrameDescriptor frameDesc = new FrameDescriptor();
        int retryCount = 0;
        // Seeding with a non-success code makes the loop run at least once.
        ReturnCode rc = unchecked((ReturnCode)NotCapturedReturnCode);

        // At most three frame requests, with 200 ms between retries, so a failing capture takes
        // about 400 ms plus request time.
        while (rc != ReturnCode.Success && retryCount < 3)
        {
            if (retryCount > 0)
            {
                Thread.Sleep(200);
                LCLog.Warn($"CaptureSingleFrame Retrying {retryCount}");
            }

            stopwatch.Restart();

            rc = Api.GetNextFrame(_hCamera, sc.bits.Length, sc.bits, ref frameDesc);

            stopwatch.Stop();

            if (rc != ReturnCode.Success) { retryCount += 1; }
        }

        CameraImage cameraImage = new CameraImage()
        {
            IsColorImage = false,
        };
        // Buffer size and format come from getBufferSize above, which also refreshes width, height
        // and pixel format.
        cameraImage.PixelByteDepth = (int)Api.BytesPerPixel(_pixekFormat);
        cameraImage.ImageWidth = _imageWidth;
        cameraImage.ImageHeight = _imageHeight;
        // The shutter value is in seconds; multiplying by 1e6 gives microseconds, e.g. 0.002 s
        // becomes 2000.
        cameraImage.ExposureTime = GetSimpleFeature(_hCamera, Feature.Shutter) * 1e6f;
        cameraImage.CaptureTime = DateTimeOffset.Now;
        cameraImage.Result = ImageCaptureResult.OK;

        // On timeout an image with Timeout result and empty data is returned rather than null.
        if (rc != ReturnCode.Success)
        {
            cameraImage.Result = ImageCaptureResult.Timeout;
            cameraImage.CreateImageData(0);
            if (startStream) { SetStreamState(_hCamera, StreamState.Stop); }
            return cameraImage;
        }

        long frameNumPixels = frameDesc.NumberOfPixels();
        if (cameraImage.PixelByteDepth == 1)
        {
            cameraImage.ImageData = sc.bits;
        }
        else if (cameraImage.PixelByteDepth == 2)
        {
            UInt16[] ushorts = new UInt16[frameNumPixels];

            int destindex = 0;
            for (int xy = 0; xy < frameNumPixels * 2; xy += 2)
            {
                // Two-byte pixels are read big-endian: the first byte is the high byte, e.g. 0x12,
                // 0x34 gives 0x1234.
                ushorts[destindex++] = (UInt16)(sc.bits[xy + 1] + (sc.bits[xy] << 8));
            }

            cameraImage.ImageData = ushorts;
        }

        if (startStream) { SetStreamState(_hCamera, StreamState.Stop); }

        return cameraImage;
    }
    #endregion

    #region Callback Mode Capture

    /// <summary>
    /// Starts the capture call back.
    /// </summary>
    /// <returns> false: the camera is already in grabbing; true: successful</returns>
    public bool StartCallback(Action<CameraImage> cameraImageReturn)
    {
        // Set before the stream starts so single-frame calls are refused from the first callback
        // on.
        IsCamereGrabbing = true;
        _stopWatch.Reset();

        cameraImageReturnFunc = cameraImageReturn;
        _bufferSize = getBufferSize();
        // The delegate is held in a static field so the garbage collector cannot collect it while
        // native code still calls it.
        s_callbackDelegate = new Api.Callback(CameraImageCallbackFunction);

        Api.SetCallback(_hCamera, Overlays.Frame, 0, s_callbackDelegate);
        Api.SetStreamState(_hCamera, StreamState.Start);
        return true;
    }

    /// <summary>
    ///  Stops the capture call back. 
    /// </summary>
    public void StopCallback()
    {
        if (IsCamereGrabbing)
        {
            LCLog.Info(DateTime.Now.ToString("HH:mm:ss.fff") + " - CameraImageCallbackFunction: StopCallback.");

            IsCamereGrabbing = false;
            _stopWatch.Reset();
            // The callback is unregistered with null before the stream stops; frames arriving
            // meanwhile are skipped by the grabbing flag.
            s_callbackDelegate = null;
            Api.SetCallback(_hCamera, Overlays.Frame, 0, s_callbackDelegate);
            Api.SetStreamState(_hCamera, StreamState.Stop);
            cameraImageReturnFunc = null;
        }
    }

    /// <summary>
    /// Image captured call back delegate.
    /// </summary>
    /// <param name="hCamera">The camera handle.</param>
    /// <param name="pBuf">The captured image data pointer.</param>
    /// <param name="pf">The pixel format.</param>
    /// <param name="frameDesc">The frame description with resolution, exposure time and others.</param>
    /// <param name="userData">the user data</param>
    /// <returns></returns>
    private int CameraImageCallbackFunction(int hCamera, IntPtr pBuf, PixelFormat pf, ref FrameDescriptor frameDesc, int userData)
    {
        // TryEnter drops a frame instead of blocking the camera thread when the previous frame is
        // still being handled.
        if (IsCamereGrabbing && Monitor.TryEnter(_imageProcessObj))
        {
            try
            {
                // Checked again inside the lock because stopping may have happened while entering.
                if (IsCamereGrabbing)
                {
                    // Delivers at most one frame per GrabbingElapsedMilliseconds; the first frame
                    // always passes because the stopwatch is not running.
                    if (!_stopWatch.IsRunning || _stopWatch.ElapsedMilliseconds > _TheLanlevan.CaptureSettings.GrabbingElapsedMilliseconds)
                    {
                        _stopWatch.Restart();

                        long frameNumPixels = frameDesc.NumberOfPixels();

                        CameraImage cameraImage = new CameraImage()
                        {
                            IsColorImage = false,
                        };
                        // Formats other than Mono8 and Mono16 leave the depth unset, so such
                        // frames carry no pixel data.
                        switch (pf)
                        {
                            case PixelFormat.Mono8:
                                cameraImage.PixelByteDepth = 1;
                                break;
                            case PixelFormat.Mono16:
                                cameraImage.PixelByteDepth = 2;
                                break;
                        }

                        var buff = new byte[_bufferSize];
                        // The native buffer is only valid during the callback, so its contents are
                        // copied out before use.
                        Marshal.Copy(pBuf, buff, 0, _bufferSize);

                        if (cameraImage.PixelByteDepth == 1)
                        {
                            cameraImage.ImageData = buff;
                        }
                        else if (cameraImage.PixelByteDepth == 2)
                        {
                            UInt16[] ushorts = new UInt16[frameNumPixels];

                            int destindex = 0;
                            for (int xy = 0; xy < frameNumPixels * 2; xy += 2)
                            {
                                // Same big-endian pairing as the single-frame path.
                                ushorts[destindex++] = (UInt16)(buff[xy + 1] + (ushort)(buff[xy] << 8));
                            }

                            cameraImage.ImageData = ushorts;
                        }

                        cameraImage.ImageHeight = _imageHeight;
                        cameraImage.ImageWidth = _imageWidth;
                        // Here the shutter in seconds is scaled by 1e6, giving microseconds,
                        // like the single-frame path.
                        cameraImage.ExposureTime = GetSimpleFeature(hCamera, Feature.Shutter) * 1e6f;
                        cameraImage.CaptureTime = DateTimeOffset.Now;
                        cameraImage.Result = ImageCaptureResult.OK;

                        if (cameraImageReturnFunc is not null)
                        {
                            cameraImageReturnFunc(cameraImage);
                        }

                        LCLog.Info($"CameraImageCallbackFunction: {DateTime.Now} => counter = {_counter}.");
                        _counter++;
                    }
                }
                
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed so none propagate back into the native
                // caller.
                LCLog.Error("CameraImageCallbackFunction: Error: " + ex.Message, ex);
            }
            finally
            {
                Monitor.Exit(_imageProcessObj);
            }
        }

        // Success is returned for every frame, whether delivered, throttled or dropped.
        return (int)ReturnCode.Success;
    }
    #endregion

    #region Utility function

    /// <summary>
    /// Gets the size of the buffer required to hold a frame from a camera.
    /// The camera must first be initialized .
    /// </summary>
    /// <returns></returns>
    public int getBufferSize()
    {
        FeatureFlags flags = 0;
        Int32 numParams = 1;
        float[] parms = new float[numParams];
        Api.GetFeature(_hCamera, Feature.PixelFormat, ref flags, ref numParams, parms);
        _pixekFormat = (PixelFormat)(int)parms[0];
        // Also stores the pixel format; e.g. a 2-byte format with a 1024 x 768 ROI needs 1,572,864
        // bytes.
        return (int)(Api.BytesPerPixel((PixelFormat)(int)parms[0]) * GetNumPixels());
    }

    /// <summary>
    /// Gets the number of pixel values in the image( width * height ).
    /// </summary>
    /// <returns></returns>The number of pixel values.
    public int GetNumPixels()
    {
        Int32 numParams = 4;
        FeatureFlags flags = 0;
        float[] parms = new float[numParams];
        Api.GetFeature(_hCamera, Feature.Roi, ref flags, ref numParams, parms);
        Int32 width = Convert.ToInt32(parms[2]);
        Int32 height = Convert.ToInt32(parms[3]);
        // Caches the ROI size used to label captured images.
        _imageHeight = height;
        _imageWidth = width;
        return width * height;
    }

    /// <summary>
    ///  Gets the simple Feature setting.
    /// </summary>
    /// <param name="hCamera"></param>Camera handle
    /// <param name="featureId"></param>LanleVan Feature ID
    /// <returns></returns>Feature setting
    private float GetSimpleFeature(int hCamera, Feature featureId)
    {
        FeatureFlags flags = 0;
        Int32 numberOfParams = 1;
        float[] parms = new float[numberOfParams];
        Api.GetFeature(hCamera, featureId, ref flags, ref numberOfParams, parms);
        return parms[0];
    }
    #endregion
    #region Feature function

    /// <summary>
    /// Sets the Feature of Camera Roi
    /// </summary>
    /// <param name="left">The roi left</param>
    /// <param name="top">The roi top</param>
    /// <param name="width">The roi width</param>
    /// <param name="height">The roi height</param>
    public void SetFeatureRoi(int left, int top, int width, int height)
    {
        int numParams = 4;
        var parms = new float[numParams];
        parms[0] = left;
        parms[1] = top;
        parms[2] = width;
        parms[3] = height;
        Api.SetFeature(_hCamera, Feature.Roi, FeatureFlags.Manual, numParams, parms);
    }

    /// <summary>
    /// Sets the Feature of image gain.
    /// </summary>
    /// <param name="gain">The gain.</param>
    /// <returns> false: error; true: successful</returns>
    public bool SetFeatureGain(float gain)
    {
        int numParams = 1;
        var parms = new float[numParams];
        parms[0] = gain;

        return Api.IsSuccess(Api.SetFeature(_hCamera, Feature.Gain, FeatureFlags.Manual, numParams, parms));
    }

    /// <summary>
    /// Sets the Feature of image gamma.
    /// </summary>
    /// <param name="gamma">The gamma</param>
    /// <returns> false: error; true: successful</returns>
    public bool SetFeatureGamma(float gamma)
    {
        int numParams = 1;
        var parms = new float[numParams];
        parms[0] = gamma;

        return Api.IsSuccess(Api.SetFeature(_hCamera, Feature.Gamma, FeatureFlags.Manual, numParams, parms));
    }


    /// <summary>
    /// Sets the feature of exposure
    /// </summary>
    /// <param name="exposuretime_ns">The exposuretime in nanosecons</param>
    /// <returns> false: error; true: successful</returns>
    public bool SetFeatureExposureTime(float exposuretime_ns)
    {
        int numParams = 1;

        // Values below 30 are raised to 30 before conversion.
        if (exposuretime_ns < 30)
        {
            exposuretime_ns = 30.0f;
        }


        var parms = new float[numParams];
        // Divides by 1e6 to get the seconds the Shutter feature takes, e.g. 2000 becomes 0.002.
        parms[0] = exposuretime_ns / 1e6f;

        return Api.IsSuccess(Api.SetFeature(_hCamera, Feature.Shutter, FeatureFlags.Manual, numParams, parms));
    }

    /// <summary>
    /// Sets the Feature of pixel format.
    /// </summary>
    /// <param name="ptype">The pixel format.</param>
    /// <returns> false: error; true: successful</returns>
    public bool SetFeaturePixelType(PixelFormat ptype)
    {
        int numParams = 1;
        var parms = new float[numParams];
        parms[0] = (int)ptype;
        return Api.IsSuccess(Api.SetFeature(_hCamera, Feature.PixelFormat, FeatureFlags.Manual, numParams, parms));
    }

    /// <summary>
    /// Sets the Feature of software trigger(use in one-shot mode).
    /// </summary>
    /// <returns> false: error; true: successful</returns>
    public bool SetFeatureSoftwareTrigger()
    {
        int numParams = 5;
        // The second parameter value 1 selects the software trigger mode used for one-shot
        // capture.
        var parms = new float[] { 0, 1, 0, 0, 0 };
        return Api.IsSuccess(Api.SetFeature(_hCamera, Feature.Trigger, FeatureFlags.Manual, numParams, parms));
    }

    /// <summary>
    /// Disables triggering - put camera in video(free running) mode
    /// </summary>
    /// <returns> false: error; true: successful</returns>
    public bool DisableTriggering()
    {
        FeatureFlags flags = 0;
        Int32 numParams = 5;
        var parms = new float[5];
        Api.GetFeature(_hCamera, Feature.Trigger, ref flags, ref numParams, parms);
        // Reads the current trigger parameters first so only the Off flag changes.
        flags = flags | FeatureFlags.Off;
        return Api.IsSuccess(Api.SetFeature(_hCamera, Feature.Trigger, flags, numParams, parms));
    }
    #endregion

    /// <summary>
    /// An image data transfer bit.
    /// </summary>
    public class TransferBits
    {
        public int hCamera;
        public FrameDescriptor frameDesc;
        public byte[] bits;
        public byte[] FormattedBuf;

    }
}
