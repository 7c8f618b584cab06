/*
 * Holds a camera frame as a flat pixel array, byte[] for 8-bit or ushort[] for 16-bit, either mono
 * or interleaved color, together with capture metadata, and provides the pixel operations built on
 * it. Most transforms start from Copy, which round-trips the metadata through JSON and then fills
 * or allocates pixel data, and then rewrite that buffer. ROI and subsampled children also shift
 * channel positions and imaging offsets through UpdateChannelInfoAndImagingModes. AutoContrast
 * records in ContrastFromSource which fraction of the source range its 8-bit output spans, and
 * RestoreBackToRaw and GetFusedImageBitmap read that record back. Static helpers convert to and
 * from Emgu CV Mat, blend images, and fuse up to three channels into a color bitmap through
 * per-channel lookup tables.
 */
using Emgu.CV;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using BranoTro.Common.Strings;

namespace BranoTro.Common
{
    public class LxImage : CameraImage
    {
        /// <summary>
        /// Imaging mode the frame was captured with. ROI and subsample children rescale its pixel
        /// resolution and imaging offsets, and AutoContrast copies it onto its result.
        /// </summary>
        public ImagingModeEx CaptureMode { get; set; }
        /// <summary>
        /// Fraction of the source intensity range that this image's codes span, with Start and End
        /// in 0..1; the default 0..1 means codes map straight to source values. AutoContrast sets
        /// it, and RestoreBackToRaw and GetFusedImageBitmap read it to map codes back to source
        /// values.
        /// </summary>
        public Range ContrastFromSource { get; set; } = new Range(0.0, 1.0);

        /// <summary>
        /// Channel and magnet positions in pixel rows, plus the capture position; they are shifted
        /// and divided whenever a ROI or subsampled child is made.
        /// </summary>
        public ChannelInfo ChannelInfo { get; set; }

        /// <summary>
        /// Excluded from JSON, so the serialization round trip in Copy leaves this null on every
        /// copy.
        /// </summary>
        [JsonIgnore]
        public ImageTransform ChannelExtractionTransform { get; set; }

        public bool IsChannelImageOnly { get; set; } = false;

        // Default Constructor.  No image is created.  Put at least one value to prevent image from being serialized.
        public LxImage()
        {
            ImageFilename = null;
            ImageData = null;
            CaptureTime = DateTimeOffset.MinValue;
        }

        // Image from file
        public LxImage(string filename) : base(filename)
        {

        }

        /// <summary>
        /// Allocates a zeroed buffer of width*height elements, times 3 when color, as byte[] for
        /// depth 1 and ushort[] for any other depth. For example, 640x480 color at depth 2 gives a
        /// ushort[921600].
        /// </summary>
        public LxImage(int width, int height, int pixel_byte_depth, bool is_color)
        {
            ImageFilename = null;              // No filename
            ImageWidth    = width;
            ImageHeight   = height;
            PixelByteDepth = pixel_byte_depth;
            IsColorImage  = is_color;

            int size = width * height;
            if (is_color) size = size * 3;
            if (PixelByteDepth == 1) ImageData = new byte[size];
            else                     ImageData = new ushort[size];
        }

        /// <summary>
        /// Zeroes the pixel buffer in place without reallocating, and does nothing when there is no
        /// buffer. The cast follows PixelByteDepth, so the buffer type must match it.
        /// </summary>
        public void Clear()
        {
            if (ImageData == null) return;

            if (PixelByteDepth == 1) Array.Clear((byte[])ImageData, 0, ((byte[])ImageData).Length);
            else Array.Clear((ushort[])ImageData, 0, ((ushort[])ImageData).Length);
        }

        /// <summary>
        /// Wraps a camera frame; with copy_data false the new image shares the camera's pixel
        /// array.
        /// </summary>
        public LxImage(CameraImage cameraImage, bool copy_data = false)
        {
            ImageFromCamera(cameraImage, copy_data);
        }

        /// <summary>
        /// Wraps the frame as the other constructor does, then records where it was taken: a fresh
        /// ChannelInfo whose CapturePosition pairs a copy of the XYZ point with the focus position.
        /// </summary>
        public LxImage(CameraImage cameraImage, Point3D xyzPos, double focusPos, bool copy_data = false)
        {
            ImageFromCamera(cameraImage, copy_data);
            ChannelInfo              = new ChannelInfo();             
            ChannelInfo.CapturePosition = new ScanPoint4D(xyzPos.Copy(), focusPos);
        }

        // Copy Method
        public LxImage Copy(bool copy_data = false)
        {
            // The JSON round trip gives the copy its own instance of every serialized property, so
            // later edits to ChannelInfo or CaptureMode on the copy, as ROI and subsample make,
            // leave this image untouched.
            string str = Serialization.ToJson(this);

            LxImage newImage = Serialization.FromJson<LxImage>(str);

            // NextScanTime is carried over explicitly after the round trip. It reads this image's
            // ChannelInfo, so the source must have one whenever the copy does.
            if (newImage.ChannelInfo != null) newImage.ChannelInfo.NextScanTime = ChannelInfo.NextScanTime;

            // With copy_data the pixel array is duplicated element by element, so the two images
            // never share a buffer.
            if (copy_data && ImageData != null)
            {
                if (PixelByteDepth == 1)
                {
                    int n = ((byte[])ImageData).Length;
                    byte[] value = new byte[n];
                    Array.Copy((byte[])ImageData, value, n);
                    newImage.ImageData = value;
                }
                else if (PixelByteDepth == 2)
                {
                    int n = ((ushort[])ImageData).Length;
                    ushort[] value = new ushort[n];
                    Array.Copy((ushort[])ImageData, value, n);
                    newImage.ImageData = value;
                }
            }
            else
            {
                // Without copy_data the copy gets a blank zeroed buffer of width*height elements
                // when that size is positive, so callers can write results into it directly;
                // Subtract, SquareRoot and Invert rely on this.
                int n = ImageWidth * ImageHeight;
                if (n > 0)
                {
                    if (PixelByteDepth == 1) newImage.ImageData = new byte[n];
                    else newImage.ImageData = new ushort[n];
                }
            }

            return newImage;
        }

        // Create subsampled image.  Return null if subsample is nonsensical
        public LxImage Subsample(int subsample, bool header_only = false)
        {
            // A subsample below 1 returns null. New dimensions use integer division, so a
            // 1001-pixel-wide image at subsample 4 becomes 250 wide and its trailing columns are
            // never sampled.
            if (subsample < 1) return null;
            LxImage image = Copy(false);

            image.ImageWidth  = ImageWidth / subsample;
            image.ImageHeight = ImageHeight / subsample;

            // With header_only only the header changes, and ImageData stays as Copy left it, sized
            // for the original dimensions.
            if (!header_only)
            {
                if (PixelByteDepth == 1) image.ImageData = Subsample((byte[])ImageData, ImageWidth, ImageHeight, image.ImageWidth, image.ImageHeight, subsample);
                else if (PixelByteDepth == 2) image.ImageData = Subsample((ushort[])ImageData, ImageWidth, ImageHeight, image.ImageWidth, image.ImageHeight, subsample);
            }

            // Offsets are zero because subsampling keeps the origin, so only the division and the
            // resolution scaling apply.
            image.UpdateChannelInfoAndImagingModes(0, 0, subsample);

            return image;
        }

        public LxImage ImageFromROI(int x, int y, int width, int height)
        {
            // The rectangle must lie fully inside the image: x=10 with width=100 needs an
            // ImageWidth of at least 110. Any violation returns null instead of clipping.
            if (x < 0 || y < 0 || width < 1 || height < 1 || x + width > ImageWidth || y + height > ImageHeight) return null;

            LxImage image = Copy(false);

            image.ImageWidth  = width;
            image.ImageHeight = height;

            // Runs on the copy, so the child's channel positions and imaging offsets become
            // relative to (x, y) while this image keeps its own.
            image.UpdateChannelInfoAndImagingModes(x, y, 1);

            // Data is created only after width and height are set, so CopyImageData gets a buffer
            // sized for the ROI; the rectangle was validated above, so its bounds checks pass.
            image.CreateImageData(-1);
            image.CopyImageData(0, 0, this, x, y, width, height);
            return image;
        }

