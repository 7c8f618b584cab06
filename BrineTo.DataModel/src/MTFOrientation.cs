namespace BrineTo.DataModel
{
    /// <summary>
    /// Starts at 0x01, so zero matches no orientation.
    /// </summary>
    public enum MTFOrientation
    {
        Horizontal = 0x01, // Horizontal alignment
        Vertical = 0x02, // Vertical alignment
        DiagonalTL2BR = 0x03, // "\" Diagonal alignment
        DiagonalTR2BL = 0x04, // "/" Diagonal alignment
        Circular = 0x05,
    }
}
