/*
 * Wraps one axis record of an XYZ stage so a view can bind to it. Each property reads from, or
 * writes straight into, the wrapped AxisData, so edits change the configuration object the caller
 * passed in. When no record is supplied, reads return defaults (false or -1) and writes are
 * dropped without raising change notifications.
 */
using BrineTo.DataModel;
using Prism.Mvvm;

namespace SolmetoCal.UI.ViewModels.Configuration
{
    public class StageModuleAxisDataViewModel : BindableBase
    {
        /// <summary>
        /// Held by reference, so the setters mutate the same AxisData instance that belongs to the
        /// stage configuration.
        /// </summary>
        private XYZStageModuleData.AxisData _axisData;

        public StageModuleAxisDataViewModel(XYZStageModuleData.AxisData axisData)
        {
            _axisData = axisData;
        }

        public string AxisName
        {
            // A null record interpolates as nothing, which leaves only the " Axis" suffix.
            get => $"{_axisData?.InstrumentAxis} Axis";
        }

        public bool PosDirection
        {
            get => _axisData?.DevAxisAndInsAxisAreInTheSameDirection ?? false;
            set
            {
                // With no record the write is skipped and no notification is raised, so the bound
                // control keeps showing the default.
                if (_axisData != null)
                {
                    _axisData.DevAxisAndInsAxisAreInTheSameDirection = value;
                    RaisePropertyChanged();
                }
            }
        }

        public double Origin
        {
            // -1 stands in for a missing record on each numeric property here.
            get => _axisData?.InstrumentOrigin ?? -1;
            set
            {
                if (_axisData != null)
                {
                    _axisData.InstrumentOrigin = value;
                    RaisePropertyChanged();
                }
            }
        }

        public int HomingSequence
        {
            get => _axisData?.MoveSequence ?? -1;
            set
            {
                if (_axisData != null)
                {
                    _axisData.MoveSequence = value;
                    RaisePropertyChanged();
                }
            }
        }

        public int DeviceID
        {
            get => _axisData?.DeviceID ?? -1;
            set
            {
                if (_axisData != null)
                {
                    _axisData.DeviceID = value;
                    RaisePropertyChanged();
                }
            }
        }


    }
}
