/*
 * Runs a background queue of image save and delete jobs. AddImageItem wraps each request in an
 * ImageItem, appends it to a shared list and, on its first call, starts four worker threads. Each
 * worker takes the head of the list and runs SaveOrDeleteImage on it. _images and
 * _numActiveSavingFiles are shared and read or changed only under _lockList. EnableBoosterThreads
 * adds two more workers. Callers poll AreAllImageSaved, which reports completion and aborts the
 * boosters once the queue and in-flight count are both zero.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using log4net;
using static System.Math;

namespace BranoTro.Common.Service
{
    /// <summary>
    /// Holds one pending save or delete job. The constructor stamps the folder and file name onto
    /// the image when the job is queued, not when it runs.
    /// </summary>
    public class ImageItem
    {
        private static readonly ILog LCLog = LogManager.GetLogger("General");

        /// <summary>
        /// This is the caller's image object itself. SaveOrDeleteImage may overwrite its data and
        /// size, and it nulls the data when ClearData is set.
        /// </summary>
        public LxImage Image;

        public string ParentFolderName { get; set; }
        public string FileName { get; set; }
        public bool ClearData { get; set; }
        public bool IsSave { get; set; }
        public ImageSavingScheme SavingScheme { get; set; }

        public ImageItem(LxImage image, string parentFolderName, string filename, bool clearData, bool isSave, ImageSavingScheme scheme)
        {
            Image = image;
            ParentFolderName = parentFolderName;
            FileName = filename;
            ClearData = clearData;
            IsSave = isSave;
            SavingScheme = scheme;

            image.SetImageFileName(parentFolderName, filename);
        }

        /// <summary>
        /// Runs on a worker thread. When saving with channel extraction, the image's data is first
        /// replaced in place by the single-channel result. The image is then saved or deleted. A
        /// failure writes FileName + ".error" into the folder and is logged. Exceptions are logged
        /// and not rethrown, so the worker loop keeps going.
        /// </summary>
        public void SaveOrDeleteImage()
        {
            try
            {
                //启用通道提取的时候，保存单通道ROI图像
                var montageImageTransform = this.Image?.ChannelExtractionTransform as MontageImageTransform;
                // A null SavingScheme counts as extraction disabled. Deletes and images without a
                // MontageImageTransform skip this block.
                if (IsSave && (this.SavingScheme?.ExtractChannel ?? false) && montageImageTransform != null)
                {
                    // These calls change the transform object held by the image, so the zeroed
                    // merge sizes and removed ROIs stay in effect for any later use of that
                    // transform.
                    montageImageTransform.LeftMergeSize = 0;
                    montageImageTransform.RightMergeSize = 0;
                    montageImageTransform.RemoveLeftSideROI(this.Image.ImageWidth);
                    montageImageTransform.RemoveRightSideROI(this.Image.ImageWidth);
                    var tempImg = montageImageTransform.TransformImage(Image, 1);
                    tempImg.ChannelInfo = this.Image.ChannelInfo;
                    // Data, width and height are overwritten on the original image so that
                    // SaveImageData below writes the extracted image rather than the full one.
                    this.Image.IsChannelImageOnly = true;
                    this.Image.ImageData = tempImg.ImageData;
                    this.Image.ImageWidth = tempImg.ImageWidth;
                    this.Image.ImageHeight = tempImg.ImageHeight;
                }

                // The delete branch is reached only when IsSave is false. A successful save skips
                // it because !IsSave is then false.
                if (IsSave && !Image.SaveImageData(ParentFolderName, FileName, SavingScheme))
                {
                    //if the image is not saved, then export an error file
                    File.WriteAllText(Path.Combine(ParentFolderName, FileName + ".error"), "The image data failed to save");
                    LCLog.Error($"Error saving image {Path.Combine(ParentFolderName, FileName)}");
                }
                else if (!IsSave && !Image.DeleteImageData(ParentFolderName, FileName))
                {
                    //if the image is not deleted, then export an error file
                    File.WriteAllText(Path.Combine(ParentFolderName, FileName + ".error"), "The image data failed to delete");
                    LCLog.Error($"Error deleting image { Path.Combine(ParentFolderName, FileName) }");
                }
            }
            catch (Exception e)
            {
                // This also catches a failure to write the ".error" file itself, which is then
                // only logged.
                if (IsSave)
                    LCLog.Error($"Error saving image {Path.Combine(ParentFolderName, FileName)}", e);
                else
                    LCLog.Error($"Error deleting image {Path.Combine(ParentFolderName, FileName)}", e);
            }
            finally
            {
                //free up image memory
                if (ClearData)
                    Image.ImageData = null;
            }
        }
    }

    public class ImageSaveDeleteService
    {
        private static readonly ILog LCLog = LogManager.GetLogger("General");
        /// <summary>
        /// The worker pool is started once, on the first AddImageItem call.
        /// </summary>
        const int NumberImageSavingThread = 4;              // this help reduce program responsiveness
        const int NumberImageSavingBoosterThread = 2;       // when all images are captured, the image saving thread is called to enhance the saving speed

        /// <summary>
        /// FIFO queue: items are appended at the end and workers remove index 0.
        /// </summary>
        static List<ImageItem> _images = new List<ImageItem>();
        /// <summary>
        /// Counts items that have been taken off the queue but not yet finished. An empty list
        /// alone does not mean all work is done.
        /// </summary>
        static int _numActiveSavingFiles = 0;
        static object _lockList = new object();
        /// <summary>
        /// Null until the first AddImageItem call, and never reset afterwards, so the permanent
        /// pool starts only once.
        /// </summary>
        static List<Thread> _saveDeleteImageThreads = null;
        /// <summary>
        /// Null whenever no booster threads are running. EnableBoosterThreads creates the list and
        /// AreAllImageSaved discards it.
        /// </summary>
        static List<Thread> _saveDeleteImageBoosterThreads = null;

        public static void AddImageItem(LxImage image, string parentFolderName, string filename, 
            bool clearData, bool isSave, ImageSavingScheme scheme)
        {
            ImageItem ic = new ImageItem(image, parentFolderName, filename, clearData, isSave, scheme);

            lock (_lockList)
            {
                //if current operation is delete file, remove file creation entry in the list
                if (!ic.IsSave)
                {
                    // A delete cancels at most one still-queued save with the same FileName; the
                    // folder is not compared. For example, if the queue holds save "a.tif", adding
                    // delete "a.tif" removes that save and appends the delete. A save already
                    // taken by a worker is no longer in the list and still runs.
                    ImageItem existingIc = _images.FirstOrDefault(x => x.IsSave && x.FileName == ic.FileName);
                    if (existingIc != null)
                        _images.Remove(existingIc);
                }

                _images.Add(ic);
            }

            // This null check happens outside the lock, after the item is already queued.
            if (_saveDeleteImageThreads == null)
            {
                _saveDeleteImageThreads = new List<Thread>();
                for (int i = 0; i < NumberImageSavingThread; i++)
                {
                    Thread threadSaveDeleteImage = new Thread(ImageSavingDeletingThreadProc);
                    threadSaveDeleteImage.Name = $"Save or Delete Image Thread #{i + 1}";       //1-based numbering in the log
                    threadSaveDeleteImage.IsBackground = true;
                    threadSaveDeleteImage.Start();

                    _saveDeleteImageThreads.Add(threadSaveDeleteImage);
                }
            }
        }

        public static bool AreAllImageSaved()
        {
            lock(_lockList)
            {
                // Both conditions are needed. With the list empty but one item still in
                // SaveOrDeleteImage, the count is 1 and the result is false.
                bool res = _images.Count == 0 && _numActiveSavingFiles == 0;

                //stop booster threads
                //Note that this stopping procedure will be executed again and again until all threads are stopped
                if (res && _saveDeleteImageBoosterThreads != null)
                {
                    // Boosters are stopped only on a true result, so they keep draining the queue
                    // until everything, including in-flight items, has finished.
                    foreach (Thread thread in _saveDeleteImageBoosterThreads)
                        thread.Abort();

                    _saveDeleteImageBoosterThreads.Clear();
                    _saveDeleteImageBoosterThreads = null;
                }

                return res;
            }
        }

        /// <summary>
        /// Adds two workers that run the same loop as the permanent ones, for six in total once the
        /// main pool is running. Calling it again while boosters exist does nothing. It runs under
        /// _lockList, so it cannot interleave with the booster teardown in AreAllImageSaved.
        /// </summary>
        public static void EnableBoosterThreads()
        {
            lock(_lockList)
            {
                //already booster threads are running
                if (_saveDeleteImageBoosterThreads != null)
                    return;

                _saveDeleteImageBoosterThreads = new List<Thread>();
                for (int i = 0; i < NumberImageSavingBoosterThread; i++)
                {
                    Thread threadSaveDeleteImage = new Thread(ImageSavingDeletingThreadProc);
                    threadSaveDeleteImage.Name = $"Save or Delete Image Booster Thread #{i + 1}";       //1-based numbering in the log
                    threadSaveDeleteImage.IsBackground = true;
                    threadSaveDeleteImage.Start();

                    _saveDeleteImageBoosterThreads.Add(threadSaveDeleteImage);
                }
            }
        }

        private static void ImageSavingDeletingThreadProc()
        {
            // This idle delay applies only when the queue was empty. After finishing an item, the
            // loop waits just 30 ms before polling again.
            const int SleepTimeEmptyOperation = 1000;     //in ms

            // The loop never exits on its own. Workers end when the process exits, since they are
            // background threads, or when they are aborted as boosters.
            while (true)
            {
                ImageItem ic = null;
                lock (_lockList)     //this lock algorithm is so simple and efficient.
                {
                    if (_images.Count > 0)
                    {
                        ic = _images[0];
                        _images.RemoveAt(0);
                        // The count goes up in the same lock that removes the item. That way
                        // AreAllImageSaved never sees an empty list with a zero count while an
                        // item is still pending.
                        _numActiveSavingFiles++;
                    }
                }

                if (ic != null)
                {
                    // The work runs outside the lock, so other workers and AddImageItem are not
                    // blocked during file I/O.
                    ic.SaveOrDeleteImage();

                    lock (_lockList)     //this lock algorithm is so simple and efficient.
                    {
                        // This decrement is skipped if SaveOrDeleteImage lets an exception escape.
                        // That can only come from its finally block, since the try block's
                        // exceptions are caught. A skipped decrement would leave AreAllImageSaved
                        // false.
                        _numActiveSavingFiles--;
                    }
                }

                if (ic != null)
                    Thread.Sleep(30);      //Sleep is necessary for system stability
                else
                    Thread.Sleep(SleepTimeEmptyOperation);      //Sleep is necessary for system stability
            }
        }
    }
}