        // Convert source image to another.  This is mainly used to extract a channel image from composite image.
        // The caller is responsible for proper image conversion.  i.e. destination image cannot be smaller.
        public LxImage Convert(int new_byte_depth, bool new_is_color)
        {
            // An identical format short-circuits to a full data copy. Otherwise at most one of
            // four branches fills image_data, and a request that changes only the depth matches
            // none of them, leaving the result with null ImageData.
            if (PixelByteDepth == new_byte_depth && IsColorImage == new_is_color) return Copy(true);

            LxImage newImage = Copy(false);
            newImage.PixelByteDepth = new_byte_depth;
            newImage.IsColorImage = new_is_color;

            object image_data = null;

            // A.  Color (Byte) to Mono (Byte)
            if (IsColorImage && !new_is_color && PixelByteDepth == new_byte_depth)
            {
                // Averages the first three interleaved channels of each pixel at the existing
                // depth; a byte pixel (30, 60, 90) becomes 60.
                if (PixelByteDepth == 1) image_data = ConvertToMono((byte[]) ImageData, NumberOfColorChannels);
                else image_data = ConvertToMono((ushort[]) ImageData, NumberOfColorChannels);
            }

            // B. Color (Byte) to Mono (Word) 
            else if (IsColorImage && !new_is_color && PixelByteDepth != new_byte_depth)
            {
                // Depth is changed first, on the still-interleaved color data, and the mono
                // reduction then runs on the converted array; a 16-bit channel value of 51200
                // becomes byte 200 before averaging.
                if (new_byte_depth == 1) image_data = ConvertDepth((ushort[])ImageData);
                else image_data = ConvertDepth((byte[]) ImageData);

                if (new_byte_depth == 1) image_data = ConvertToMono((byte[]) image_data, NumberOfColorChannels);
                else image_data = ConvertToMono((ushort[])image_data, NumberOfColorChannels);
            }

            // C. Mono (Byte) to Color (Byte)
            else if (!IsColorImage & new_is_color && PixelByteDepth == new_byte_depth)
            {
                // Each mono value is repeated once per channel of the new image, which gives a
                // gray color pixel.
                if (PixelByteDepth == 1) image_data = ConvertToColor((byte[])ImageData, newImage.NumberOfColorChannels);
                else image_data = ConvertToColor((ushort[]) ImageData, newImage.NumberOfColorChannels);
            }

            // D. Mono (Byte) to Color (Word)
            else if (!IsColorImage & new_is_color && PixelByteDepth != new_byte_depth)
            {
                // Depth first, then replication: a byte value of 200 becomes ushort 51200 and is
                // copied into every channel.
                if (new_byte_depth == 1) image_data = ConvertDepth((ushort[])ImageData);
                else image_data = ConvertDepth((byte[])ImageData);

                if (new_byte_depth == 1) image_data = ConvertToColor((byte[])image_data, newImage.NumberOfColorChannels);
                else image_data = ConvertToColor((ushort[])image_data, newImage.NumberOfColorChannels);
            }

            newImage.ImageData = image_data;   // Set converted data.

            return newImage;
        }

        public bool CopyImageData(int dest_x, int dest_y, LxImage src_image, int src_x, int src_y, int copy_width, int copy_height)
        {
            // Copies a copy_width by copy_height block with one Array.Copy per row. Both images
            // must share depth and color mode and the block must fit inside both; otherwise the
            // method returns false and writes nothing.
            if (src_image == null) return false;

            if (src_image.PixelByteDepth != PixelByteDepth || src_image.IsColorImage != IsColorImage) return false;

            if (src_x < 0 || src_y < 0 || copy_width < 1 || copy_height < 1 || src_x + copy_width > src_image.ImageWidth || src_y + copy_height > src_image.ImageHeight) return false;
            if (dest_x <0 || dest_y <0 || dest_x + copy_width >ImageWidth || dest_y + copy_height > ImageHeight) return false;

            for (int i = 0; i <copy_height; i++)
            {
                int src_index, dest_index;
                int num_color_channel = IsColorImage ? NumberOfColorChannels : 1;

                // Indexes count elements, not pixels: for a 3-channel image 640 wide, pixel (10,
                // 2) starts at 3 * (10 + 2 * 640) = 3870. Source rows use the source width, so
                // images of different widths can exchange blocks.
                dest_index = num_color_channel * ( dest_x + (i + dest_y) * ImageWidth);
                src_index  = num_color_channel * (  src_x + (i + src_y) * src_image.ImageWidth);

                if (PixelByteDepth == 1)
                {
                    byte[] d = (byte[]) ImageData;
                    byte[] s = (byte[]) src_image.ImageData;

                    Array.Copy(s, src_index, d, dest_index, copy_width * num_color_channel);
                }
                else
                { 
                    ushort[] d = (ushort[]) ImageData;
                    ushort[] s = (ushort[]) src_image.ImageData;

                    Array.Copy(s, src_index, d, dest_index, copy_width * num_color_channel);
                }
            }

            return true;
        }

        public bool ShiftInY(int shift)
        {
            // A shift of the full height or more is rejected, and zero is a no-op. Rows move down
            // for a positive shift and up for a negative one, and the vacated rows repeat the edge
            // row.
            if (Math.Abs(shift) >= ImageHeight) return false;
            if (shift == 0) return true;

            // Rows are walked from the side the data moves toward, so each source row is read
            // before it is overwritten. With height 5 and shift 2, destination rows 4, 3, 2, 1 and
            // 0 take original rows 2, 1, 0, 0 and 0; with shift -2, rows 0 to 4 take 2, 3, 4, 4
            // and 4.
            for (int i = 0; i < ImageHeight; i++)
            {
                int src_index, dest_index;

                if (shift > 0) // positive shift
                {
                    src_index = Math.Max(ImageHeight - 1 - shift - i, 0);
                    dest_index = ImageHeight - 1 - i;
                }
                else  // negative shift
                {
                    src_index = Math.Min(i - shift, ImageHeight - 1);
                    dest_index = i;
                }

                if (PixelByteDepth == 1)
                {
                    byte[] img = (byte[])ImageData;
                    for (int j = 0; j < ImageWidth; j++) img[j + dest_index * ImageWidth] = img[j + src_index * ImageWidth];
                }
                else
                {
                    ushort[] img = (ushort[])ImageData;
                    for (int j = 0; j < ImageWidth; j++) img[j + dest_index * ImageWidth] = img[j + src_index * ImageWidth];
                }
            }

            return true;
        }

