namespace BranoTro.SolmetoCamera
{
    using System;
    using System.Globalization;

    using BranoTro.Common;
    using BranoTro.ExceptionHandler;
    using BranoTro.MessagingInterfaces;
    
    using BrineTo.DataModel;

    /// <summary>
    /// Command processor for camera actions
    /// </summary>
    public class CameraControl : BaseCommandProcessor 
    {
        private ISolmetoCamera _SolmetoCamera;

        /// <summary>
        /// Return the grabbed image to the delegate.
        /// </summary>
        public Action<byte[]> ImageReturned;

        /// <summary>
        /// Gets the solmeto camera.
        /// </summary>
        public ISolmetoCamera SolmetoCamera
        {
            get { return _SolmetoCamera; }
        }

        // Serializes the handling of grabbed images.
        private object _imageTasklocker = new object();

        /// <summary>
        /// Initializes a new instance of the CameraControl class.
        /// </summary>
        /// <param name="theCtl"></param>
        /// <param name="instrumentData"></param>
        public CameraControl(IInstrumentControl theCtl, InstrumentData instrumentData)
                     : base("Camera Control", theCtl, instrumentData)
        {
            // Create the camera.
            if (InstrumentControl.SystemConfig.Camera.IsSimulated)
            {
                // The simulated camera is chosen before the driver name is read, so a simulated
                // instrument needs no LanleVan driver configured.
                _SolmetoCamera = new SimulatedCamera(this);
            }
            else if (InstrumentControl.SystemConfig.Camera.CameraSoftwareDriver.Equals("lanlevan", StringComparison.OrdinalIgnoreCase))
            {
                CreateLanleVanCamera();
            }
            else
            {
                // Any driver name other than "lanlevan" (compared case-insensitively) stops
                // construction here, so a CameraControl never exists without a camera.
                throw new BranoTroException(SolmetoErrorCodes.CameraDriverNotSupported,
                    $"Camera Driver {InstrumentControl.SystemConfig.Camera.CameraSoftwareDriver} is not supported");
            }

            // Runs for every camera kind, after _SolmetoCamera has been assigned by one of the
            // branches above.
            _SolmetoCamera.SetModuleData(theCtl.SystemConfig.Camera);

            // Create delegates for handling each incoming command
            this.CreateDelegates();
        }

        /// <summary>
        /// Creates the LanleVan camera and routes its log text to the instrument data.
        /// </summary>
        private void CreateLanleVanCamera()
        {
            _SolmetoCamera = new LanleVanCamera();
            _SolmetoCamera.CameraLog = (s) =>
            {
                // The log callback can run while the instrument data is absent, so text is dropped
                // instead of throwing.
                if (InstrumentData is not null)
                {
                    InstrumentData.LocalCmdText += s;
                }
            };
        }

        /// <summary>
        /// Creates a dictionary of delegates that process incoming commands
        /// </summary>
        public override void CreateDelegates()
        {
            // Each command type may appear only once; a second Add of the same key throws, so this
            // must be called a single time per instance.
            command_dictionary.Add(CommandType.INIT_CAMERA, OnInitializeCamera);
            command_dictionary.Add(CommandType.GRAB_IMAGES, StartGrabImages);
            command_dictionary.Add(CommandType.STOP_GRABBING, StopGrabImage);
            command_dictionary.Add(CommandType.GRAB_ONE_IMAGE, GrabOneImage);
            command_dictionary.Add(CommandType.GET_CAMERA_ATTRIBUTES, ReadCameraAttributes);
            command_dictionary.Add(CommandType.SET_CAMERA_CAPTURE_SETTINGS, SetCameraCaptureSettings);
            command_dictionary.Add(CommandType.GET_CAMERA_CAPTURE_SETTINGS, GetCameraCaptureSettings);
            command_dictionary.Add(CommandType.CLOSE_CAMERA, OnCloseCamera);
        }

        private CommandMessage OnInitializeCamera(CommandMessage cmd)
        {
            // The init reply is built first, but on success the attribute and settings replies are
            // produced as well.
            bool success = _SolmetoCamera.Initialize();

            CommandMessage res = new CommandMessage(CommandType.CAMERA_INIT_DONE, success ? StatusCode.OK : StatusCode.ERROR);

            if (success)
            {
                // The returned attribute and settings messages are discarded here; only the
                // init-done message goes back to the caller.
                ReadCameraAttributes(cmd);
                GetCameraCaptureSettings(cmd);
            }

            return res;
        }

        private CommandMessage OnCloseCamera(CommandMessage cmd)
        {
            bool success = _SolmetoCamera.Close();
            return new CommandMessage(
                CommandType.CAMERA_CLOSED, success ? StatusCode.OK : StatusCode.ERROR);
        }

        private CommandMessage ReadCameraAttributes(CommandMessage cmd)
        {
            SolmetoCameraAttributes attributes = null;
            attributes = _SolmetoCamera.CameraAttributes;

            CommandMessage res =
                new CommandMessage(
                    CommandType.CAMERA_ATTRIBUTES, 
                    attributes != null ? StatusCode.OK : StatusCode.ERROR);

            // A null attribute set yields an ERROR reply with no value parameter, so readers must
            // check the status before the parameter.
            if (attributes != null)
            {
                res.CommandParams.Add(
                    ApiConstants.apiKeys[ParamsId.PARAMS_VALUE], 
                    Serialization.ToJson<SolmetoCameraAttributes>(attributes));
            }

            return res;
        }

