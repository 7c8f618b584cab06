namespace BrineTo.DataModel
{
    public class CoreMagnetCartridgePositions
    {
        public string PairID { get; set; }

        // this distance is used for cartridge and magnets to avoid collision.
        public double CoreCartridgeOffset { get; set; }

        public double TopBottomMagnetGap { get; set; }
        public CoreMagnetCartridgePositions()
        {

        }
    }
}
