using log4net;
using System.Threading;
using System.Collections.Generic;
using System.Runtime.InteropServices.WindowsRuntime;

namespace BranoTro.Common.Service
{
    public class ImageSaveService
    {
        private static readonly ILog LCLog = LogManager.GetLogger("General");

        #region static fields concerning saving images in Thread

        private static List<ImageItem> _images = new List<ImageItem>();
        private static object _lockList = new object();
        private static Thread _threadSaveImage = null;
        #endregion

        #region Static Methods
        /// <summary>
        /// The item is queued before the worker check, so a newly started worker always finds it.
        /// </summary>
        public static void AddImageItem(LxImage image, string parentFolderName, string filename, bool clearData)
        {
            ImageItem imgItem = new ImageItem(image, parentFolderName, filename, clearData);
            lock(_lockList)
            {
                _images.Add(imgItem);

                // create and start thread for saving image if it is not there or not alive
                if (_threadSaveImage == null || !_threadSaveImage.IsAlive)
                {
                    _threadSaveImage = new Thread(ImageSavingThreadProc);
                    _threadSaveImage.Name = "Save Image";
                    // We should make thread background so we don't need to worry whether to join the thread.
                    _threadSaveImage.IsBackground = true;

                    _threadSaveImage.Start();
                }
            }
        }

        public static bool AreAllImageSaved()
        {
            bool isAllSaved;
            lock(_lockList)
            {
                isAllSaved = _images.Count == 0;
            }
            return isAllSaved;
        }

        private static void ImageSavingThreadProc()
        {
            // The image being saved stays in the list until it is written,
            // so AreAllImageSaved does not return true while the last image is still being saved
            // sometimes program ends while this thread is running. Maybe there's no problem since App.Current.Shutdown() can make this thread shutdown forcibly
            while (!AreAllImageSaved())
            {
                ImageItem imageItem = null;
                lock(_lockList)
                {
                    // Count is checked again under the lock because the earlier check released it.
                    if (_images.Count > 0)
                    {
                        imageItem = _images[0];
                        // The item leaves the list only after it is saved, so AreAllImageSaved
                        // does not report true while this last image is still being written.
                    }
                }
                if (imageItem != null)
                {
                    imageItem.SaveImage();
                    lock(_lockList)
                    {
                        _images.RemoveAt(0);
                        if (_images.Count == 0)
                        {
                            _threadSaveImage = null;
                            break;
                        }
                    }
                }
            }
        }


        #endregion

    }
}