        public bool CopyAndMergeOrExtendImageData(int dest_x, int dest_y, LxImage src_image, int src_x, int src_y, int copy_width, int copy_height,
                                                  int left_merge_size, int left_extend_size, int extend_pixel_val, int x_exclusion_start, int x_exclusion_size,
                                                  int exclusion_gap_size, int exclusion_pixel_val)
        {
            // Works on single-channel images only, and merge and extend are mutually exclusive.
            // Each destination row holds, in order, either a blend ramp of left_merge_size pixels
            // or left_extend_size pixels of extend_pixel_val, then the source pixels, optionally
            // with an excluded span replaced by exclusion_gap_size fill pixels.
            if (src_image == null) return false;
            if (IsColorImage) return false;

            if (left_merge_size > 0 && left_extend_size > 0) return false;

            if (src_image.PixelByteDepth != PixelByteDepth || src_image.IsColorImage != IsColorImage) return false;

            if (src_x < 0 || src_y < 0 || copy_width < 1 || copy_height < 1 || src_x + copy_width > src_image.ImageWidth || src_y + copy_height > src_image.ImageHeight) return false;
            if (dest_x < 0 || dest_y < 0 || dest_x + copy_width > ImageWidth || dest_y + copy_height > ImageHeight) return false;

            for (int i = 0; i < copy_height; i++)
            {
                int src_index, dst_index, dst_lm_index, dst_le_index, src_excl_index, dst_excl_index;

                // dst_index is where the row starts, and the merge, extension and exclusion
                // indexes below are cumulative offsets from it, so each section begins where the
                // previous one ends.
                dst_index = dest_x + (i + dest_y) * ImageWidth;
                src_index = src_x + (i + src_y) * src_image.ImageWidth;

                // For left merge
                dst_lm_index = dst_index + left_merge_size;

                // For left extension
                dst_le_index = dst_lm_index + left_extend_size;

                // For exclusion
                dst_excl_index = dst_le_index + x_exclusion_start;
                int dst_rem_index = dst_excl_index + exclusion_gap_size;
                // This is column x_exclusion_start of the current source row. When the source
                // position is still before it, the pixels up to the exclusion are copied, the gap
                // is filled and the copy resumes after x_exclusion_size skipped pixels. Otherwise
                // the gap is filled at the row start and the copy resumes x_exclusion_size pixels
                // later.
                src_excl_index = x_exclusion_start + (i + src_y) * src_image.ImageWidth;

                // Both depth branches follow the same steps; the 16-bit branch adds one adjustment
                // in the exclusion case.
                if (PixelByteDepth == 1)
                {
                    byte[] dst       = (byte[])ImageData;
                    byte[] src       = (byte[])src_image.ImageData;

                    // With no merge, extension or exclusion the row is a straight copy, and
                    // dst_lm_index then equals dst_index.
                    if (left_merge_size == 0 && left_extend_size == 0 && x_exclusion_size == 0)
                    {
                        Array.Copy(src, src_index, dst, dst_lm_index, copy_width);
                    }
                    else
                    {
                        // left-merging
                        float w;
                        // The blend weight rises linearly from 0 toward 1 across the merge span,
                        // fading the existing destination into the source; with left_merge_size 4
                        // the weights are 0, 0.25, 0.5 and 0.75. src_index advances with j, so the
                        // later copy resumes after the blended source pixels.
                        for (int j = dst_index; j < dst_lm_index; j++, src_index++)
                        {
                            w                = (float)(j - dst_index) / left_merge_size;
                            // The blend is truncated back to the pixel type: a destination of 100
                            // and a source of 200 at w 0.25 give 125.
                            dst[j] = (byte)(dst[j] * (1.0f - w) + src[src_index] * w);
                        }

                        // left-extension
                        for (int j = dst_lm_index; j < dst_le_index; j++) dst[j] = (byte)extend_pixel_val;

                        // directionally non-merged
                        if (x_exclusion_size == 0) Array.Copy(src, src_index, dst, dst_le_index, copy_width - left_merge_size);
                        else
                        {
                            // Portion before exclusion
                            if (src_index < src_excl_index)
                            {
                                // Portion before exclusion
                                Array.Copy(src, src_index, dst, dst_le_index, x_exclusion_start);

                                // Exclusive
                                for (int j = dst_excl_index; j < dst_rem_index; j++) dst[j] = (byte) exclusion_pixel_val;

                                // Portion after exclusion
                                Array.Copy(src, src_index + x_exclusion_start + x_exclusion_size, dst, dst_rem_index, copy_width - (left_merge_size + x_exclusion_size + x_exclusion_start));
                            }
                            else
                            {
                                // Exclusive
                                for (int j = dst_le_index; j < dst_le_index + exclusion_gap_size; j++) dst[j] = (byte)exclusion_pixel_val;

                                // Portion after exclusion
                                Array.Copy(src, src_index + x_exclusion_size, dst, dst_le_index + exclusion_gap_size, copy_width - (left_merge_size + x_exclusion_size));
                            }
                        }
                    }
                }
                else
                {
                    ushort[] dst = (ushort[])ImageData;
                    ushort[] src = (ushort[])src_image.ImageData;

                    if (left_merge_size == 0 && left_extend_size == 0 && x_exclusion_size == 0)
                    {
                        Array.Copy(src, src_index, dst, dst_lm_index, copy_width);
                    }
                    else
                    {
                        // left-merging
                        float w;
                        for (int j = dst_index; j < dst_lm_index; j++, src_index++)
                        {
                            w            = (float)(j - dst_index) / left_merge_size;
                            dst[j] = (ushort)(dst[j] * (1.0f - w) + src[src_index] * w);
                        }

                        // left-extension
                        for (int j = dst_lm_index; j < dst_le_index; j++) dst[j] = (ushort)extend_pixel_val;

                        // directionally non-merged
                        if (x_exclusion_size == 0) Array.Copy(src, src_index, dst, dst_le_index, copy_width - left_merge_size);
                        else
                        {
                            // Portion before exclusion
                            if (src_index < src_excl_index)
                            {
                                // copy_after is what remains of the row after the merge span, the
                                // pre-exclusion pixels and the excluded source pixels; copy_width
                                // 100 with no merge, x_exclusion_start 40 and x_exclusion_size 10
                                // leaves 50. copy_before is the number of source pixels placed
                                // ahead of the gap.
                                int copy_after = copy_width - (left_merge_size + x_exclusion_size + x_exclusion_start);
                                int copy_before = x_exclusion_start;

                                // When exactly one pixel would remain after the exclusion, one
                                // more source pixel is copied ahead of the gap, the gap fill moves
                                // one pixel right, and the trailing copy is skipped because it
                                // runs only when copy_after exceeds 1.
                                if (copy_after == 1)
                                {
                                    copy_before += 1;
                                    dst_excl_index += 1;
                                    dst_rem_index  += 1;
                                }

                                // Portion before exclusion
                                Array.Copy(src, src_index, dst, dst_le_index, copy_before);

                                // Exclusive
                                for (int j = dst_excl_index; j < dst_rem_index; j++) dst[j] = (ushort)exclusion_pixel_val;

                                // Portion after exclusion
                                if (copy_after > 1) Array.Copy(src, src_index + x_exclusion_start + x_exclusion_size, dst, dst_rem_index, copy_after);

                            }
                            else
                            {
                                // Exclusive
                                for (int j = dst_le_index; j < dst_le_index + exclusion_gap_size; j++) dst[j] = (ushort)exclusion_pixel_val;

                                // Portion after exclusion
                                Array.Copy(src, src_index + x_exclusion_size, dst, dst_le_index + exclusion_gap_size, copy_width - (left_merge_size + x_exclusion_size));
                            }
                        }
                    }
                }
            }

            return true;
        }

        // scaling from min to max
        public bool ScaleImage(LxImage src_image, double leftScalingStart, double rightScalingEnd, double leftScaling, double rightScaling)
        {
            // Applies a gain that varies linearly across columns and is the same in every row:
            // leftScaling at column leftScalingStart and rightScaling at column rightScalingEnd,
            // extrapolated beyond them. With start 0, end 100 and gains 1.0 and 2.0, column 50
            // gets 1.5, so 100 becomes 150; results are truncated and clamped to the pixel range.
            if (src_image == null) return false;

            double[] scales = new double[src_image.ImageWidth];

            for (int i = 0; i < src_image.ImageWidth; i++)
            {
                scales[i] = leftScaling + (i - leftScalingStart) * ((rightScaling - leftScaling) / (rightScalingEnd - leftScalingStart));
            }

            if (PixelByteDepth == 1)
            {
                // Destination pixels are written at the source indexes, so this image needs the
                // source's depth and at least its width times height elements.
                byte[] dst = (byte[])ImageData;
                byte[] src = (byte[])src_image.ImageData;

                for (int i = 0; i < src_image.ImageHeight; i++)
                {
                    int rowIndex = i * src_image.ImageWidth;
                    for (int src_index=rowIndex, j = 0; src_index < rowIndex + src_image.ImageWidth; src_index++, j++)
                    {
                        int scaled = (int)(src[src_index] * scales[j]);
                        if (scaled < 0)
                            dst[src_index] = 0;
                        else if (scaled > 255)
                            dst[src_index] = 255;
                        else
                            dst[src_index] = (byte)(scaled);
                    }
                }
            }
            else
            {
                ushort[] dst = (ushort[])ImageData;
                ushort[] src = (ushort[])src_image.ImageData;

                for (int i = 0; i < src_image.ImageHeight; i++)
                {
                    int rowIndex = i * src_image.ImageWidth;
                    for (int src_index = rowIndex, j = 0; src_index < rowIndex + src_image.ImageWidth; src_index++, j++)
                    {
                        int scaled = (int)(src[src_index] * scales[j]);
                        if (scaled < 0)
                            dst[src_index] = 0;
                        else if (scaled > 65535)
                            dst[src_index] = 65535;
                        else
                            dst[src_index] = (UInt16)(scaled);
                    }
                }
            }

            return true;
        }

