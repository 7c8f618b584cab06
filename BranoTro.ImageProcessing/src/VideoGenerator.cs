/*
 * Writes Bitmap frames to a color video file at a fixed size and frame rate; disposing the
 * generator releases the underlying VideoWriter.
 */
using System;
using System.Drawing;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;


namespace BranoTro.ImageProcessing
{
    public class VideoGenerator : IDisposable
    {
        // video generating
        private VideoWriter _videoWriter;

        public VideoGenerator(string path, int width, int height, int fps)
        {
            _videoWriter = new VideoWriter(path, fps, new Size(width, height), true);
        }

        public void AddBitmap(Bitmap bmp)
        {
            // Each frame is converted to a temporary Mat and disposed after writing; its size
            // should match the writer's.
            using (Mat m = bmp.ToMat())
            {
                _videoWriter.Write(m);
            }
        }

        public void Dispose()
        {
            _videoWriter?.Dispose();
        }
    }

}
