/*
 * Estimates a smooth background surface for an 8-bit or 16-bit grayscale image with a rolling-ball
 * method that works on a shrunk copy of the image. GetBackground runs a fixed sequence: optional
 * inversion, ShrinkImage (3×3 mean filter, then block minima), RollBall, InterpolateBackground,
 * ExtrapolateBackground, and inversion back. RollBall slides a precomputed ball cap under the
 * shrunk surface and writes the highest ball tops onto a sparse full-size grid. The two later
 * steps fill the pixels between grid points and then the border bands the grid does not reach. The
 * constructor sets Shrinkfactor, Patchwidth and the ball table Data once, and every later step
 * reads them.
 */
using System;
using Emgu.CV.CvEnum;
using BranoTro.Common;

namespace BranoTro.ImageProcessing
{
    public class RollingBall
    {
        /// <summary>
        /// Ball heights over a square (Patchwidth+1)×(Patchwidth+1) patch, stored row-major and
        /// measured in shrunk-image units; cells outside the ball's circle hold 0.
        /// </summary>
        byte[] Data;
        /// <summary>
        /// Shrinkfactor is both the block size used to shrink the image and the spacing, in
        /// full-resolution pixels, of the grid that RollBall writes; Patchwidth is the side of the
        /// ball patch minus one.
        /// </summary>
        int Patchwidth, Shrinkfactor;

        #region public functions
        /// <summary>
        /// Larger radii shrink the image more, which keeps the ball small in shrunk pixels; for
        /// example radius 50 falls in the 31–100 band, giving Shrinkfactor 4 and a 16 percent trim
        /// on each side.
        /// </summary>
        public RollingBall(int radius)
        {
            // A non-positive radius is rejected before any field is set.
            if (radius <= 0)
            {
                throw new Exception("Radius Value " + radius.ToString() + " is not supported.");
            }

            // Percentage of the ball diameter cut from each side, so only the central cap of the
            // ball is kept.
            int arcTrimPer;
            if (radius <= 10)
            {
                Shrinkfactor = 1;
                arcTrimPer = 12;
            }
            else if (radius <= 30)
            {
                Shrinkfactor = 2;
                arcTrimPer = 12;
            }
            else if (radius <= 100)
            {
                Shrinkfactor = 4;
                arcTrimPer = 16;
            }
            else
            {
                Shrinkfactor = 8;
                arcTrimPer = 20; // trim 20% of each side of ellipsoid.
            }

            // Must run after Shrinkfactor is chosen, because the ball is built at the shrunk
            // scale.
            BuildRollingBall(radius, arcTrimPer);
        }

        /// <summary>
        /// Returns a new image of the input's size holding the estimated background. The steps
        /// depend on this order: RollBall writes only grid pixels, InterpolateBackground fills
        /// between them, and ExtrapolateBackground then overwrites the border bands outside the
        /// grid.
        /// </summary>
        public LxImage GetBackground(LxImage image)
        {
            // The ball follows the low envelope of the intensities, so non-fluorescence images are
            // inverted to make that envelope track their bright levels.
            if (!image.CaptureMode.IsFluorescence) { image = image.Invert(); }
            LxImage small_image = ShrinkImage(image);
            // RollBall uses the full-size image only for its size, its depth and as the template
            // of the output; the ball is compared against the shrunk image.
            LxImage background_image = RollBall(image, small_image);
            background_image = InterpolateBackground(background_image);
            background_image = ExtrapolateBackground(background_image);
            if (!image.CaptureMode.IsFluorescence) { background_image = background_image.Invert();  }
            return background_image;
        }
        #endregion

