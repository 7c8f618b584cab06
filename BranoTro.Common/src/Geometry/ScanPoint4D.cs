namespace BranoTro.Common
{
    /// <summary>
    /// A stage position plus the focus motor position used to image there.
    /// </summary>
    [System.Serializable]
    public class ScanPoint4D
    {
        public ScanPoint4D() { }
        public ScanPoint4D(Point3D xyz, double focus)
        {
            XYZ = xyz;
            Focus = focus;
        }
        public Point3D XYZ { get; set; }
        public double Focus { get; set; }
        public ScanPoint4D Copy() { return new ScanPoint4D(XYZ?.Copy(), Focus); }
    }

    /// <summary>
    /// A scan line from A to B, each end with its own focus.
    /// </summary>
    [System.Serializable]
    public class ScanLine4D
    {
        public ScanLine4D() { }
        public ScanLine4D(ScanPoint4D a, ScanPoint4D b)
        {
            A = a;
            B = b;
        }
        public ScanPoint4D A { get; set; }
        public ScanPoint4D B { get; set; }
        public ScanLine4D Copy() { return new ScanLine4D(A?.Copy(), B?.Copy()); }
    }
}
