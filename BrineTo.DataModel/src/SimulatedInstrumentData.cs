/*
 * Holds the simulated instrument's door, clamp, cartridge, thermal, pump and stage flags as
 * bindable booleans. Each property writes its backing field and then raises PropertyChanged
 * through OnPropertyChanged, whose CallerMemberName argument supplies the property name. No
 * property reads or limits another, so nothing here stops StageAtHome, StageAtReady and
 * StageAtInProgress from being true at the same time.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

using BranoTro.Common.DataModel;
using BranoTro.ExceptionHandler;
using BranoTro.Common.Strings;

namespace BrineTo.DataModel
{
    // <Summary>
    // Instrument data for the simulation
    // </Summary>
    public class SimulatedInstrumentData : INotifyPropertyChanged
    {
        /// <summary>
        /// Every setter notifies even when the value is unchanged. The simulation starts with the
        /// pump idle and the stage at home.
        /// </summary>
        private bool _doorOpened;
        private bool _clampApplied;
        private bool _cartridgeInserted;
        private bool _thermalControlIsOn;
        private bool _pumpIsIdle = true;
        private bool _stageAtHome = true;
        /// <summary>
        /// Ready and in-progress start false, so a fresh instance reports the stage at home only.
        /// </summary>
        private bool _stageAtReady;
        private bool _stageInProgress;

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Protected so a subclass can raise a notification with an explicit name; when no handler
        /// is attached the null-conditional call does nothing.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        
        /// <summary>
        /// Door and clamp are separate flags; changing one leaves the other as it was.
        /// </summary>
        public bool DoorOpened
        {
            get => _doorOpened;
            set
            {
                _doorOpened = value;
                OnPropertyChanged();
            }
        }
        public bool ClampApplied
        {
            get => _clampApplied;
            set
            {
                _clampApplied = value;
                OnPropertyChanged();
            }
        }
        public bool CartridgeInserted
        {
            get => _cartridgeInserted;
            set
            {
                _cartridgeInserted = value;
                OnPropertyChanged();
            }
        }
        public bool ThermalControlIsOn
        {
            get => _thermalControlIsOn;
            set
            {
                _thermalControlIsOn = value;
                OnPropertyChanged();
            }
        }

        public bool PumpIsIdle
        {
            get => _pumpIsIdle;
            set
            {
                _pumpIsIdle = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Setting this false does not set StageAtReady or StageAtInProgress; each stage flag is
        /// assigned on its own.
        /// </summary>
        public bool StageAtHome
        {
            get => _stageAtHome;
            set
            {
                _stageAtHome = value;
                OnPropertyChanged();
            }
        }

        public bool StageAtReady
        {
            get => _stageAtReady;
            set
            {
                _stageAtReady = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Property name differs from its backing field, so bindings must use StageAtInProgress.
        /// </summary>
        public bool StageAtInProgress
        {
            get => _stageInProgress;
            set
            {
                _stageInProgress = value;
                OnPropertyChanged();
            }
        }
    }
}
