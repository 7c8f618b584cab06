/*
 * Defines MTF test targets and their measurement results; a result copies its target's layout and
 * adds contrast and focus metrics. Also holds a small container of resolution-marker lengths and
 * line placements.
 */
using BranoTro.Common;

namespace BrineTo.DataModel
{
    public class ResolutionMarkerPositions
    {
        public double HorizontalMarkerLength { get; set; }
        public double VerticalMarkerLength { get; set; }
        public Range HorizonalLinePlacement { get; set; }
        public Range VerticalLinePlacement { get; set; }
    }
    public class MTFTarget
    {
        public MTFOrientation MTFOrientation;
        public double NumberOfLinePairsInMM;
        public Box2D Location;
        /// <summary>
        /// These are the target's column and row in the periscope target grid, not physical
        /// coordinates; Location holds the position.
        /// </summary>
        public int Xpos, Ypos;

        public MTFTarget(int xpos,int ypos,MTFOrientation orientation, double numberOfLinePairs, Box2D location)
        {
            this.MTFOrientation = orientation;
            this.NumberOfLinePairsInMM = numberOfLinePairs;
            this.Location = location;
            this.Xpos = xpos;
            this.Ypos = ypos;
        }

        public MTFTarget() { }
    }
    public class MTFTargetResult : MTFTarget
    {
        // Contrast result
        public double ModulationRatio { get; set; }
        public double MRFWHM { get; set; }
        public double MRPosition { get; set; }

        // Focus score result
        public double FocusScorePosition { get; set; }

        public double RelativeFocus { get; set; }

        /// <summary>
        /// The result takes mtf.Location.Copy() rather than the target's own Box2D reference. All
        /// metrics start as NaN until they are measured, which Export's averaging relies on staying
        /// NaN if unset.
        /// </summary>
        public MTFTargetResult(MTFTarget mtf) : base(mtf.Xpos,mtf.Ypos,mtf.MTFOrientation,mtf.NumberOfLinePairsInMM,mtf.Location.Copy())
        {
            ModulationRatio = double.NaN;
            RelativeFocus = double.NaN;
            MRFWHM = double.NaN;
            MRPosition = double.NaN;
            FocusScorePosition = double.NaN;
        }



        /// <summary>
        /// The parameterless constructor leaves the metrics at 0 rather than NaN.
        /// </summary>
        public MTFTargetResult() { }
    }
}
