using BranoTro.Common;

namespace BranoTro.ImageProcessing
{
    /// <summary>
    /// Montage hands MontageImageTransform whole translation steps; Common's methods take the translation's point.
    /// </summary>
    internal static class MontageImageTransformExtensions
    {
        public static void InsertTranslationAtBeginning(this MontageImageTransform transform, Transform2DTranslation translation)
        {
            transform.InsertTranslationAtBeginning(translation.GetTranslation());
        }

        public static void InsertTranslationAtEnd(this MontageImageTransform transform, Transform2DTranslation translation)
        {
            transform.InsertTranslationAtEnd(translation.GetTranslation());
        }
    }
}