        public LxImage AutoContrast(out Range contrast_range, double minPixelPercent = 0.01, double maxPixelPercent = 0.99, Box2D roi = null)
        {
            // The output is always 8-bit: the copy switches to depth 1 before its buffer is
            // created, so the byte[] cast below holds even for a 16-bit source.
            LxImage newImage = Copy(false);
            newImage.PixelByteDepth = 1;
            newImage.CreateImageData(-1);

            int minIntensity = 0;
            int maxIntensity = 0;

            // Histogram percentiles give the source codes that are mapped to the low and high
            // display levels.
            bool computedIntensities = CalculateMaxMinIntensities(minPixelPercent, maxPixelPercent, roi, ref minIntensity, ref maxIntensity);

            byte[] dst = (byte[])newImage.ImageData;

            // Source minIntensity maps to display 20 and maxIntensity to dispMax, which is at
            // least 180; with the default 0.99, 235 * 0.9801 truncates to 230. A value of 600 with
            // limits 100 and 1100 maps to 20 + 500 * 210 / 1000 = 125, and values outside the
            // limits follow the same line and are clamped to 0..255.
            int        dispMin = 20;
            int        dispMax = (int)Math.Max(180, 235*maxPixelPercent*maxPixelPercent);
            int  numberOfPixel = ImageWidth * ImageHeight;
            // contrastMax is the full-scale source value used to turn the limits below into
            // fractions.
            double   contrastMax = 255;  // Range End;

            if (PixelByteDepth == 1)
            {
                byte[] src = (byte[])ImageData;
                for (int i = 0; i < numberOfPixel; i++)
                {
                    int val = (int)(dispMin + (double)((src[i] - minIntensity) * (dispMax - dispMin)) / (maxIntensity - minIntensity));
                    if (val < 0) dst[i] = 0;
                    else if (val > 255) dst[i] = 255;
                    else dst[i] = (byte)val;
                }

                contrastMax = 255;
            }
            else if (PixelByteDepth == 2)
            {
                ushort[] src = (ushort[])ImageData;
                for (int i = 0; i < numberOfPixel; i++)
                {
                    int val = (int)(dispMin + (double)((src[i] - minIntensity) * (dispMax - dispMin)) / (maxIntensity - minIntensity));
                    if (val < 0) dst[i] = 0;
                    else if (val > 255) dst[i] = 255;
                    else dst[i] = (byte)val;
                }

                contrastMax = 65535;
            }

            // Compute resulting contrast range for metadata record
            double rangeMin = Math.Max(0, minIntensity - (double)(dispMin * (maxIntensity - minIntensity)) / (dispMax - dispMin));
            // rangeMin and rangeMax are the source values that the mapping sends to display 0 and
            // 255, clamped to the source range. For 16-bit limits 100 and 1100 with dispMax 230
            // they are 100 - 20 * 1000 / 210 ≈ 4.8 and 100 + 235 * 1000 / 210 ≈ 1219, and dividing
            // by 65535 gives the fractions stored in ContrastFromSource.
            double rangeMax = Math.Min(contrastMax, minIntensity + (double)((255 - dispMin) * (maxIntensity - minIntensity)) / (dispMax - dispMin));

            contrast_range = new Range(rangeMin / contrastMax, rangeMax / contrastMax);
            newImage.ContrastFromSource = contrast_range.Copy();

            newImage.ChannelInfo = ChannelInfo?.Copy();

            newImage.CaptureMode = CaptureMode?.Copy(false);

            return newImage;
        }

        public LxImage RestoreBackToRaw()
        {
            // Approximately reverses AutoContrast. Only 8-bit images are accepted, and the result
            // is a 16-bit image of the same size with compression factor 0, ContrastFromSource
            // cleared and the filename extension changed to png.
            if (ImageData == null) return null;
            if (PixelByteDepth != 1) return null;

            LxImage newImage = Copy(false);
            newImage.PixelByteDepth = 2;
            newImage.ContrastFromSource = null;
            newImage.ImageFileCompressionFactor = 0;
            newImage.ImageFilename = Path.ChangeExtension(newImage.ImageFilename, "png");

            newImage.ImageData = new ushort[ImageWidth * ImageHeight];                                      // allocate +
            // Each byte b becomes Start * MaxIntensity + b * (End - Start) * 256, truncated.
            // Without a stored range this is b * 256, so 200 becomes 51200; with a range of
            // 0.1..0.6 each code step is 128.
            double minIntensity = ContrastFromSource != null ? ContrastFromSource.Start * newImage.MaxIntensity : 0.0;
            double   multiplier = ContrastFromSource != null ? (ContrastFromSource.End - ContrastFromSource.Start) * 256.0 : 256.0;

            int numberOfPixel = ImageWidth * ImageHeight;
            for (int i = 0; i < numberOfPixel; i++)
            {
                ((ushort[])newImage.ImageData)[i] = (ushort)(minIntensity + ((byte[])ImageData)[i] * multiplier);
            }

            return newImage;
        }

        public Point2D GetMassCenter(Box2D roi, int threshold)
        {
            LxImage src = this;
            // With a ROI the centroid is computed on a cropped copy, so the coordinates are
            // relative to the ROI origin. A ROI outside the image, or a color image, yields null.
            if (roi != null) src = ImageFromROI((int)roi.Origin.X, (int)roi.Origin.Y, (int)roi.XSize, (int)roi.YSize);
            if (src == null) return null;
            if (src.IsColorImage) return null;

            double sum_intensity = 0;
            double sum_x = 0;
            double sum_y = 0;
            double num_pixel = 0;

            object image = src.ImageData;
            int offset = 0;


            for (int y = 0; y < src.ImageHeight; y++)
            {
                for (int x = 0; x < src.ImageWidth; x++, offset++)
                {
                    int intensity = 0;

                    if (src.PixelByteDepth == 1)
                    {
                        byte[] img = (byte[])image;
                        intensity = img[offset];
                    }
                    else
                    {
                        ushort[] img = (ushort[])image;
                        intensity = img[offset];
                    }

                    // Pixels below threshold weigh zero and the rest weigh their intensity.
                    // num_pixel and sum_intensity accumulate the same total, so both axes divide
                    // by the summed weight: weight 10 at x = 1 and weight 30 at x = 3 give x = (10
                    // + 90) / 40 = 2.5.
                    if (intensity < threshold) intensity = 0;
                    sum_x += intensity * x;
                    sum_y += intensity * y;

                    num_pixel += intensity;

                    sum_intensity += intensity;
                }
            }

            // When no pixel contributes weight, null is returned instead of dividing by zero.
            if (num_pixel > 0 && sum_intensity > 0) return new Point2D(sum_x / num_pixel, sum_y / sum_intensity);

            return null;
        }

        public void DrawPoint(int x, int y, int intensity, int r, int g, int b, bool smooth)
        {
            // Points outside the image are ignored. With smooth, the four edge neighbours get 40
            // percent of each value (intensity 200 becomes 80), and drawSinglePoint skips any
            // neighbour off the image. Mono images use intensity, color images r, g and b.
            if (ImageData == null) return;

            if (x >= 0 && x < ImageWidth && y >= 0 && y < ImageHeight)
            {
                drawSinglePoint(x, y, intensity, r, g, b);

                if (smooth)
                {
                    intensity = (int)(intensity * 0.4);
                    r = (int)(r * 0.4);
                    g = (int)(g * 0.4);
                    b = (int)(b * 0.4);

                    drawSinglePoint(x, y - 1, intensity, r, g, b);
                    drawSinglePoint(x, y + 1, intensity, r, g, b);
                    drawSinglePoint(x - 1, y, intensity, r, g, b);
                    drawSinglePoint(x + 1, y, intensity, r, g, b);
                }
            }
        }

        public bool DrawLine(Line2D line, int intensity, int r, int g, int b, bool smooth)
        {
            // With smooth, the line is drawn first with neighbour halos and then again without
            // them, so full-value centre pixels end up on top of the halos laid down by adjacent
            // points. The return value comes from the last pass.
            bool drawnNormal = drawIncompleteLine(line, intensity, r, g, b, smooth);
            if (smooth)  drawnNormal = drawIncompleteLine(line, intensity, r, g, b, false);
            return drawnNormal;
        }

        // This function assumes this and src_image sizes are the same
        public LxImage Subtract(LxImage src_image)
        {
            // A null operand returns this same instance, not a copy. Otherwise both images must
            // pass IsSameFormat and be mono; subtraction is per pixel, and negative results are
            // clamped to 0, so 50 - 80 gives 0.
            if (src_image == null) return this;                                      // just return this image
            if (!IsSameFormat(src_image)) return null;
            if (src_image.IsColorImage) return null;

            LxImage result = Copy(false);

            int numberOfPixel = ImageWidth * ImageHeight;

            double d;

            if (PixelByteDepth == 1)
            {
                byte[] src      = (byte[])ImageData;
                byte[] src_diff = (byte[])src_image.ImageData;
                byte[] dst      = (byte[])result.ImageData;

                for (int i = 0; i < numberOfPixel; i++)
                {
                    d = src[i] - src_diff[i];
                    if (d < 0) dst[i] = 0;
                    else       dst[i] = (byte)d;
                }

                result.ImageData = dst;
            }
            else
            {
                ushort[] src      = (ushort[])ImageData;
                ushort[] src_diff = (ushort[])src_image.ImageData;
                ushort[] dst      = (ushort[])result.ImageData;

                for (int i = 0; i < numberOfPixel; i++)
                {
                    d = src[i] - src_diff[i];
                    if (d < 0) dst[i] = 0;
                    else       dst[i] = (ushort)d;
                }

                result.ImageData = dst;
            }

            return result;
        }