        #region private functions
        /// <summary>
        /// Slides the ball patch over every position whose patch overlaps the valid shrunk region,
        /// and records at full-resolution grid points the highest ball top reached. bg is the
        /// ball's running height and carries over from one position to the next, so the scan order
        /// (row by row, left to right) matters. At each position the ball moves up or down by
        /// exactly the amount needed to touch the surface.
        /// </summary>
        private LxImage RollBall(LxImage image, LxImage small_image)
        {
            int width = image.ImageWidth;
            int height = image.ImageHeight;
            int swidth = small_image.ImageWidth;

            byte[] pShrinkage = Data;
            // RollBall only raises grid pixels in this image, so every other pixel keeps what
            // image.Copy(false) produced until the later steps overwrite it.
            LxImage background_image = image.Copy(false);
            int ss1, ss2, sx, sy;
            int rx, ry, row, min, bg, ballv, imv, bgindex;
            int offset;
            int psbgrow, pbgrow;

            // Valid shrunk coordinates leave out a one-pixel border of the shrunk image; for width
            // 1000 and Shrinkfactor 4 the shrunk width is 250 and x runs 1 to 248.
            int fmin_mx = 1;
            int fmax_mx = width / Shrinkfactor - 2;
            int fmin_my = 1;
            int fmax_my = height / Shrinkfactor - 2;
            // Half the patch side, used as the starting column of the write-back after the ball
            // has moved down.
            int mr = Patchwidth / 2;
            // Number of full-resolution elements in one shrunk row, that is Shrinkfactor full
            // rows; with width 1000 and Shrinkfactor 4 it is 4000.
            psbgrow = width * Shrinkfactor;
            // Current ball height; it starts at 0 and is never reset between positions.
            bg = 0;

            if (image.PixelByteDepth == 1)
            {
                byte[] input = (byte[])small_image.ImageData;
                byte[] output = (byte[])background_image.ImageData;
                // scan all shrunk-image pixels.
                for (int py = fmin_my; py <= fmax_my + Patchwidth; py++)
                {
                    // px and py mark the lower-right corner of the patch, which spans Patchwidth+1
                    // cells up and to the left. Running to fmax plus Patchwidth lets the patch
                    // slide fully past the right and bottom edges.
                    for (int px = fmin_mx; px <= fmax_mx + Patchwidth; px++)
                    {
                        // min starts at the largest 8-bit value, so the first valid cell sets it.
                        min = 255;
                        bgindex = 0;
                        for (ry = py-Patchwidth; ry <= py; ry++)
                        {
                            ss1 = (ry * swidth) + (px-Patchwidth);
                            for (rx = px-Patchwidth; rx <= px; rx++)
                            {
                                // Only cells inside the valid region count; bgindex and ss1 still
                                // advance for skipped cells, so they stay aligned with the ball
                                // table and the shrunk row.
                                if (rx >= fmin_mx && rx <= fmax_mx && ry >= fmin_my && ry <= fmax_my)
                                {
                                    sx = bgindex;
                                    sy = ss1;
                                    imv = input[sy] & 0xff;
                                    ballv = (pShrinkage[sx] & 0xff);
                                    // imv minus (bg + ballv) is the gap between surface and ball
                                    // at this cell. Its minimum over the patch is how far the ball
                                    // can rise (positive) or must sink (negative) to just touch
                                    // the surface. Example: with bg 10, cells (imv 40, ballv 12)
                                    // and (imv 25, ballv 9) give gaps 18 and 6, so min is 6 and bg
                                    // becomes 16, touching the second cell.
                                    if ((imv - (bg + ballv)) < min)
                                    {
                                        min = imv - (bg + ballv);
                                    }
                                }
                                bgindex++;
                                ss1++;
                            }
                            ss1 += (swidth - Patchwidth - 1);
                        }
                        // A zero gap means the ball already touches the surface, so its height
                        // stays the same.
                        if (min != 0)
                        {
                            bg += min;
                        }
                        // After a downward move, writing starts mr columns into the patch and
                        // leaves its left part unwritten for this position; otherwise the whole
                        // patch is written.
                        if (min < 0)
                        {
                            offset = mr;
                        }
                        else
                        {
                            offset = 0;
                        }
                        row = py - Patchwidth;
                        ry = 0;
                        bgindex = 0;
                        // Because fmin_my is 1, pbgrow equals row × Shrinkfactor × width, which is
                        // the start of full-resolution row row × Shrinkfactor.
                        pbgrow = (row - fmin_my + 1) * psbgrow;
                        while (ry <= Patchwidth)
                        {
                            rx = px - Patchwidth + offset;
                            ss1 = offset;
                            // Across one row, bgindex grows by offset plus the written cells,
                            // Patchwidth+1 in all, so it keeps pointing at the ball cell under
                            // column rx.
                            bgindex = bgindex + offset;
                            // ss2 is the index of grid pixel (row × Shrinkfactor, rx ×
                            // Shrinkfactor); for Shrinkfactor 4, row 3 and rx 5 in a 1000-wide
                            // image it is 12000 + 20 = 12020.
                            ss2 = pbgrow + ((rx - fmin_mx + 1) * Shrinkfactor);
                            while (ss1 <= Patchwidth)
                            {
                                // Cells outside the valid shrunk region are not written, which
                                // leaves the full-resolution border bands to
                                // ExtrapolateBackground.
                                if (rx >= fmin_mx && rx <= fmax_mx && row >= fmin_my && row <= fmax_my)
                                {
                                    sx = bgindex;
                                    sy = bg + (pShrinkage[sx] & 0xff);
                                    sx = ss2;
                                    // Each grid pixel keeps the highest ball top that covered it
                                    // over all positions, so the result is the upper envelope of
                                    // the ball's path.
                                    if (sy > (output[sx] & 0xff))
                                    {
                                        output[sx] = (byte)sy;
                                    }
                                }
                                bgindex++;
                                rx++;
                                ss1++;
                                // Consecutive patch cells map to grid pixels Shrinkfactor apart;
                                // InterpolateBackground fills the pixels between them.
                                ss2 += Shrinkfactor;
                            }
                            row++;
                            ry++;
                            pbgrow += psbgrow;
                        }
                    }
                }
                background_image.ImageData = output;
            }
            else
            {
                // Same steps as the 8-bit branch with 16-bit surface values; the ball heights are
                // still read from the byte table.
                ushort[] input = (ushort[])small_image.ImageData;
                ushort[] output = (ushort[])background_image.ImageData;
                // scan all shrunk-image pixels.
                for (int py = fmin_my; py <= fmax_my + Patchwidth; py++)
                {
                    for (int px = fmin_mx; px <= fmax_mx + Patchwidth; px++)
                    {
                        min = 65535;
                        bgindex = 0;
                        for (ry = py-Patchwidth; ry <= py; ry++)
                        {
                            ss1 = (ry*swidth) + (px-Patchwidth);
                            for (rx = px-Patchwidth; rx <= px; rx++)
                            {
                                if (rx >= fmin_mx && rx <= fmax_mx && ry >= fmin_my && ry <= fmax_my )
                                {
                                    sx = bgindex;
                                    sy = ss1;
                                    imv = input[sy] & 0xffff;
                                    ballv = (pShrinkage[sx]&0xff);
                                    if ((imv-(bg+ballv)) < min)
                                    {
                                        min = imv - (bg + ballv);
                                    }
                                }
                                bgindex++;
                                ss1++;
                            }
                            ss1 += (swidth-Patchwidth - 1);
                        }
                        if (min !=0 )
                        {
                            bg += min;
                        }
                        if (min < 0)
                        {
                            offset = mr;
                        }
                        else
                        {
                            offset = 0;
                        }
                        row = py - Patchwidth;
                        ry = 0;
                        bgindex = 0;
                        pbgrow = (row - fmin_my + 1) * psbgrow;
                        while (ry <= Patchwidth)
                        {
                            rx = px - Patchwidth + offset;
                            ss1 = offset;
                            bgindex = bgindex + offset;
                            ss2 = pbgrow + ((rx - fmin_mx + 1) * Shrinkfactor);
                            while (ss1 <= Patchwidth)
                            {
                                if (rx >=fmin_mx && rx <= fmax_mx && row >= fmin_my && row <= fmax_my)
                                {
                                    sx = bgindex;
                                    sy = bg + (pShrinkage[sx] & 0xff);
                                    sx = ss2;
                                    if (sy > (output[sx] & 0xffff))
                                    {
                                        output[sx] = (ushort)sy;
                                    }
                                }
                                bgindex++;
                                rx++;
                                ss1++;
                                ss2 += Shrinkfactor;
                            }
                            row++;
                            ry++;
                            pbgrow += psbgrow;
                        }
                    }
                }
                background_image.ImageData = output;
            }
            return background_image;
        }