        private CommandMessage GetCameraCaptureSettings(CommandMessage cmd)
        {
            SolmetoCameraCaptureSettings settings = _SolmetoCamera.CaptureSettings;

            CommandMessage res = new CommandMessage(
                CommandType.CAMERA_CAPTURE_SETTINGS,
                settings != null ? StatusCode.OK : StatusCode.ERROR);

            if (settings != null)
            {
                // The property is read a second time for serialisation, so the value sent comes
                // from this second read, not from the null check above.
                res.CommandParams.Add(
                    ApiConstants.apiKeys[ParamsId.PARAMS_VALUE],
                    Serialization.ToJson<SolmetoCameraCaptureSettings>(_SolmetoCamera.CaptureSettings));
            }

            return res;
        }

        /// <summary>
        /// update the camera capture settings
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        private CommandMessage SetCameraCaptureSettings(CommandMessage cmd)
        {
            StatusCode res = StatusCode.ERROR;

            SolmetoCameraCaptureSettings captureSettings = null;

            // Without the value parameter the settings stay unchanged and the reply carries ERROR.
            if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAMS_VALUE]))
            {
                captureSettings = Serialization.FromJson<SolmetoCameraCaptureSettings>(
                    cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAMS_VALUE]]);

                // Whatever the JSON yields, including null, is assigned directly; the reply is OK
                // once the key was present.
                _SolmetoCamera.CaptureSettings = captureSettings;
                res = StatusCode.OK;
            }

            return new CommandMessage(CommandType.CAMERA_CAPTURE_SETTINGS_SET, res);
        }

        /// <summary>
        /// Packs the grabbed image into an image result message and processes it.
        /// </summary>
        /// <param name="cameraImage"></param>
        /// <returns></returns>
        private CommandMessage OnGrabbedImageReturn(CameraImage cameraImage)
        {
            // Continuous grabbing calls this from the camera's callback while a one-shot grab may
            // call it from the command thread, so replies are built and processed one at a time.
            lock (_imageTasklocker)
            {
                CommandMessage res = new CommandMessage(CommandType.IMAGE_GRABED, StatusCode.OK);

                // Only depths 1 and 2 attach pixel data; any other depth sends the image
                // description without a pixel array.
                if (cameraImage.PixelByteDepth == 1)
                {
                    var bytes = (byte[])cameraImage.ImageData;
                    res.CommandParamsByte.Add(
                        ApiConstants.apiKeys[ParamsId.PARAMS_IMAGE_DATA],
                        bytes);
                }
                else if (cameraImage.PixelByteDepth == 2)
                {
                    var bytes = (UInt16[])cameraImage.ImageData;
                    res.CommandParamsUshort.Add(
                        ApiConstants.apiKeys[ParamsId.PARAMS_IMAGE_DATA],
                        bytes);
                }

                res.CommandParams.Add(
                    ApiConstants.apiKeys[ParamsId.PARAMS_CAMERA_IMAGE],
                    Serialization.ToJson<CameraImage>(cameraImage));

                // The image message is processed here as it is built, separately from the reply
                // returned by the grab command.
                ProcessResult(res);

                return res;
            }
        }
 
        /// <summary>
        /// Start one grab.
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        private CommandMessage GrabOneImage(CommandMessage cmd)
        {
            StatusCode status = StatusCode.ERROR;

            // if the command has a parameter, we try to parse it. If it is not a integer, -1 is used.
            int maxAttempts = -1;
            // A missing key or a value that does not parse as an integer leaves maxAttempts at -1;
            // a parsed value is used as given, including zero or negatives.
            if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAMS_GRAB_ATTEMPTS])
                   && int.TryParse(
                       cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAMS_GRAB_ATTEMPTS]],
                       NumberStyles.Any,
                       CultureInfo.InvariantCulture,
                       out int res))
            {
                maxAttempts = res;
            }

            CameraImage cameraImage = null;

            // Start and end bracket the shot so the stream is only left running for the duration
            // of this one frame.
            _SolmetoCamera.StartOneShotCaptureStream(CameraPixelType.Mono8);
            cameraImage = _SolmetoCamera.OneShot(maxAttempts, CameraPixelType.Mono8);
            _SolmetoCamera.EndOneShotCaptureStream();

            // A null image means no frame; an image is sent even when its capture result is not
            // OK.
            if (cameraImage != null)
            {
                status = StatusCode.OK;
                this.OnGrabbedImageReturn(cameraImage);
            }

            CommandMessage cmdRes = new CommandMessage(CommandType.GRAB_ONE_IMAGE_DONE, status);
            return cmdRes;
        }

        /// <summary>
        ///  Start image grabbing. 
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        private CommandMessage StartGrabImages(CommandMessage cmd)
        {
            // The call returns once grabbing has started; frames arrive later through the callback
            // until a stop command.
            bool success = _SolmetoCamera.ContinuousImageShot(
                (CameraImage cameraImage) =>
                {
                    OnGrabbedImageReturn(cameraImage);
                }, CameraPixelType.Mono8);

            return new CommandMessage(
                            CommandType.GRAB_IMAGES_DONE,
                            success ? StatusCode.OK : StatusCode.ERROR);   
        }

        /// <summary>
        ///   Stop image grabbing.
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        private CommandMessage StopGrabImage(CommandMessage cmd)
        {
            // Success depends only on the camera's own stop result.
            bool success = _SolmetoCamera.StopGrabbing();

            CommandMessage cmdRes = new CommandMessage(
                        CommandType.GRAB_STOPPED,
                        success ? StatusCode.OK : StatusCode.ERROR);

            return cmdRes;
        }
    }
}