        public LxImage SquareRoot()
        {
            // Takes the per-pixel square root, truncated, so 255 becomes 15 and 65535 becomes 255
            // at the same depth. Color images throw here rather than returning null.
            if (IsColorImage) throw new Exception("Square Root of Color Images is not supported.");

            LxImage result = Copy(false);

            int numberOfPixel = ImageWidth * ImageHeight;

            for (int i = 0; i < numberOfPixel; i++)
            {
                if (result.PixelByteDepth == 1)
                {
                    ((byte[])result.ImageData)[i] = (byte)(Math.Pow(((byte[])ImageData)[i], 0.5));
                }
                else
                {
                    ((ushort[])result.ImageData)[i] = (ushort)(Math.Pow(((ushort[])ImageData)[i], 0.5));
                }
            }

            return result;            
        }

        public LxImage Invert()
        {
            // Mirrors each value within the full range of its depth: 10 becomes 245 at 8 bits and
            // 65525 at 16 bits. Color images return null.
            if (IsColorImage) return null;

            LxImage new_image = Copy(false);

            int n = ImageWidth * ImageHeight;
            if (PixelByteDepth == 1)
            {
                byte[] dest = (byte[])new_image.ImageData;
                byte[] src = (byte[])ImageData;

                for (int i = 0; i < n; i++)
                {
                    dest[i] = (byte)(255 - src[i]);
                }
                new_image.ImageData = dest;
            }
            else
            {
                ushort[] dest = (ushort[])new_image.ImageData;
                ushort[] src  = (ushort[])ImageData;

                for (int i = 0; i < n; i++)
                {
                    dest[i] = (ushort)(65535 - src[i]);
                }
                new_image.ImageData = dest;
            }

            return new_image;
        }

        public bool RawDataCanBeCompressedInRealTime()
        {
            // An image without ChannelInfo counts as compressible; otherwise only the four listed
            // scan types do.
            if (ChannelInfo == null) return true;

            return ChannelInfo.ChannelScanType == ScanType.CoreFiducialScan ||
                ChannelInfo.ChannelScanType == ScanType.CoreMagnetScan ||
                ChannelInfo.ChannelScanType == ScanType.PreChannelScan ||
                ChannelInfo.ChannelScanType == ScanType.ResumeChannelScan;
        }

        public static Range GetAutoContrastMinMax(ImagingModeName name, bool isFullImage = true)
        {
            // Returns histogram fractions for CalculateMaxMinIntensities: Start is the share of
            // darkest pixels allowed below the low limit, and End the cumulative share below the
            // high limit. Partial images (isFullImage false) use a smaller Start.
            if (name == ImagingModeName.RedFluorescence)
            {
                double min_percent = isFullImage ? 0.5 : 0.2;
                return new Range(min_percent, 0.995);
            }
            else if (name == ImagingModeName.GreenFluorescence)
            {
                double min_percent = isFullImage ? 0.5 : 0.2;
                return new Range(min_percent, 0.999);
            }
            else
            {
                double min_percent = isFullImage ? 0.05 : 0.02;
                return new Range(min_percent, 0.95);
            }
        }

        // static
        public static Bitmap GetFusedImageBitmap(LxImage bfImage, Range bfRange, LxImage greenImage, Range greenRange, LxImage redImage, Range redRange)
        {
            // Returns null when no input has pixel data, when present inputs differ in size, or
            // when an automatic range cannot be computed. Each present input gets a display
            // window: an explicit range converted into its own codes, else an automatic percentile
            // window if any input is 16-bit, else 0..MaxIntensity.
            if (bfImage == null && greenImage == null && redImage == null) return null;
            if ((bfImage == null || bfImage.ImageData == null) && (greenImage == null  || greenImage.ImageData == null) && (redImage == null || redImage.ImageData == null)) return null;

            // A single 16-bit input is enough to switch every channel without an explicit range to
            // automatic percentile windows.
            bool keepContrast = (bfImage?.PixelByteDepth == 2) || (greenImage?.PixelByteDepth == 2) || (redImage?.PixelByteDepth == 2);

            int width = -1;
            int height = -1;

            int bfMin = 0;
            int bfMax = bfImage != null ? bfImage.MaxIntensity : 0;

            bool foundRanges = true;

            if (bfImage != null)
            {
                if (bfRange != null)
                {
                    double minRatio = bfImage.ContrastFromSource != null ? bfImage.ContrastFromSource.Start : 0.0;
                    double maxRatio = bfImage.ContrastFromSource != null ? bfImage.ContrastFromSource.End   : 1.0;

                    // The requested display range is re-expressed in this image's own codes,
                    // taking into account the contrast already baked in when it was stored. For
                    // example, with MaxIntensity 255, a stored range of 0.1..1.0 and a requested
                    // Start of 0.2, the lower limit becomes 28.
                    bfMin = (int)(bfImage.MaxIntensity * (bfRange.Start - minRatio) / (maxRatio - minRatio));
                    // For example, with a stored range of 0..0.5 and a requested End of 0.4, the upper
                    // limit is 255*0.4/0.5 = 204.
                    bfMax = (int)(bfImage.MaxIntensity * (bfRange.End - minRatio) / (maxRatio - minRatio));

                }
                else if (keepContrast)
                {
                    Range maxMin = GetAutoContrastMinMax(ImagingModeName.Brightfield);
                    // Assigned directly because brightfield is evaluated first; the green and red
                    // channels combine with &= so that any failure persists.
                    foundRanges = bfImage.CalculateMaxMinIntensities(maxMin.Start, maxMin.End, null, ref bfMin, ref bfMax);
                }

                width = bfImage.ImageWidth;
                height = bfImage.ImageHeight;
            }

            int greenMin = 0;
            int greenMax = greenImage != null ? greenImage.MaxIntensity : 0;

            if (greenImage != null)
            {
                if (greenRange != null)
                {
                    double minRatio = greenImage.ContrastFromSource != null ? greenImage.ContrastFromSource.Start : 0.0;
                    double maxRatio = greenImage.ContrastFromSource != null ? greenImage.ContrastFromSource.End   : 1.0;

                    greenMin = (int)(greenImage.MaxIntensity * (greenRange.Start - minRatio) / (maxRatio - minRatio));
                    greenMax = (int)(greenImage.MaxIntensity * (greenRange.End - minRatio) / (maxRatio - minRatio));
                }
                else if (keepContrast)
                {
                    Range maxMin = GetAutoContrastMinMax(ImagingModeName.GreenFluorescence);
                    foundRanges &= greenImage.CalculateMaxMinIntensities(maxMin.Start, maxMin.End, null, ref greenMin, ref greenMax);
                }

                // The first present image fixes the output size, and any later image of another
                // size makes the whole call return null.
                if (width == -1)
                {
                    width = greenImage.ImageWidth;
                    height = greenImage.ImageHeight;
                }
                else if (width != greenImage.ImageWidth || height != greenImage.ImageHeight)
                {
                    foundRanges = false;
                }
            }

            int redMin = 0;
            int redMax = redImage != null ? redImage.MaxIntensity : 0;

            if (redImage != null)
            {
                if (redRange != null)
                {
                    double minRatio = redImage.ContrastFromSource != null ? redImage.ContrastFromSource.Start : 0.0;
                    double maxRatio = redImage.ContrastFromSource != null ? redImage.ContrastFromSource.End   : 1.0;

                    redMin = (int)(redImage.MaxIntensity * (redRange.Start - minRatio) / (maxRatio - minRatio));
                    redMax = (int)(redImage.MaxIntensity * (redRange.End - minRatio) / (maxRatio - minRatio));
                }
                else if (keepContrast)
                {
                    Range maxMin = GetAutoContrastMinMax(ImagingModeName.RedFluorescence);
                    foundRanges &= redImage.CalculateMaxMinIntensities(maxMin.Start, maxMin.End, null, ref redMin, ref redMax);
                }

                if (width == -1)
                {
                    width = redImage.ImageWidth;
                    height = redImage.ImageHeight;
                }
                else if (width != redImage.ImageWidth || height != redImage.ImageHeight)
                {
                    foundRanges = false;
                }
            }

            if (foundRanges == false) return null;

            // These are ceilings for each tone's display values: brightfield tops out at 180, or
            // 128 when a fluorescence image is present, and the fluorescence tones at 150, or 255
            // when there is no brightfield image.
            double r_tone_max_byte_val = 180;
            double g_tone_max_byte_val = 150;
            double b_tone_max_byte_val = 150;

            if (greenImage != null || redImage != null) r_tone_max_byte_val = 128;   // reduce redtone if g or b tone are used

            if (bfImage == null) // bfImage == nulll if rendering composite image ; rendering channel image, blue tone is not used at all.
            {
                g_tone_max_byte_val = 255;
                b_tone_max_byte_val = 255;
            }

            LxImage fused = new LxImage(width, height, 1, true);
            byte[] colorComposite = (byte[])fused.ImageData;

            Array.Clear(colorComposite, 0, colorComposite.Length);

            // Order matters. Brightfield goes first as gray, writing channel 0 plus its value into
            // all three channels, so it must land in the cleared buffer before green is added to
            // channel 1 and red to channel 2. All additions saturate at 255.
            if (bfImage != null)
            {
                if (bfImage.PixelByteDepth == 1)
                {
                    byte[] bf_image = (byte[])bfImage.ImageData;
                    AddToColor(bf_image, colorComposite, width * height, r_tone_max_byte_val, bfMin, bfMax, -1);
                }
                else
                {
                    ushort[] bf_image = (ushort[])bfImage.ImageData;
                    AddToColor(bf_image, colorComposite, width * height, r_tone_max_byte_val, bfMin, bfMax, -1);
                }
            }

            if (greenImage != null)
            {
                if (greenImage.PixelByteDepth == 1)
                {
                    byte[] green_image = (byte[])greenImage.ImageData;
                    AddToColor(green_image, colorComposite, width * height, g_tone_max_byte_val, greenMin, greenMax, 1);
                }
                else
                {
                    ushort[] green_image = (ushort[])greenImage.ImageData;
                    AddToColor(green_image, colorComposite, width * height, g_tone_max_byte_val, greenMin, greenMax, 1);
                }
            }

            if (redImage != null)
            {
                if (redImage.PixelByteDepth == 1)
                {
                    byte[] red_image = (byte[])redImage.ImageData;
                    AddToColor(red_image, colorComposite, width * height, b_tone_max_byte_val, redMin, redMax, 2);
                }
                else
                {
                    ushort[] red_image = (ushort[])redImage.ImageData;
                    AddToColor(red_image, colorComposite, width * height, b_tone_max_byte_val, redMin, redMax, 2);
                }
            }

            return fused.ToBitmap();
        }