        /// <summary>
        /// Fills the pixels between RollBall's grid points by linear interpolation, first along the
        /// current grid row and then down each column of the block just completed. Row 0, column 0
        /// and the columns past the last rolled grid column are never written by RollBall. The
        /// values built from them here are replaced later by ExtrapolateBackground.
        /// </summary>
        private LxImage InterpolateBackground(LxImage background_image)
        {
            int ind, xpos, deltaInd, delta, s;
            int y1, y2;

            // first interpolate in x direction (on every Step-th row).
            int width = background_image.ImageWidth;
            int height = background_image.ImageHeight;

            // With Shrinkfactor 1 every pixel is a grid point and the inner k loops do nothing.
            int Step = Shrinkfactor;
            int fmin_mx = 0;
            int fmax_mx = width / Step - 1;
            int fmin_my = 0;
            // py stops at height/Step minus 2, the last grid row RollBall wrote.
            int fmax_my = height / Step - 1;
            y1 = 0;

            if (background_image.PixelByteDepth == 1)
            {
                byte[] pBackground = (byte[])background_image.ImageData;

                // interpolate in x-direction.
                for (int py = 1; py <= fmax_my - fmin_my - 1; py++)
                {
                    xpos = 0;
                    // y1 and xpos advance by Step, so each pass handles the block whose
                    // lower-right corner is grid pixel (y1, xpos).
                    y1 += Step;
                    for (int px = 1; px <= fmax_mx - fmin_mx; px++)
                    {
                        xpos += Step;
                        ind = width * y1 + xpos;
                        deltaInd = ind - Step;
                        y2 = pBackground[ind] & 0xff;
                        s = pBackground[deltaInd] & 0xff;
                        for (int k = 1; k <= Step - 1; k++)
                        {
                            delta = ind - k;
                            // Pixel xpos-k moves from y2 toward s as k grows: with Step 4, s 10
                            // and y2 30, k = 1, 2, 3 give 25, 20, 15. Integer division truncates
                            // toward zero.
                            pBackground[delta] = (byte)(s + (Step - k) * (y2 - s) / Step);
                        }
                        // Depends on the horizontal fill just above, which supplies row y1 at
                        // these columns; row y1-Step was filled in the previous py pass, or is row
                        // 0 when py is 1.
                        for (int mx = 0; mx <= Step - 1; mx++)
                        {
                            deltaInd = (y1 - Step) * width + (xpos - mx);
                            ind = (y1) * width + (xpos - mx);
                            s = pBackground[deltaInd] & 0xff;
                            y2 = pBackground[ind] & 0xff;
                            delta = 0;
                            for (int k = 1; k <= Step - 1; k++)
                            {
                                // Each k steps up one row, so rows y1-1 up to y1-Step+1 of column
                                // xpos-mx are filled.
                                delta -= width;
                                deltaInd = ind + delta;
                                pBackground[deltaInd] = (byte)(s + (Step - k) * (y2 - s) / Step);
                            }
                        }
                    }
                }
                background_image.ImageData = pBackground;
            }
            else
            {
                // Same interpolation with 16-bit values.
                ushort[] pBackground = (ushort[])background_image.ImageData;

                // interpolate in x-direction.
                for (int py = 1; py <= fmax_my - fmin_my - 1; py++)
                {
                    xpos = 0;
                    y1 += Step;
                    for (int px = 1; px <= fmax_mx - fmin_mx; px++)
                    {
                        xpos += Step;
                        ind = width * y1 + xpos;
                        deltaInd = ind - Step;
                        y2 = pBackground[ind] & 0xffff;
                        s = pBackground[deltaInd] & 0xffff;
                        for (int k = 1; k <= Step - 1; k++)
                        {
                            delta = ind - k;
                            pBackground[delta] = (ushort)(s + (Step - k) * (y2 - s) / Step);
                        }
                        for (int mx = 0; mx <= Step - 1; mx++)
                        {
                            deltaInd = (y1 - Step) * width + xpos - mx;
                            ind = (y1) * width + xpos - mx;
                            s = pBackground[deltaInd] & 0xffff;
                            y2 = pBackground[ind] & 0xffff;
                            delta = 0;
                            for (int k = 1; k <= Step - 1; k++)
                            {
                                delta -= width;
                                deltaInd = ind + delta;
                                pBackground[deltaInd] = (ushort)(s + (Step - k) * (y2 - s) / Step);
                            }
                        }
                    }
                }
                background_image.ImageData = pBackground;
            }

            return background_image;
        }

