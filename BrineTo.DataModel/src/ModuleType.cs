/*
 * Module identifiers, each a distinct single bit, so several modules can be combined with bitwise
 * OR in one ulong value. Calibrator, Thermal, BranotroInstrument and All are aliases that repeat
 * existing values.
 */
namespace BrineTo.DataModel
{
    public enum ModuleType : ulong
    {
        None = 0,
        SampleProcessor = 0x01,
        Housing = 0x02,
        Imaging = 0x04,
        Calibration = 0x08,
        Focus = 0x10,
        Clamp = 0x20,
        Camera = 0x40,
        Pump = 0x80,
        Temperature = 0x100,
        XYZStage = 0x200,
        Cartridge = 0x400,
        Door = 0x800,
        LightSource = 0x1000,
        StatusLED = 0x2000,
        NI6001 = 0x4000,
        FunctionalCommand = 0x8000, // the module to do functional test
        LCD = 0x10000,
        FTDI = 0x20000,
        EnclosureFan = 0x40000,
        MagneticCore = 0x80000,
        /// <summary>
        /// ModulesAll sets the low 32 bits, so it includes every single-bit member, CC too.
        /// </summary>
        ModulesAll = 0xffffffff,
        Calibrator = Calibration,
        Thermal = Temperature,
        BranotroInstrument = ModulesAll,
        // Names used by ConnectionViewModel.
        All = ModulesAll,
        CC = 0x100000,
    }
}
