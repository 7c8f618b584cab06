/*
 * Holds one autofocus outcome: an image index, a focus position, its score and the FocusAlgorithm
 * that produced it, all set by the constructor.
 */
namespace BranoTro.ImageProcessing
{
    public class AutoFocusResult
    {
        public int ImgIndex;
        public double FocusPosition;
        public double Score;
        public FocusAlgorithm Algorithm;

        public AutoFocusResult(int imgIndex, double focusPos, double score, FocusAlgorithm algorithm)
        {
            ImgIndex = imgIndex;
            FocusPosition = focusPos;
            Score = score;
            Algorithm = algorithm;
        }
    }
}