        /// <summary>
        /// Overwrites the border bands outside the rolled grid by linear extrapolation from the two
        /// nearest inner pixels, clamping each result to the depth's range. The top and bottom
        /// bands are written first, for inner columns only. The left and right pass then runs over
        /// every row, including the bands just written, so it also sets the corners.
        /// </summary>
        private LxImage ExtrapolateBackground(LxImage background_image)
        {
            int x, y, x0, x1;
            int difference, difference2, value, s;

            int width = background_image.ImageWidth;
            int height = background_image.ImageHeight;

            int Step = Shrinkfactor;
            int fmin_mx = 0;
            int fmax_mx = width / Step - 1;
            int fmin_my = 0;
            int fmax_my = height / Step - 1;

            if (background_image.PixelByteDepth == 1)
            {
                byte[] pBackground = (byte[])background_image.ImageData;

                // upper part of the image.
                for (int mx = Step; mx <= Step * (fmax_mx - fmin_mx) - 1; mx++)
                {
                    // Rows Step-1 up to 0 continue the slope between rows Step and Step+1; with 20
                    // at row Step, 23 at row Step+1 and Step 4, rows 3, 2, 1, 0 get 17, 14, 11, 8.
                    x = Step * width + mx;
                    x0 = (Step + 1) * width + mx;
                    y = pBackground[x] & 0xff;
                    difference = (pBackground[x0] & 0xff) - y;
                    x1 = x;
                    value = y;
                    for (int k = 1; k <= Step; k++)
                    {
                        x1 -= width;
                        value -= difference;
                        // Clamping keeps the byte cast from wrapping extrapolated values below 0
                        // or above 255.
                        if (value < 0) pBackground[x1] = (byte)0;
                        else if (value > 0xff) pBackground[x1] = (byte)0xff;
                        else pBackground[x1] = (byte)value;
                    }

                    // lower part of the image.
                    x = (Step * ((fmax_my - fmin_my) - 1) - 1) * width + mx;
                    // x0 lies on the last grid row RollBall wrote, Step × (height/Step − 2). For
                    // height 800 and Step 4 that is row 792, and the loop writes rows 793 to 799,
                    // continuing the slope from row 791.
                    x0 = Step * ((fmax_my - fmin_my) - 1) * width + mx;
                    y = pBackground[x] & 0xff;
                    s = pBackground[x0] & 0xff;
                    difference2 = s - y;
                    x1 = x0;
                    value = s;
                    for (int k = 1; k <= height - 1 - Step * ((fmax_my - fmin_my) - 1); k++)
                    {
                        x1 += width;
                        value += difference2;
                        if (value < 0) pBackground[x1] = (byte)0;
                        else if (value > 0xff) pBackground[x1] = (byte)0xff;
                        else pBackground[x1] = (byte)value;
                    }
                }

                // left and right part of the image.
                for (int my = 0; my < height; my++)
                {

                    // Columns Step-1 down to 0 continue the slope between columns Step and Step+1.
                    x = my * width + Step;
                    x0 = x + 1;
                    y = pBackground[x] & 0xff;
                    difference = (pBackground[x0] & 0xff) - y;
                    x1 = x;
                    value = y;
                    for (int k = 1; k <= Step; k++)
                    {
                        x1--;
                        value -= difference;
                        if (value < 0) pBackground[x1] = (byte)0;
                        else if (value > 0xff) pBackground[x1] = (byte)0xff;
                        else pBackground[x1] = (byte)value;
                    }

                    // x0 is one column left of the last rolled grid column G = Step × (width/Step
                    // − 2). The slope from x0-1 to x0 is carried from G through width-1, so G
                    // itself is overwritten. For width 1000 and Step 4, G is 992 and columns 992
                    // to 999 are written.
                    x0 = my * width + Step * ((fmax_mx - fmin_mx) - 1) - 1;
                    x1 = x0 - 1;
                    y = pBackground[x1] & 0xff;
                    s = pBackground[x0] & 0xff;
                    difference2 = s - y;
                    x = x0;
                    value = s;
                    for (int k = 1; k <= width - 1 - Step * ((fmax_mx - fmin_mx) - 1) + 1; k++)
                    {
                        x++;
                        value += difference2;
                        if (value < 0) pBackground[x] = (byte)0;
                        else if (value > 0xff) pBackground[x] = (byte)0xff;
                        else pBackground[x] = (byte)value;
                    }
                }
                background_image.ImageData = pBackground;
            }
            else
            {
                // Same extrapolation with 16-bit values, clamped to 0–65535.
                ushort[] pBackground = (ushort[])background_image.ImageData;

                // upper part of the image.
                for (int mx = Step; mx <= Step * (fmax_mx - fmin_mx) - 1; mx++)
                {
                    x = Step * width + mx;
                    x0 = (Step + 1) * width + mx;
                    y = pBackground[x] & 0xffff;
                    difference = (pBackground[x0] & 0xffff) - y;
                    x1 = x;
                    value = y;
                    for (int k = 1; k <= Step; k++)
                    {
                        x1 -= width;
                        value -= difference;
                        if (value < 0) pBackground[x1] = (ushort)0;
                        else if (value > 0xffff) pBackground[x1] = (ushort)0xffff;
                        else pBackground[x1] = (ushort)value;
                    }

                    // lower part of the image.
                    x = (Step * ((fmax_my - fmin_my) - 1) - 1) * width + mx;
                    x0 = Step * ((fmax_my - fmin_my) - 1) * width + mx;
                    y = pBackground[x] & 0xffff;
                    s = pBackground[x0] & 0xffff;
                    difference2 = s - y;
                    x1 = x0;
                    value = s;
                    for (int k = 1; k <= height - 1 - Step * ((fmax_my - fmin_my) - 1); k++)
                    {
                        x1 += width;
                        value += difference2;
                        if (value < 0) pBackground[x1] = (ushort)0;
                        else if (value > 0xffff) pBackground[x1] = (ushort)0xffff;
                        else pBackground[x1] = (ushort)value;
                    }
                }

                // left and right part of the image.
                for (int my = 0; my < height; my++)
                {

                    x = my * width + Step;
                    x0 = x + 1;
                    y = pBackground[x] & 0xffff;
                    difference = (pBackground[x0] & 0xffff) - y;
                    x1 = x;
                    value = y;
                    for (int k = 1; k <= Step; k++)
                    {
                        x1--;
                        value -= difference;
                        if (value < 0) pBackground[x1] = (ushort)0;
                        else if (value > 0xffff) pBackground[x1] = (ushort)0xffff;
                        else pBackground[x1] = (ushort)value;
                    }

                    x0 = my * width + Step * ((fmax_mx - fmin_mx) - 1) - 1;
                    x1 = x0 - 1;
                    y = pBackground[x1] & 0xffff;
                    s = pBackground[x0] & 0xffff;
                    difference2 = s - y;
                    x = x0;
                    value = s;
                    for (int k = 1; k <= width - 1 - Step * ((fmax_mx - fmin_mx) - 1) + 1; k++)
                    {
                        x++;
                        value += difference2;
                        if (value < 0) pBackground[x] = (ushort)0;
                        else if (value > 0xffff) pBackground[x] = (ushort)0xffff;
                        else pBackground[x] = (ushort)value;
                    }
                }
                background_image.ImageData = pBackground;
            }
            return background_image;
        }

