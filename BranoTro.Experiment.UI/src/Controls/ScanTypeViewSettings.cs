/*
 * Plain settable holder pairing an integer scan type with its integer zoom and double horizontal
 * and vertical offsets.
 */
namespace BranoTro.Experiment.UI.Controls
{
    public class ScanTypeViewSettings
    {
        public int ScanType { get; set; }
        public int Zoom { get; set; }
        public double HorizontalOffset { get; set; }
        public double VerticalOffset { get; set; }
    }
}
