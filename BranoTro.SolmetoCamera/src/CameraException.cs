namespace BranoTro.SolmetoCamera
{
    using System;

    /// <summary>
    /// The exception type for camera API failures reported by PxCamera.
    /// </summary>
    public class CameraException : Exception
    {
        public CameraException(string message) : base(message) { }
    }
}
