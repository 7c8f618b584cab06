/*
 * Writes image sequences to a colour video file through Emgu's VideoWriter, either directly from
 * bitmaps or by blending fluorescence images onto brightfield images.
 * ExtractVideoImagesForEachImagingMode gets the distinct capture modes from ExtractImagingModes
 * and bundles each mode's images into a VideoParameters. It records where the brightfield, green
 * and red groups sit and writes one frame per brightfield image. Each frame is built in a buffer
 * with three ushort values per pixel and converted to 8-bit depth before writing.
 */
using System;
using System.Collections.Generic;
using Emgu.CV;
using Emgu.CV.Structure;
using Emgu.CV.CvEnum;
using System.Drawing;
using Emgu.Util;
using Emgu.CV.Util;
using BranoTro.Common;
using BranoTro.SignalProcessing;

namespace BranoTro.ImageProcessing
{
    public class Video
    {
        public static bool CreateVideoFromBitmaps(List<Bitmap> bitmaps, int fps, string save_loc)
        {
            // The frame size comes from the first bitmap, so an empty list throws here.
            VideoWriter vw = new VideoWriter(save_loc, fps, bitmaps[0].Size, true);

            foreach (Bitmap bitmap in bitmaps)
            {
                using (Mat img = bitmap.ToMat())
                {
                    vw.Write(img);
                }
            }
            vw.Dispose();
            

            // Reaching this line always returns true; any failure surfaces as an exception
            // instead.
            return true;
        }

        /// <summary>
        /// Pairs one imaging mode with every input image captured in that mode.
        /// </summary>
        public class VideoParameters
        {
            public ImagingModeEx imagingMode;
            public List<LxImage> images;
            
        }
        
        public static bool ExtractVideoImagesForEachImagingMode(List<LxImage> images, int fps, string save_loc)
        {
            List<ImagingModeEx> modes = ExtractImagingModes(images);

            List<VideoParameters> videoParameters = new List<VideoParameters>();
            bool hasRedishImagingMode = false;
            int redishImagingModeIndex = -1;
            bool hasGreenishImagingMode = false;
            int greenishImagingModeIndex = -1;
            int counter = 0;
            int brightfieldImagingModeIndex = -1;
            

            foreach (ImagingModeEx mode in modes)
            {
                // Images are grouped by mode Name alone, the same key ExtractImagingModes uses to
                // tell modes apart.
                List<LxImage> relevantImages = images.FindAll(i => i.CaptureMode.Name == mode.Name);
                videoParameters.Add(new VideoParameters()
                {
                    imagingMode = mode,
                    images = relevantImages
                });
                if(mode.Name==ImagingModeName.GreenFluorescence)
                {
                    hasGreenishImagingMode = true;
                    greenishImagingModeIndex = counter;

                }
                if (mode.Name == ImagingModeName.RedFluorescence)
                {
                    hasRedishImagingMode = true;
                    redishImagingModeIndex = counter;
                }
                if (mode.Name == ImagingModeName.Brightfield)
                {
                    brightfieldImagingModeIndex = counter;
                }

                counter++;
                
            }

            // A brightfield group is required: the frame count equals its image count, and the red
            // and green groups must hold at least that many images.
            int maxImages = videoParameters[brightfieldImagingModeIndex].images.Count;
            Size video_size = new Size(images[0].ImageWidth, images[0].ImageHeight);
            VideoWriter vw = new VideoWriter(save_loc, fps, video_size, true);
            
            

            for (int i = 0; i < maxImages; i++)
            {
                //Stack bw + red + green
                
                LxImage combined_image = new LxImage( images[0].ImageWidth, images[0].ImageHeight,images[0].PixelByteDepth, true);
                // The buffer must hold three ushort values per pixel, because the row loop writes
                // at three times the source index.
                ushort[] combined_data = (ushort[])combined_image.ImageData;

                LxImage brightfield = videoParameters[brightfieldImagingModeIndex].images[i];
                ushort[] bw_data = (ushort[])brightfield.ImageData;

                LxImage red_image = new LxImage();
                // New ushort arrays start at zero, so when a fluorescence mode is missing the sums
                // below leave the brightfield value unchanged.
                ushort[] red_data = new ushort[bw_data.Length];
                Array.Clear(red_data, 0, red_data.Length);
                LxImage green_image = new LxImage();
                ushort[] green_data = new ushort[bw_data.Length];
                Array.Clear(red_data, 0, red_data.Length);


                if (hasRedishImagingMode)
                {
                    
                    // Images are paired across modes by position i, so the i-th red image is
                    // blended with the i-th brightfield image.
                    red_data = (ushort[])videoParameters[redishImagingModeIndex].images[i].ImageData;
                }
                if(hasGreenishImagingMode)
                {
                    green_data = (ushort[])videoParameters[greenishImagingModeIndex].images[i].ImageData;
                   
                }

                for (int j = 0; j < images[0].ImageHeight; j++)
                {
                    int s, e;
                    int prs = 3; //Pixel R-Step
                    // For example, with width 4 and row j = 2, s = 3 * 8 = 24 and e = 8, so source
                    // pixel 8 fills target slots 24, 25 and 26.
                    s = prs * (j * images[0].ImageWidth); //Target index start
                    e = j * images[0].ImageWidth; //Source index start
                    for (int l = e; l < e+images[0].ImageWidth; l++)
                    {
                        // Slot 0 holds brightfield alone, slot 1 adds green and slot 2 adds red;
                        // the ushort casts wrap sums above 65535, so 60000 + 10000 becomes 4464.
                        combined_data[s] = bw_data[l];
                        combined_data[s+1] = (ushort)(bw_data[l] + green_data[l]);
                        combined_data[s+2] = (ushort)(bw_data[l] + red_data[l]);
                        s += prs;
                    }
                }

                // The combined frame is converted to 8-bit depth for the writer and disposed right
                // after it is written.
                using (Mat img = LxImage.LxImageToCvImage(combined_image, DepthType.Cv8U))
                {
                    vw.Write(img);
                }
            }
            vw.Dispose();
            
            return true;
        }

        /// <summary>
        /// Returns the first ImagingModeEx seen for each distinct capture-mode name, in input
        /// order, and ignores later images that share a name.
        /// </summary>
        private static List<ImagingModeEx> ExtractImagingModes(List<LxImage> images)
        {
            List<ImagingModeEx> mode_list = new List<ImagingModeEx>();
            foreach(LxImage image in images)
            {
                bool flag = false;
                // Every image is checked against the whole list, so the cost grows with the number
                // of images times the number of modes.
                foreach(ImagingModeEx mode in mode_list)
                {
                    if(mode.Name == image.CaptureMode.Name)
                    {
                        flag = true;
                    }
                }
                if (!flag)
                {
                    mode_list.Add(image.CaptureMode);
                }
            }
            
            return mode_list;
        }
    }

    
}