        /// <summary>
        /// Fills Data with the heights of a sphere of radius ballradius/Shrinkfactor (at least 1),
        /// over a square patch that keeps only the middle of its diameter. Example: radius 50 with
        /// Shrinkfactor 4 and a 16 percent trim gives radius 12 and diameter 24. Then xtrim is 3
        /// (integer 384/100) and Patchwidth is 18. The result is a 19×19 table centred on cell (9,
        /// 9), whose height there is 12.
        /// </summary>
        private void BuildRollingBall(int ballradius, int arcTrimPer)
        {
            int x, r, x2, smallballradius, rsquare, xtrim, halfpatchwidth;
            int ii, zi, xval, yval, arg, temp;

            smallballradius = ballradius / Shrinkfactor;
            if (smallballradius < 1) smallballradius = 1;
            rsquare = smallballradius * smallballradius;
            x = 2 * smallballradius;
            xtrim = (arcTrimPer * x) / 100;      // only use a patch of the rolling ball.
            Patchwidth = x - xtrim - xtrim;
            // Patch cell under the ball's centre, so cell offsets run from -x2 to Patchwidth-x2.
            x2 = smallballradius - xtrim;
            int size = (Patchwidth + 1) * (Patchwidth + 1);
            Data = new byte[size];

            for (ii = 0; ii < size; ii++)
            {
                // Cells are row-major: ii modulo (Patchwidth+1) gives the column and ii divided by
                // (Patchwidth+1) the row, each taken relative to the centre.
                xval = ii % (Patchwidth + 1) - x2;
                yval = ii / (Patchwidth + 1) - x2;
                temp = rsquare - xval * xval - yval * yval;
                // A negative value means the cell lies outside the ball's circle, and its height
                // is set to 0.
                if (temp >= 0)
                    Data[ii] = (byte)Math.Round(Math.Sqrt(temp));
                else
                    Data[ii] = 0;
            }

        }

