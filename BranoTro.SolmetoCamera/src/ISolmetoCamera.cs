/*
 * Declares the camera contract built on IDeviceInfo. A caller configures the camera through
 * settings or module data, initializes it, takes single frames, auto-exposed frames or a
 * continuous stream, and then closes it. Geometry, byte depth and color are read-only properties.
 */
using BranoTro.Common;
using BrineTo.DataModel;
using System;

namespace BranoTro.SolmetoCamera
{
    public interface ISolmetoCamera:IDeviceInfo
    {
        int ImageWidth { get; }
        int ImageHeight { get; }
        int ByteDepth { get; }
        bool IsColor { get; }
        bool IsInitialized { get; }
        Action<string> CameraLog { get; set; }
        SolmetoCameraCaptureSettings CaptureSettings { get; set; }
        SolmetoCameraAttributes CameraAttributes { get; }
        void SetModuleData(CameraModuleData moduleData);
        bool Initialize();
        bool Close();
        bool SetCameraPixelType(CameraPixelType ptype);
        /// <summary>
        /// Pair with EndOneShotCaptureStream. The implementations below select the pixel type
        /// before opening the stream.
        /// </summary>
        bool StartOneShotCaptureStream(CameraPixelType ptype = CameraPixelType.Bgra32);
        /// <summary>
        /// In the implementations below, a non-positive exposure keeps the current exposure.
        /// </summary>
        CameraImage OneShot(int exposureTime_us = -1, CameraPixelType ptype = CameraPixelType.Bgra32);
        CameraImage OneShot(int exposureTime_us, ChannelInfo channelInfo, ImagingModeEx imagingMode, CameraPixelType ptype = CameraPixelType.Bgra32);
        CameraImage OneShotWithAutoExposure(int init_exposureTime_us, double percentile, double min_relative_intensity_at_percentile, double max_relative_intensity_at_percentile, int maxExposureTime_us = int.MaxValue, CameraPixelType ptype = CameraPixelType.Bgra32);
        void EndOneShotCaptureStream();
        bool ContinuousImageShot(Action<CameraImage> cameraImageReturn, CameraPixelType ptype = CameraPixelType.Mono16);
        bool StopGrabbing();
    }
}
