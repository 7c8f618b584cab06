/*
 * Holds one autofocus outcome tied to a Y position: an image index, a focus position and a score,
 * all set by the constructor.
 */
namespace BranoTro.ImageProcessing
{
    public class AutoFocusAndYPosResult
    {
        public int YPos;
        public int ImgIndex;
        public double FocusPosition;
        public double Score;

        public AutoFocusAndYPosResult(int yPos, int imgIndex, double focusPos, double score)
        {
            YPos = yPos;
            ImgIndex = imgIndex;
            FocusPosition = focusPos;
            Score = score;
        }
    }
}