        public static Mat LxImageToCvImage(LxImage image)
        {
            // The Mat gets 8U for depth 1 and 16U otherwise, with NumberOfColorChannels channels,
            // and is filled from the flat pixel array. Any exception during creation or filling is
            // caught and reported as a null result.
            Mat dest = null;
            try
            {
                Emgu.CV.CvEnum.DepthType depth = Emgu.CV.CvEnum.DepthType.Cv8U;
                if (image.PixelByteDepth == 2) depth = Emgu.CV.CvEnum.DepthType.Cv16U;
                dest = new Mat(image.ImageHeight, image.ImageWidth, depth, image.NumberOfColorChannels);
                if (image.PixelByteDepth == 1) dest.SetTo((byte[])image.ImageData);
                else                           dest.SetTo((ushort[])image.ImageData);
            }
            catch
            {
                dest = null;
            }
            return dest;
        }

        public static Mat LxImageToCvImage(LxImage image, Emgu.CV.CvEnum.DepthType depth)
        {
            Mat dest = null;
            double scale = 0.0;
            try
            {
                Emgu.CV.CvEnum.DepthType src_depth = Emgu.CV.CvEnum.DepthType.Cv8U;
                if (image.PixelByteDepth == 2) src_depth = Emgu.CV.CvEnum.DepthType.Cv16U;

                dest = new Mat(image.ImageHeight, image.ImageWidth, src_depth, image.NumberOfColorChannels);

                // The Mat is first filled at the image's own depth and then converted in place
                // with a scale that moves between 8 and 16 bits: 1/256 turns 51200 into 200 and
                // 256 turns 200 into 51200. Equal depths or any other target use 1.
                if (depth == Emgu.CV.CvEnum.DepthType.Cv8U && src_depth == Emgu.CV.CvEnum.DepthType.Cv16U) scale = 1.0 / 256.0;
                else if (depth == Emgu.CV.CvEnum.DepthType.Cv16U && src_depth == Emgu.CV.CvEnum.DepthType.Cv8U) scale = 256.0;
                else scale = 1.0;

                if (image.PixelByteDepth == 1) dest.SetTo((byte[])image.ImageData);
                else dest.SetTo((ushort[])image.ImageData);

                dest.ConvertTo(dest, depth, scale);
            }
            catch
            {
                dest = null;
            }
            return dest;
        }

        public static LxImage CvImageToLxImage(Mat cvimage)
        {
            LxImage dest = null;

            try
            {
                // Only 8U and 16U Mats are accepted, and others return null. More than one channel
                // makes a color image, whose buffer the constructor sizes for three channels
                // before CopyTo fills it; any exception yields null.
                if (cvimage.Depth != Emgu.CV.CvEnum.DepthType.Cv16U && cvimage.Depth != Emgu.CV.CvEnum.DepthType.Cv8U) return null;

                int depth = 1;
                if (cvimage.Depth == Emgu.CV.CvEnum.DepthType.Cv16U) depth = 2;

                dest = new LxImage(cvimage.Width, cvimage.Height, depth, cvimage.NumberOfChannels > 1);

                switch (cvimage.Depth)
                {
                    case Emgu.CV.CvEnum.DepthType.Cv16U:
                        cvimage.CopyTo((ushort[])dest.ImageData);
                        break;
                    default:
                        cvimage.CopyTo((byte[])dest.ImageData);
                        break;
                }
            }
            catch
            {
                dest = null;
            }

            return dest;
        }

        public static LxImage MergeImageVertically(LxImage image1, LxImage image2, double[] weights)
        {
            // Blends two mono images of the same format row by row: weights[j] is image1's share
            // in row j and 1 - weights[j] is image2's, so weight 0.25 with values 200 and 100
            // gives 125. The weights array must have one entry per row; otherwise the result is
            // null.
            if (image1 == null || image2 == null || weights == null) return null;
            if (!image1.IsSameFormat(image2) || weights.Length != image1.ImageHeight) return null;

            if (image1.IsColorImage) return null;

            LxImage newImage = image1.Copy(false);
            // Fresh buffer for the result; every element is overwritten below.
            newImage.CreateImageData(-1);

            for (int j = 0; j < image1.ImageHeight; j++)
            {
                int index = j * image1.ImageWidth;

                if (image1.PixelByteDepth == 1)
                {
                    byte[] dst  = (byte[])newImage.ImageData;
                    byte[] src1 = (byte[])image1.ImageData;
                    byte[] src2 = (byte[])image2.ImageData;
                    for (int i = 0; i < image1.ImageWidth; i++, index++)
                        dst[index] = (byte)(weights[j] * src1[index] + (1.0 - weights[j]) * src2[index]);
                }
                else
                {
                    ushort[] dst  = (ushort[])newImage.ImageData;
                    ushort[] src1 = (ushort[])image1.ImageData;
                    ushort[] src2 = (ushort[])image2.ImageData;
                    for (int i = 0; i < image1.ImageWidth; i++, index++)
                        dst[index] = (ushort)(weights[j] * src1[index] + (1.0 - weights[j]) * src2[index]);
                }
            }

            return newImage;
        }

        public static DateTimeOffset? GetFirstCaptureTime(List<LxImage> images)
        {
            DateTimeOffset? result = null;
            if (images == null || images.Count < 1) return result;

            // Starts from the first image and keeps any earlier time, so the result is the
            // minimum; a null or empty list gives null.
            result = images[0].CaptureTime;
            foreach (LxImage image in images)
            {
                TimeSpan duration = image.CaptureTime - result.Value;
                if (duration.TotalSeconds < 0) result = image.CaptureTime;
            }
            return result;
        }

        public static LxImage CreateImageFromCorrectionData(string filename, int width, int height)
        {
            // Builds a 16-bit mono image from a file of doubles that must hold exactly
            // width*height values; otherwise it throws. Values are scaled so the largest becomes
            // 65535: with a maximum of 2.0, a value of 1.0 becomes 32767.
            LxImage image = new LxImage(width, height, 2, false);

            double[] doubleArray = Utility.ReadDoubleArrayFromFile(filename);

            if (doubleArray == null || doubleArray.Length != width * height) throw new Exception("Incorrect correction file.");

            double dMax = doubleArray.Max();

            ushort[] imageData = (ushort[])image.ImageData;
            for (int i = 0; i < doubleArray.Length; i++)
            {
                imageData[i] = (ushort)(doubleArray[i] * 65535 / dMax);
            }

            return image;
        }

