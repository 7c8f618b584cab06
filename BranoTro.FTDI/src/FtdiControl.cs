/*
 * Creates the FTDI adapter's single command processor: the constructor records itself in a static
 * field, which MyControl exposes, then picks a simulated or real device from the system
 * configuration.
 */
using System;
using BranoTro.MessagingInterfaces;
using BrineTo.DataModel;
namespace BranoTro.FTDI {
    public class FTDIControl : BaseCommandProcessor {
        IFtdiDevice _ftdiDevice;
        public IFtdiDevice FtdiDevice { get { return _ftdiDevice; } }
        static FTDIControl _control;
        public static FTDIControl MyControl { get { return _control; } }
        public FTDIControl(IInstrumentControl theCtl, InstrumentData instrumentData) 
            : base("FTDI Control", theCtl, instrumentData) {
            // The base constructor has already run. _control is set only here, so any second
            // instance throws.
            if (_control != null)
                throw new Exception("FTDI: only singleton is allowed");
            _control = this;
            var isSimulated = theCtl.SystemConfig.FTDI.IsSimulated;
            // FtdiDevice receives this processor to reach InstrumentControl, and stays
            // uninitialized until its Initialize is called.
            _ftdiDevice = isSimulated ? (IFtdiDevice)new SimulateFtdi() : (IFtdiDevice)new FtdiDevice(this);
        }

        public override void CreateDelegates() {
        }
    }
} // namespace BranoTro.FTDI
