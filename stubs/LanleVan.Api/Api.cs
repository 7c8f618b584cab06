// Stand-in for the LanleVan camera API (device SDK): no hardware here; written from this repo's callers.
// Compiled into the LanleVan project's assembly (which holds the SDK's enums and structs and itself calls Api.BytesPerPixel).
using System;

namespace LanleVan
{
    /// <summary>
    /// The camera API entry points that LanleVan and BranoTro.SolmetoCamera PxCamera call. No camera is attached here:
    /// Initialize reports NoCameraError, and every call that needs a camera handle reports
    /// InvalidHandleError, because no handle is ever issued. IsSuccess and BytesPerPixel need no
    /// camera and work.
    /// </summary>
    public static class Api
    {
        /// <summary>
        /// Called with each frame once registered through SetCallback.
        /// </summary>
        public delegate int Callback(int hCamera, IntPtr pBuf, PixelFormat pixelFormat, ref FrameDescriptor frameDesc, int userData);

        /// <summary>
        /// Opens the camera with the given serial number (0 for the first one found) and writes
        /// its handle; with no camera the handle is left as it was.
        /// </summary>
        public static ReturnCode Initialize(int serialNumber, ref int hCamera)
        {
            return ReturnCode.NoCameraError;
        }

        public static ReturnCode Uninitialize(int hCamera)
        {
            return ReturnCode.InvalidHandleError;
        }

        public static ReturnCode GetFeature(int hCamera, Feature featureId, ref FeatureFlags flags, ref int numberOfParams, float[] parameters)
        {
            return ReturnCode.InvalidHandleError;
        }

        public static ReturnCode SetFeature(int hCamera, Feature featureId, FeatureFlags flags, int numberOfParams, float[] parameters)
        {
            return ReturnCode.InvalidHandleError;
        }

        public static ReturnCode SetStreamState(int hCamera, StreamState streamState)
        {
            return ReturnCode.InvalidHandleError;
        }

        public static ReturnCode GetNextFrame(int hCamera, int bufferSize, byte[] frameBuffer, ref FrameDescriptor frameDesc)
        {
            return ReturnCode.InvalidHandleError;
        }

        public static ReturnCode SetCallback(int hCamera, Overlays overlayUse, int userData, Callback callback)
        {
            return ReturnCode.InvalidHandleError;
        }

        public static ReturnCode GetCameraInformation(int hCamera, ref CameraInformation information, int informationSize)
        {
            return ReturnCode.InvalidHandleError;
        }

        /// <summary>
        /// Warning codes are positive and errors negative, so zero or more is success.
        /// </summary>
        public static bool IsSuccess(ReturnCode returnCode)
        {
            return (int)returnCode >= 0;
        }

        /// <summary>
        /// Bytes each pixel takes in a frame buffer, from the memory bit depth PixelFormat
        /// documents for each format (the last of its three numbers). An unrecognised format
        /// gives 0.
        /// </summary>
        public static float BytesPerPixel(PixelFormat pixelFormat)
        {
            switch ((int)pixelFormat)
            {
                case (int)PixelFormat.Mono8:
                case (int)PixelFormat.Bayer8GRBG:
                case (int)PixelFormat.Bayer8RGGB:
                case (int)PixelFormat.Bayer8GBRG:
                case (int)PixelFormat.Bayer8BGGR:
                    return 1.0f;
                case (int)PixelFormat.Bayer10GRBGPackedMsfirst:
                case (int)PixelFormat.Bayer10RGGBPackedMsfirst:
                case (int)PixelFormat.Bayer10GBRGPackedMsfirst:
                case (int)PixelFormat.Bayer10BGGRPackedMsfirst:
                    return 1.25f;
                case (int)PixelFormat.Bayer12GRBGPacked:
                case (int)PixelFormat.Bayer12RGGBPacked:
                case (int)PixelFormat.Bayer12GBRGPacked:
                case (int)PixelFormat.Bayer12BGGRPacked:
                case (int)PixelFormat.Bayer12GRBGPackedMsfirst:
                case (int)PixelFormat.Bayer12RGGBPackedMsfirst:
                case (int)PixelFormat.Bayer12GBRGPackedMsfirst:
                case (int)PixelFormat.Bayer12BGGRPackedMsfirst:
                    return 1.5f;
                case (int)PixelFormat.Mono16:
                case (int)PixelFormat.Yuv422:
                case (int)PixelFormat.Bayer16GRBG:
                case (int)PixelFormat.Bayer16RGGB:
                case (int)PixelFormat.Bayer16GBRG:
                case (int)PixelFormat.Bayer16BGGR:
                case (int)PixelFormat.Mono12Packed:
                case (int)PixelFormat.Mono12PackedMsfirst:
                case (int)PixelFormat.Mono10PackedMsfirst:
                case (int)PixelFormat.Stokes412:
                case (int)PixelFormat.Polar412:
                case (int)PixelFormat.PolarRaw412:
                    return 2.0f;
                case (int)PixelFormat.Rgb24:
                case (int)PixelFormat.Rgb24NonDib:
                case (int)PixelFormat.HSV412:
                case (int)PixelFormat.Bgr24NonDib:
                    return 3.0f;
                case (int)PixelFormat.Rgba:
                case (int)PixelFormat.Bgra:
                case (int)PixelFormat.Argb:
                case (int)PixelFormat.Abgr:
                    return 4.0f;
                case (int)PixelFormat.Rgb48:
                case (int)PixelFormat.Rgb48Dib:
                    return 6.0f;
                default:
                    return 0.0f;
            }
        }
    }
}