        /// <summary>
        /// Produces an image Shrinkfactor times smaller in each direction. Each pixel is the
        /// minimum of a Shrinkfactor×Shrinkfactor block of a 3×3 mean-filtered copy. Integer
        /// division drops leftover right columns and bottom rows; for width 1001 and Shrinkfactor 4
        /// the result is 250 wide and column 1000 is not read.
        /// </summary>
        private LxImage ShrinkImage(LxImage image)
        {
            int width = image.ImageWidth;
            int height = image.ImageHeight;

            int target_width = width / Shrinkfactor;
            int target_height = height / Shrinkfactor;

            int ix, iy, bg, v;

            // create source and target image.
            DepthType dt = (image.PixelByteDepth == 1) ? DepthType.Cv8U : DepthType.Cv16U;
            Emgu.CV.Mat imageMat = LxImage.LxImageToCvImage(image, dt);
            
            // create convolve kernel.
            Emgu.CV.Mat kernel = Emgu.CV.Mat.Ones(3, 3, DepthType.Cv32F, 1) / 9;
            Emgu.CV.CvInvoke.Filter2D(imageMat, imageMat, kernel,
                new System.Drawing.Point(-1, -1), 1);
            Emgu.CV.Mat small_imageMat = new Emgu.CV.Mat(target_height, target_width, dt, 1);

            ix = 0;
            iy = 0;
            bg = 65535;

            // search min pixel in small block.
            if (image.PixelByteDepth == 1)
            {
                // Image views give [row, column, channel] access to the pixel data of the filtered
                // and target mats.
                Emgu.CV.Image<Emgu.CV.Structure.Gray, byte> lxImage = imageMat.ToImage<Emgu.CV.Structure.Gray, Byte>(false);
                Emgu.CV.Image<Emgu.CV.Structure.Gray, byte> small_lxImage = small_imageMat.ToImage<Emgu.CV.Structure.Gray, Byte>(false);

                for (int y = 0; y < target_height; y++)
                {
                    for (int x = 0; x < target_width; x++)
                    {
                        // block search.
                        ix = Shrinkfactor * x;
                        iy = Shrinkfactor * y;
                        // bg restarts above any 8-bit value for each block, so the first pixel of
                        // the block sets the minimum.
                        bg = 65535;
                        for (int z = 0; z < Shrinkfactor; z++)
                        {
                            for (int w = 0; w < Shrinkfactor; w++)
                            {
                                v = lxImage.Data[iy + z, ix + w, 0];
                                if (v < bg) bg = v;
                            }
                        }
                        small_lxImage.Data[y, x, 0] = (byte)bg;
                    }
                }
                // The filled view's Mat replaces the empty target before conversion back.
                small_imageMat = small_lxImage.Mat;
            }
            else
            {
                Emgu.CV.Image<Emgu.CV.Structure.Gray, ushort> lxImage = imageMat.ToImage<Emgu.CV.Structure.Gray, ushort>(false);
                Emgu.CV.Image<Emgu.CV.Structure.Gray, ushort> small_lxImage = small_imageMat.ToImage<Emgu.CV.Structure.Gray, ushort>(false);

                for (int y = 0; y < target_height; y++)
                {
                    for (int x = 0; x < target_width; x++)
                    {
                        // block search.
                        ix = Shrinkfactor * x;
                        iy = Shrinkfactor * y;
                        bg = 65535;
                        for (int z = 0; z < Shrinkfactor; z++)
                        {
                            for (int w = 0; w < Shrinkfactor; w++)
                            {
                                v = lxImage.Data[iy + z, ix + w, 0];
                                if (v < bg) bg = v;
                            }
                        }
                        small_lxImage.Data[y, x, 0] = (ushort)bg;
                    }
                }
                small_imageMat = small_lxImage.Mat;
            }
            return LxImage.CvImageToLxImage(small_imageMat);
        }
        #endregion
    }
}