        private void ImageFromCamera(CameraImage cameraImage, bool copy_data)
        {
            // Metadata is always copied by value; copy_data decides only whether the pixel array
            // and the two strings are duplicated. In the shallow case this image and the camera
            // image share one array, so writing pixels through either changes both.
            IsColorImage   = cameraImage.IsColorImage;
            NumberOfColorChannels = cameraImage.NumberOfColorChannels;
            PixelByteDepth = cameraImage.PixelByteDepth;
            ImageWidth     = cameraImage.ImageWidth;
            ImageHeight    = cameraImage.ImageHeight;
            ExposureTime   = cameraImage.ExposureTime;
            CaptureTime    = cameraImage.CaptureTime;
            Result         = cameraImage.Result;
            ImageData      = cameraImage.ImageData;

            // Deep Copy
            if (copy_data)
            {
                CameraModel   = cameraImage.CameraModel != null ? string.Copy(cameraImage.CameraModel) : null;
                ImageFilename = cameraImage.ImageFilename != null ? string.Copy(cameraImage.ImageFilename) : null;

                ImageData = null;
                if (PixelByteDepth == 1)
                {
                    int n = ((byte[])cameraImage.ImageData).Length;
                    byte[] value = new byte[n];
                    Array.Copy((byte[])cameraImage.ImageData, value, n);
                    ImageData = value;
                }
                else if (PixelByteDepth == 2)
                {
                    int n = ((ushort[])cameraImage.ImageData).Length;
                    ushort[] value = new ushort[n];
                    Array.Copy((ushort[])cameraImage.ImageData, value, n);
                    ImageData = value;
                }
            }
            else // Shallow Copy
            {
                CameraModel   = cameraImage.CameraModel;
                ImageFilename = cameraImage.ImageFilename;
                ImageData     = cameraImage.ImageData; 
            }
        }

        private static void AddToColor(byte[] src, byte[] dest, int image_size, double max_display_val, int min_intensity, int max_intensity, int color_index)
        {
            int val;
            byte val_b;

            // A lookup table maps every possible source code once, so the per-pixel loop is a
            // table read plus a saturating add. Entry i is round((i - min) * max_display_val /
            // (max - min)), clamped to 0..255: with min 20, max 220 and ceiling 150, code 120 maps
            // to 75.
            int num_entry = 256;
            byte[] intensity = new byte[num_entry];

            for (int i = 0; i < num_entry; i++)
            {
                val = (int)(0.5 + (i - min_intensity) * max_display_val / (max_intensity - min_intensity));
                if (val < 0) val_b = 0;
                else if (val > 255) val_b = 255;
                else val_b = (byte)val;

                intensity[i] = val_b;
            }

            // if color_index is -1, target image has grayscale sacle, it's linked if one image is present
            if (color_index == -1)
            {
                // A color_index of -1 writes gray: the sum of channel 0 and the table value is
                // stored in all three channels. An index of 0 to 2 adds into that channel alone,
                // stepping three bytes per pixel.
                for (int i_d = 0, i = 0; i < image_size; i++, i_d += 3)
                {
                    val = dest[i_d] + intensity[(int)src[i]];
                    if (val > 255) val_b = 255; else val_b = (byte)val;
                    dest[i_d] = val_b; dest[i_d + 1] = val_b; dest[i_d + 2] = val_b;
                }
            }
            else // different colors are used per image ; no linking
            {
                for (int i_d = color_index, i = 0; i < image_size; i++, i_d += 3)
                {
                    val = dest[i_d] + intensity[(int)src[i]];
                    if (val > 255) val_b = 255; else val_b = (byte)val;
                    dest[i_d] = val_b;
                }
            }
        }

        private static void AddToColor(ushort[] src, byte[] dest, int image_size, double max_display_val, int min_intensity, int max_intensity, int color_index)
        {
            int val;
            byte val_b;

            // Works like the byte version, with a 65536-entry table covering every 16-bit code;
            // with min 100, max 1100 and ceiling 150, code 600 maps to 75.
            int num_entry = 65536;
            byte[] intensity = new byte[num_entry];

            for (int i = 0; i < num_entry; i++)
            {
                val = (int)(0.5 + (i - min_intensity) * max_display_val / (max_intensity - min_intensity));
                if (val < 0) val_b = 0;
                else if (val > 255) val_b = 255;
                else val_b = (byte)val;

                intensity[i] = val_b;
            }

            // if color_index is -1, target image has grayscale sacle, it's linked if one image is present
            if (color_index == -1)
            {
                for (int i_d = 0, i = 0; i < image_size; i++, i_d += 3)
                {
                    val = dest[i_d] + intensity[(int)src[i]];
                    if (val > 255) val_b = 255; else val_b = (byte)val;
                    dest[i_d] = val_b; dest[i_d + 1] = val_b; dest[i_d + 2] = val_b;
                }
            }
            else // different colors are used per image ; no linking
            {
                for (int i_d = color_index, i = 0; i < image_size; i++, i_d += 3)
                {
                    val = dest[i_d] + intensity[(int)src[i]];
                    if (val > 255) val_b = 255; else val_b = (byte)val;
                    dest[i_d] = val_b;
                }
            }
        }

        private T[] Subsample<T>(T[] array, int width, int height, int new_width, int new_height, int subsample)
        {
            T[] dest = null;

            // n is the number of interleaved elements per pixel, derived from the array length.
            // Each output pixel takes the top-left pixel of its subsample-by-subsample block
            // without averaging, so with subsample 4, output (2, 1) reads source (8, 4).
            int n = array.Length / (width * height);

            dest = new T[n * new_width * new_height];

            // Copy array to dest
            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < new_height; j++)
                {
                    for (int k = 0; k < new_width; k++)
                    {
                        int dest_index = j * new_width * n + k * n + i;
                        int src_index = j * width * subsample * n + k * n * subsample + i;
                        dest[dest_index] = array[src_index];
                    }
                }
            }

