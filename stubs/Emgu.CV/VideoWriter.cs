// Stand-in for Emgu.CV VideoWriter, handing the work to OpenCvSharp4; written from this repo's callers.
using System;
using System.Drawing;
using System.IO;
using Emgu.Util;

namespace Emgu.CV
{
    /// <summary>Writes frames to a video file; the codec follows the extension (.mp4/.m4v/.mov: MPEG-4, else Motion JPEG).</summary>
    public class VideoWriter : DisposableObject
    {
        private readonly OpenCvSharp.VideoWriter _writer;
        private readonly bool _isColor;

        public VideoWriter(string fileName, int fps, Size size, bool isColor)
        {
            string ext = (Path.GetExtension(fileName) ?? "").ToLowerInvariant();
            var fourcc = ext == ".mp4" || ext == ".m4v" || ext == ".mov"
                ? OpenCvSharp.FourCC.FromFourChars('m', 'p', '4', 'v')
                : OpenCvSharp.FourCC.FromFourChars('M', 'J', 'P', 'G');
            _isColor = isColor;
            _writer = new OpenCvSharp.VideoWriter(fileName, fourcc, fps, Arr.S(size), isColor);
            if (!_writer.IsOpened())
                throw new IOException("Cannot open video file for writing: " + fileName);
        }

        /// <summary>Writes one frame. 8-bit frames with another channel count (a BGRA bitmap, a grey image) are converted to the writer's 3 (colour) or 1 (grey) channels.</summary>
        public void Write(Mat frame)
        {
            OpenCvSharp.Mat m = frame.Native;
            OpenCvSharp.Mat converted = null;
            try
            {
                int want = _isColor ? 3 : 1;
                if (m.Channels() != want)
                {
                    OpenCvSharp.ColorConversionCodes code =
                        want == 3 ? (m.Channels() == 4 ? OpenCvSharp.ColorConversionCodes.BGRA2BGR : OpenCvSharp.ColorConversionCodes.GRAY2BGR)
                                  : (m.Channels() == 4 ? OpenCvSharp.ColorConversionCodes.BGRA2GRAY : OpenCvSharp.ColorConversionCodes.BGR2GRAY);
                    converted = new OpenCvSharp.Mat();
                    OpenCvSharp.Cv2.CvtColor(m, converted, code);
                    m = converted;
                }
                _writer.Write(m);
            }
            finally
            {
                converted?.Dispose();
            }
        }

        protected override void DisposeObject() => _writer?.Dispose();
    }
}