            return dest;
        }

        private T[] ConvertToColor<T>(T[] array, int numColorChannel)
        {
            int nCount = array.Length * numColorChannel;
            T[] image_data = new T[nCount];

            // Element i takes source value i / numColorChannel, so each mono value is repeated
            // across the channels of one interleaved pixel.
            for (int i = 0; i < nCount; i++) image_data[i] = array[i / numColorChannel];

            return image_data;
        }

        private byte[] ConvertToMono(byte[] array, int numColorChannel)
        {
            int nCount = array.Length / numColorChannel;
            byte[] image_data = new byte[nCount];

            // Averages channels 0 to 2 with integer division and ignores any further channels. The
            // sum is computed as int, so it cannot overflow before the division.
            for (int i = 0; i < nCount; i++) image_data[i] = (byte)((array[i * numColorChannel] + array[i * numColorChannel + 1] + array[i * numColorChannel + 2]) / 3);

            return image_data;
        }

        private ushort[] ConvertToMono(ushort[] array, int numColorChannel)
        {
            int nCount = array.Length / numColorChannel;
            ushort[] image_data = new ushort[nCount];

            // The three ushort values are summed as int, so three times 65535 fits before dividing
            // by 3.
            for (int i = 0; i < nCount; i++) image_data[i] = (ushort)((array[i * numColorChannel] + array[i * numColorChannel + 1] + array[i * numColorChannel + 2]) / 3);

            return image_data;
        }

        private byte[] ConvertDepth(ushort[] array)
        {
            int nCount = array.Length;
            byte[] image_data = new byte[nCount];
            // Keeps the high byte: 51200 becomes 200, and anything below 256 becomes 0.
            for (int i = 0; i < nCount; i++) image_data[i] = (byte)(array[i] >> 8);
            return image_data;
        }

        private ushort[] ConvertDepth(byte[] array)
        {
            int nCount = array.Length;
            ushort[] image_data = new ushort[nCount];
            // Moves the value into the high byte with a zero low byte: 200 becomes 51200.
            for (int i = 0; i < nCount; i++) image_data[i] = (ushort)(array[i] << 8);
            return image_data;
        }

        // Shift imaging offsets, channel positions accordingly when generating child image.
        private void UpdateChannelInfoAndImagingModes(int x_offset, int y_offset, int subsample)
        {
            // Offsets are subtracted before dividing, so positions first become relative to the
            // child's origin and are then scaled: a TopChannelPosition of 400 with y_offset 100
            // becomes 300 in a ROI, and 400 with subsample 2 becomes 200. Channel and magnet
            // positions use only y_offset.
            if (ChannelInfo != null)
            {
                ChannelInfo.BottomChannelPosition -= y_offset;
                ChannelInfo.TopChannelPosition -= y_offset;
                ChannelInfo.BottomMagnetPosition -= y_offset;
                ChannelInfo.TopMagnetPosition -= y_offset;

                ChannelInfo.BottomChannelPosition /= subsample;
                ChannelInfo.TopChannelPosition /= subsample;
                ChannelInfo.BottomMagnetPosition /= subsample;
                ChannelInfo.TopMagnetPosition /= subsample;
            }

            if (CaptureMode != null)
            {
                // Pixel resolution is multiplied by subsample, while the imaging offsets are
                // shifted and divided in the same order as the channel positions.
                CaptureMode.PixelResolution.X *= subsample;
                CaptureMode.PixelResolution.Y *= subsample;

                CaptureMode.BottomImagingOffset.X -= x_offset;
                CaptureMode.BottomImagingOffset.Y -= y_offset;
                CaptureMode.BottomImagingOffset.X /= subsample;
                CaptureMode.BottomImagingOffset.Y /= subsample;

                CaptureMode.PeriscopeImagingOffset.X -= x_offset;
                CaptureMode.PeriscopeImagingOffset.Y -= y_offset;
                CaptureMode.PeriscopeImagingOffset.X /= subsample;
                CaptureMode.PeriscopeImagingOffset.Y /= subsample;
            }
        }

        private bool CalculateMaxMinIntensities(double minPixelPercent, double maxPixelPercent, Box2D roi, ref int minIntensity, ref int maxIntensity)
        {
            int numberOfPixel = ImageWidth * ImageHeight;

            // Both limits start at -1, so a failed call (color image, no data or no pixels) hands
            // back -1 for each.
            minIntensity = -1;
            maxIntensity = -1;

            if (IsColorImage || ImageData == null || numberOfPixel <= 0) return false;

            // There is one histogram bin per possible code: 256 for 8-bit and 65536 for 16-bit.
            int numOfEntry = PixelByteDepth == 2 ? 65536 : 256;

            int[] histoArray = new int[numOfEntry];

            Array.Clear(histoArray, 0, histoArray.Length);

            int x1 = 0;
            int x2 = ImageWidth - 1;
            int y1 = 0;
            int y2 = ImageHeight - 1;

            // A ROI narrows the histogram to its inclusive pixel rectangle.
            if (roi != null)
            {
                x1 = (int)roi.Origin.X;
                x2 = (int)(roi.Origin.X + roi.XSize - 1);
                y1 = (int)roi.Origin.Y;
                y2 = (int)(roi.Origin.Y + roi.YSize - 1);
            }

            if (PixelByteDepth == 1)
            {
                byte[] src = (byte[])ImageData;

                for (int i = x1; i <= x2; i++)
                {
                    for (int j = y1; j <= y2; j++)
                    {
                        int index = i + j * ImageWidth;
                        histoArray[src[index]]++;
                    }
                }
            }
            else
            {
                ushort[] src = (ushort[])ImageData;

                for (int i = x1; i <= x2; i++)
                {
                    for (int j = y1; j <= y2; j++)
                    {
                        int index = i + j * ImageWidth;
                        histoArray[src[index]]++;
                    }
                }
            }

            // Both counts are fractions of the number of pixels that went into the histogram.
            int histoPixel = (x2 - x1 + 1) * (y2 - y1 + 1);
            // minCount is how many of the darkest pixels may fall below the low limit, and
            // maxCount how many may fall above the high limit; with 1000 pixels and the defaults
            // 0.01 and 0.99, both are 10.
            int minCount = (int)(minPixelPercent * histoPixel);
            int maxCount = (int)((1.0 - maxPixelPercent) * histoPixel);

            int accumulatedCount = 0;

            minIntensity = 0;

#pragma warning disable
            // minIntensity ends at the last code whose cumulative count from 0 is still at most
            // minCount, or at 0 if code 0 alone exceeds it. Counts of 5, 3 and 4 at codes 0, 1 and
            // 2 with minCount 10 give cumulative 5, 8 and 12, and a limit of 1.
            for (int i = 0; i < numOfEntry; i++)
            {
                accumulatedCount += histoArray[i];
                if (accumulatedCount > minCount) break;
                minIntensity = i;
            }

            // The high scan starts one below the top code, so pixels at 255 or 65535 never count
            // toward the bright tail. maxIntensity is the lowest code whose cumulative count from
            // there upward stays within maxCount.
            maxIntensity = numOfEntry - 2;
            accumulatedCount = 0;
            for (int i = numOfEntry - 2; i >= 0; i--)
            {
                accumulatedCount += histoArray[i];
                if (accumulatedCount > maxCount) break;
                maxIntensity = i;
            }
#pragma warning restore

            return true;
        }

        private void drawSinglePoint(int x, int y, int intensity, int r, int g, int b)
        {
            // Writes one pixel and skips coordinates off the image. Color images take r, g and b
            // into three interleaved elements and mono images take intensity; values are cast to
            // the element type, so 300 stored in a byte becomes 44.
            if (x < 0 || x >= ImageWidth || y < 0 || y >= ImageHeight)
                return;

            if (IsColorImage && PixelByteDepth == 1)
            {
                ((byte[])ImageData)[x * 3 + y * ImageWidth * 3] = (byte)r;
                ((byte[])ImageData)[x * 3 + 1 + y * ImageWidth * 3] = (byte)g;
                ((byte[])ImageData)[x * 3 + 2 + y * ImageWidth * 3] = (byte)b;
            }
            else if (IsColorImage && PixelByteDepth == 2)
            {
                ((UInt16[])ImageData)[x * 3 + y * ImageWidth * 3] = (UInt16)r;
                ((UInt16[])ImageData)[x * 3 + 1 + y * ImageWidth * 3] = (UInt16)g;
                ((UInt16[])ImageData)[x * 3 + 2 + y * ImageWidth * 3] = (UInt16)b;
            }
            else if (!IsColorImage && PixelByteDepth == 1)
            {
                ((byte[])ImageData)[x + y * ImageWidth] = (byte)intensity;
            }
            else if (!IsColorImage && PixelByteDepth == 2)
            {
                ((UInt16[])ImageData)[x + y * ImageWidth] = (UInt16)intensity;
            }
        }

        private bool drawIncompleteLine(Line2D line, int intensity, int r, int g, int b, bool smooth)
        {

            if (line == null || line.A == null || line.B == null) return false;

            double dx;
            double dy;

            // dx is the x step per unit of rounded y, and dy the y step per unit of rounded x. A
            // degenerate axis leaves its step at double.MaxValue, so when both rounded endpoints
            // coincide neither branch runs and false is returned.
            dx = double.MaxValue;

            if (Math.Round(line.B.Y) != Math.Round(line.A.Y))
                dx = (line.B.X - line.A.X) / (Math.Round(line.B.Y) - Math.Round(line.A.Y));


            dy = double.MaxValue;

            if (Math.Round(line.B.X) != Math.Round(line.A.X))
                dy = (line.B.Y - line.A.Y) / (Math.Round(line.B.X) - Math.Round(line.A.X));

            bool drawnNormal = false;

            // Lines with |dx| at most 1 are stepped one row at a time along y, and the others one
            // column at a time along x, so consecutive points touch. For A (0, 0) and B (2, 10),
            // dx is 0.2 and 11 points are drawn at y 0 to 10.
            if (Math.Abs(dx) <= 1.0)
            {
                double x = line.A.X, y = line.A.Y;
                int yy = line.B.Y > line.A.Y ? 1 : -1;
                double y_end = line.B.Y;
                for (; ; )
                {
                    if (yy == 1 && y > y_end) break;
                    if (yy == -1 && y < y_end) break;

                    int int_x = (int)Math.Round(x);
                    int int_y = (int)Math.Round(y);

                    DrawPoint(int_x, int_y, intensity, r, g, b, smooth);

                    x += dx;
                    y += yy;
                }
                drawnNormal = true;
            }
            else if (Math.Abs(dy) <= 1.0)
            {
                double x = line.A.X, y = line.A.Y;
                int xx = line.B.X > line.A.X ? 1 : -1;
                double x_end = line.B.X;
                for (; ; )
                {
                    if (xx == 1 && x > x_end) break;
                    if (xx == -1 && x < x_end) break;

                    int int_x = (int)Math.Round(x);
                    int int_y = (int)Math.Round(y);

                    DrawPoint(int_x, int_y, intensity, r, g, b, smooth);
                    DrawPoint(int_x, int_y, intensity, r, g, b, false);
                    x += xx;
                    y += dy;
                }
                drawnNormal = true;
            }

            return drawnNormal;
        }
    }
}
