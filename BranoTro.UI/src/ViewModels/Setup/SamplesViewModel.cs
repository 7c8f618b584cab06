/*
 * Presents up to four channel sample records from the shared experiment setup data for editing: a
 * name, an agent concentration and two stain choices (A and B) per sample. The records and dye
 * lists are loaded on navigation after a cartridge-definition change, and that load also clears
 * names, resets the shared values and turns "same for all" back on. While "same for all" is on, a
 * stain or concentration change on one checked sample is copied to every other checked sample,
 * unchecked samples are held at None or empty, and a newly checked channel copies from the first
 * other checked channel. Stain indices point into per-stain dye lists whose index 0 is a "None"
 * entry meaning no stain. Nearly every setter ends in UpdateViewState, which marks the step
 * Complete or Incomplete from the shared data's check of all enabled samples.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BranoTro.Common.DataModel;
using BranoTro.Common.Strings.Properties;
using Prism.Regions;
using Prism.Services.Dialogs;
using BranoTro.Common;
using BranoTro.Experiment;

namespace BranoTro.UI.ViewModels.Setup
{
    /// <summary>
    /// Its state is split between the four sample records, which are shared with the rest of setup,
    /// and view-side fields such as the channel check flags and the shared stain and concentration
    /// values.
    /// </summary>
    internal class SamplesViewModel : BaseViewModel
    {

        /// <summary>
        /// Sample records for channels 1 to 4, looked up by channel number in the shared setup
        /// data. Each is null when the current cartridge has no such channel, and all four are
        /// replaced on every reload.
        /// </summary>
        ExperimentSampleData _s1;
        ExperimentSampleData _s2;
        ExperimentSampleData _s3;
        ExperimentSampleData _s4;

        /// <summary>
        /// When true, stain and concentration edits on a checked sample are spread to the other
        /// checked samples. The setters read this field rather than the property.
        /// </summary>
        bool _isAgentOrStainTypeSame;
        /// <summary>
        /// Display string of the shared concentration. Only a checked channel's concentration
        /// setter writes it, and "" means no concentration.
        /// </summary>
        string _agentSameConc = "";
        string _stainALabel;
        string _stainBLabel;
        /// <summary>
        /// Last stain index picked on a checked channel. It is pushed to all enabled samples when
        /// IsAgentOrStainTypeSame is set to true.
        /// </summary>
        int _stainASameIndex;
        int _stainBSameIndex;
        /// <summary>
        /// These lists stay empty until UpdateStainSelections builds them. After that, index 0 of
        /// each list is the "None" entry.
        /// </summary>
        List<StainConfig> _stainADyes = new List<StainConfig>();
        List<StainConfig> _stainBDyes = new List<StainConfig>();

        /// <summary>
        /// Returns the first sample whose Channel matches, or null when the cartridge has no such
        /// channel.
        /// </summary>
        private ExperimentSampleData GetSampleData(int channel) {
            return SystemData.SetupExperimentData.Samples.FirstOrDefault(x => x.Channel == channel);
        }

        /// <summary>
        /// Builds the labels and subscribes to changes, but loads no sample records. They are
        /// fetched on the first OnNavigatedTo, because _updateCartridgeDefinition starts true.
        /// </summary>
        public SamplesViewModel(IRegionManager regionManager, IDialogService dialogService) :
            base(regionManager, dialogService)
        {
            Title = BranoTroStrings.ExperimentSetup_SamplesStepTabLabel;
            State = ViewStepStates.Incomplete;

            ExperimentSetup_SamplesStepTitle = BranoTroStrings.ExperimentSetup_SamplesStepTitle;
            ExperimentSetup_SamplesToIncludeHelpText
                = BranoTroStrings.ExperimentSetup_SamplesToIncludeHelpText;
            ExperimentSetup_SampleStainsUsedLabel
                = BranoTroStrings.ExperimentSetup_SampleStainsUsedLabel;
            ExperimentSetup_SameAgentOrStainsUsedForAllChannelsCheckboxLabel
                = BranoTroStrings.ExperimentSetup_SameAgentOrStainsUsedForAllChannelsCheckboxLabel;
            ExperimentSetup_SampleNameColumnLabel
                = BranoTroStrings.ExperimentSetup_SampleNameColumnLabel;
            ExperimentSetup_SampleAgentColumnLabel
                = BranoTroStrings.ExperimentSetup_SampleAgentColumnLabel;

            // At this point _s1 to _s4 are null, so every push inside this setter finds no record.
            // Only the flag is stored and announced.
            IsAgentOrStainTypeSame = true;
            _updateCartridgeDefinition = true;
            // The handler only flags a reload, so the records are re-read the next time the step
            // is navigated to. Setting Incomplete at once ensures a Complete state computed for
            // the previous records does not remain.
            SystemData.SetupExperimentData.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == "CartridgeDefinition")
                {
                    _updateCartridgeDefinition = true;
                    State = ViewStepStates.Incomplete;
                }
            };

            LCLog.Debug("Step Samples created");
        }

        /// <summary>
        /// Set by the cartridge-definition handler and cleared at the start of
        /// UpdateCartridgeDefinition.
        /// </summary>
        bool _updateCartridgeDefinition = true;


        /// <summary>
        /// Reloads only when a cartridge change has been flagged. Navigating back without a change
        /// keeps the user's edits.
        /// </summary>
        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            if (_updateCartridgeDefinition) {
                UpdateCartridgeDefinition();
            }
        }

        /* VMHeader
        PublicInterface:
          ExperimentSetup_SamplesStepTitle
          ExperimentSetup_SamplesToIncludeHelpText
          ExperimentSetup_SampleStainsUsedLabel
          ExperimentSetup_SameAgentOrStainsUsedForAllChannelsCheckboxLabel
          ExperimentSetup_SampleNameColumnLabel
          ExperimentSetup_SampleAgentColumnLabel
          Sample1  # Could be null
          Sample2  # Could be null
          Sample3  # Could be null
          Sample4  # Could be null
          StainALabel
          StainBLabel
          StainADyes
          StainBDyes
        View-Only Public Properties:
          IsSample1StainEnabled
          IsSample2StainEnabled
          IsSample3StainEnabled
          IsSample4StainEnabled
        Methods:
        Events:
        EndHeader
        */
        // VM API - meant to be used by the view
        public string ExperimentSetup_SamplesStepTitle { get; }
        public string ExperimentSetup_SamplesToIncludeHelpText { get; }
        public string ExperimentSetup_SampleStainsUsedLabel { get; }
        public string ExperimentSetup_SameAgentOrStainsUsedForAllChannelsCheckboxLabel { get; }
        public string ExperimentSetup_SampleNameColumnLabel { get; }
        public string ExperimentSetup_SampleAgentColumnLabel { get; }
        /// <summary>
        /// Each returns null when the cartridge has no sample for that channel.
        /// </summary>
        public ExperimentSampleData Sample1 { get { return _s1; } }
        public ExperimentSampleData Sample2 { get { return _s2; } }
        public ExperimentSampleData Sample3 { get { return _s3; } }
        public ExperimentSampleData Sample4 { get { return _s4; } }

        /// <summary>
        /// Setting a label also reruns UpdateViewState, although that check reads only the shared
        /// data.
        /// </summary>
        public string StainALabel
        {
            get
            {
                return _stainALabel;
            }
            set
            {

                _stainALabel = value;
                OnPropertyChanged(nameof(StainALabel));
                UpdateViewState();

            }
        }

        public string StainBLabel
        {
            get
            {
                return _stainBLabel;
            }
            set
            {

                _stainBLabel = value;
                OnPropertyChanged(nameof(StainBLabel));
                UpdateViewState();

            }
        }

        /// <summary>
        /// Replacing the list does not remap the samples' current stain objects. The index getters
        /// look each stain up again in whichever list is current.
        /// </summary>
        public List<StainConfig> StainADyes {
            get { return _stainADyes; }
            set {
                _stainADyes = value;
                OnPropertyChanged(nameof(StainADyes));
                UpdateViewState();
            }
        }

        public List<StainConfig> StainBDyes
        {
            get { return _stainBDyes; }
            set
            {
                _stainBDyes = value;
                OnPropertyChanged(nameof(StainBDyes));
                UpdateViewState();
            }
        }

        /// <summary>
        /// These read the same fields as IsChannel1Checked to IsChannel4Checked. The channel
        /// setters raise both property names.
        /// </summary>
        public bool IsSample1StainEnabled { get { return _isChannel1Checked; } }
        public bool IsSample2StainEnabled { get { return _isChannel2Checked; } }
        public bool IsSample3StainEnabled { get { return _isChannel3Checked; } }
        public bool IsSample4StainEnabled { get { return _isChannel4Checked; } }

        // Same

        public int StainASameIndex
        {
            get
            {
                return _stainASameIndex;
            }
            set
            {
                // Stores the index without pushing it to any sample; the push happens only when
                // IsAgentOrStainTypeSame is set to true. It also raises IsAgentOrStainTypeSame so
                // bound controls re-read it.
                _stainASameIndex = value;
                OnPropertyChanged(nameof(StainASameIndex));
                OnPropertyChanged(nameof(IsAgentOrStainTypeSame));
                UpdateViewState();
            }
        }

        public int StainBSameIndex
        {
            get
            {
                return _stainBSameIndex;
            }
            set
            {
                // Same as StainASameIndex but for the B list, which is pushed alongside A when
                // "same" is switched on.
                _stainBSameIndex = value;
                OnPropertyChanged(nameof(StainBSameIndex));
                OnPropertyChanged(nameof(IsAgentOrStainTypeSame));
                UpdateViewState();
            }
        }

        public bool IsAgentOrStainTypeSame
        {
            get
            {
                return _isAgentOrStainTypeSame;
            }
            set
            {
                // The flag is stored before the pushes below because the sample setters read
                // _isAgentOrStainTypeSame to decide whether to spread. Turning the flag off pushes
                // nothing, and samples keep their values.
                _isAgentOrStainTypeSame = value;

                if (_isAgentOrStainTypeSame)
                {
                    // For example, with channels 1 and 3 checked and _stainASameIndex at 2,
                    // samples 1 and 3 get StainADyes[2] while samples 2 and 4 get index 0, which
                    // is null. Each assignment also triggers SetAllStainsSame inside the sample
                    // setter, but every enabled sample receives the same index, so the result is
                    // unchanged.
                    Sample1StainAIndex = IsSample1StainEnabled ? _stainASameIndex : 0;
                    Sample2StainAIndex = IsSample2StainEnabled ? _stainASameIndex : 0;
                    Sample3StainAIndex = IsSample3StainEnabled ? _stainASameIndex : 0;
                    Sample4StainAIndex = IsSample4StainEnabled ? _stainASameIndex : 0;

                    Sample1StainBIndex = IsSample1StainEnabled ? _stainBSameIndex : 0;
                    Sample2StainBIndex = IsSample2StainEnabled ? _stainBSameIndex : 0;
                    Sample3StainBIndex = IsSample3StainEnabled ? _stainBSameIndex : 0;
                    Sample4StainBIndex = IsSample4StainEnabled ? _stainBSameIndex : 0;

                    // An unchecked channel receives "". If it held a positive concentration,
                    // parsing "" fails and stores -1, which reads back as "".
                    Sample1AgentConcStr = IsChannel1Checked ? _agentSameConc : "";
                    Sample2AgentConcStr = IsChannel2Checked ? _agentSameConc : "";
                    Sample3AgentConcStr = IsChannel3Checked ? _agentSameConc : "";
                    Sample4AgentConcStr = IsChannel4Checked ? _agentSameConc : "";
                }

                OnPropertyChanged(nameof(IsAgentOrStainTypeSame));
            }
        }


        bool _isChannel1Checked = false;
        public bool IsChannel1Checked
        {
            get
            {
                return _isChannel1Checked;
            }
            set
            {
                // The field is stored first so that the clearing assignments below see the channel
                // as disabled. Their setters then neither spread 0 or "" to other samples nor
                // overwrite _stainASameIndex, _stainBSameIndex or _agentSameConc.
                _isChannel1Checked = value;
                if (_s1 != null)
                {
                    // Writes the check state back to the shared record, so the completion check
                    // counts or skips this sample.
                    SystemData.SetupExperimentData.EnableSample(_s1, value);
                }

                if (!value)
                {
                    // Clears this sample only. The stain becomes null, the concentration becomes
                    // -1 when it was positive (shown as ""), and the name becomes "".
                    Sample1StainAIndex = 0;
                    Sample1StainBIndex = 0;
                    Sample1AgentConcStr = "";
                    Sample1Name = "";
                }
                else if (IsAgentOrStainTypeSame)
                {
                    // Copies from the first other checked channel, in the order 2, 3, 4. If none
                    // is checked, the sample keeps whatever it held. These copies re-enter the
                    // spreading setters, but with values the other samples already have.
                    if (IsChannel2Checked)
                    {
                        Sample1StainAIndex = Sample2StainAIndex;
                        Sample1StainBIndex = Sample2StainBIndex;
                        Sample1AgentConcStr = Sample2AgentConcStr;
                    } else if (IsChannel3Checked){
                        Sample1StainAIndex = Sample3StainAIndex;
                        Sample1StainBIndex = Sample3StainBIndex;
                        Sample1AgentConcStr = Sample3AgentConcStr;
                    } else if (IsChannel4Checked)
                    {
                        Sample1StainAIndex = Sample4StainAIndex;
                        Sample1StainBIndex = Sample4StainBIndex;
                        Sample1AgentConcStr = Sample4AgentConcStr;
                    }
                }
                // IsSample1StainEnabled is raised too because it reads the same field.
                OnPropertyChanged(nameof(IsChannel1Checked));
                OnPropertyChanged(nameof(IsSample1StainEnabled));
                UpdateViewState();
            }
        }

        bool _isChannel2Checked = false;
        public bool IsChannel2Checked
        {
            get
            {
                return _isChannel2Checked;
            }
            set
            {
                // Stored first for the same reason as in IsChannel1Checked: clearing must not
                // spread to other channels.
                _isChannel2Checked = value;
                if (_s2 != null)
                {
                    // The check state is written back to the shared record only when channel 2 has
                    // one.
                    SystemData.SetupExperimentData.EnableSample(_s2, value);
                }

                if (!value)
                {
                    Sample2StainAIndex = 0;
                    Sample2StainBIndex = 0;
                    Sample2AgentConcStr = "";
                    Sample2Name = "";
                }
                else if (IsAgentOrStainTypeSame)
                {
                    // Copy sources are tried in the order 1, 3, 4.
                    if (IsChannel1Checked)
                    {
                        Sample2StainAIndex = Sample1StainAIndex;
                        Sample2StainBIndex = Sample1StainBIndex;
                        Sample2AgentConcStr = Sample1AgentConcStr;
                    } else if (IsChannel3Checked)
                    {
                        Sample2StainAIndex = Sample3StainAIndex;
                        Sample2StainBIndex = Sample3StainBIndex;
                        Sample2AgentConcStr = Sample3AgentConcStr;
                    } else if (IsChannel4Checked)
                    {
                        Sample2StainAIndex = Sample4StainAIndex;
                        Sample2StainBIndex = Sample4StainBIndex;
                        Sample2AgentConcStr = Sample4AgentConcStr;
                    }
                }
                OnPropertyChanged(nameof(IsChannel2Checked));
                OnPropertyChanged(nameof(IsSample2StainEnabled));
                UpdateViewState();
            }
        }

        bool _isChannel3Checked = false;
        public bool IsChannel3Checked
        {
            get
            {
                return _isChannel3Checked;
            }
            set
            {
                // Stored first so the clearing below stays local to channel 3.
                _isChannel3Checked = value;
                if (_s3 != null)
                {
                    SystemData.SetupExperimentData.EnableSample(_s3, value);
                }

                if (!value)
                {
                    Sample3StainAIndex = 0;
                    Sample3StainBIndex = 0;
                    Sample3AgentConcStr = "";
                    Sample3Name = "";
                }
                else if (IsAgentOrStainTypeSame)
                {
                    // Copy sources are tried in the order 1, 2, 4.
                    if (IsChannel1Checked)
                    {
                        Sample3StainAIndex = Sample1StainAIndex;
                        Sample3StainBIndex = Sample1StainBIndex;
                        Sample3AgentConcStr = Sample1AgentConcStr;
                    } else if (IsChannel2Checked)
                    {
                        Sample3StainAIndex = Sample2StainAIndex;
                        Sample3StainBIndex = Sample2StainBIndex;
                        Sample3AgentConcStr = Sample2AgentConcStr;
                    } else if (IsChannel4Checked)
                    {
                        Sample3StainAIndex = Sample4StainAIndex;
                        Sample3StainBIndex = Sample4StainBIndex;
                        Sample3AgentConcStr = Sample4AgentConcStr;
                    }
                }
                OnPropertyChanged(nameof(IsChannel3Checked));
                OnPropertyChanged(nameof(IsSample3StainEnabled));
                UpdateViewState();
            }
        }

        bool _isChannel4Checked = false;
        public bool IsChannel4Checked
        {
            get
            {
                return _isChannel4Checked;
            }
            set
            {
                // Stored first so the clearing below stays local to channel 4.
                _isChannel4Checked = value;
                if (_s4 != null)
                {
                    SystemData.SetupExperimentData.EnableSample(_s4, value);
                }

                if (!value)
                {
                    Sample4StainAIndex = 0;
                    Sample4StainBIndex = 0;
                    Sample4AgentConcStr = "";
                    Sample4Name = "";
                }
                else if (IsAgentOrStainTypeSame)
                {
                    // Copy sources are tried in the order 1, 2, 3.
                    if (IsChannel1Checked)
                    {
                        Sample4StainAIndex = Sample1StainAIndex;
                        Sample4StainBIndex = Sample1StainBIndex;
                        Sample4AgentConcStr = Sample1AgentConcStr;
                    } else if (IsChannel2Checked)
                    {
                        Sample4StainAIndex = Sample2StainAIndex;
                        Sample4StainBIndex = Sample2StainBIndex;
                        Sample4AgentConcStr = Sample2AgentConcStr;
                    } else if (IsChannel3Checked)
                    {
                        Sample4StainAIndex = Sample3StainAIndex;
                        Sample4StainBIndex = Sample3StainBIndex;
                        Sample4AgentConcStr = Sample3AgentConcStr;
                    }
                }
                OnPropertyChanged(nameof(IsChannel4Checked));
                OnPropertyChanged(nameof(IsSample4StainEnabled));
                UpdateViewState();
            }
        }

        /// <summary>
        /// UpdateCartridgeDefinition sets this to whether channel 1 has a sample record.
        /// </summary>
        bool _isChannel1Visible = true;
        public bool IsChannel1Visible
        {
            get
            {
                return _isChannel1Visible;
            }
            set
            {
                _isChannel1Visible = value;
                OnPropertyChanged(nameof(IsChannel1Visible));
                UpdateViewState();
            }
        }

        bool _isChannel2Visible = true;
        public bool IsChannel2Visible
        {
            get
            {
                return _isChannel2Visible;
            }
            set
            {
                _isChannel2Visible = value;
                OnPropertyChanged(nameof(IsChannel2Visible));
                UpdateViewState();
            }
        }

        bool _isChannel3Visible = true;
        public bool IsChannel3Visible
        {
            get
            {
                return _isChannel3Visible;
            }
            set
            {
                _isChannel3Visible = value;
                OnPropertyChanged(nameof(IsChannel3Visible));
                UpdateViewState();
            }
        }

        bool _isChannel4Visible = true;
        public bool IsChannel4Visible
        {
            get
            {
                return _isChannel4Visible;
            }
            set
            {
                _isChannel4Visible = value;
                OnPropertyChanged(nameof(IsChannel4Visible));
                UpdateViewState();
            }
        }

        /// <summary>
        /// Reads null when there is no record. Writes are ignored entirely in that case, including
        /// the notifications.
        /// </summary>
        public string Sample1Name
        {
            get { return _s1?.Name; }
            set
            {
                if (_s1 != null) {
                    _s1.Name = value;
                    // Tells the shared setup data that a sample property changed.
                    SystemData.SetupExperimentData.SamplePropertyChanged();
                    OnPropertyChanged(nameof(Sample1Name));
                    UpdateViewState();
                }
            }
        }

        public string Sample2Name
        {
            get { return _s2?.Name; }
            set
            {
                if (_s2 != null)
                {
                    _s2.Name = value;
                    SystemData.SetupExperimentData.SamplePropertyChanged();
                    OnPropertyChanged(nameof(Sample2Name));
                    UpdateViewState();
                }
            }
        }

        public string Sample3Name
        {
            get { return _s3?.Name; }
            set
            {
                if (_s3 != null)
                {
                    _s3.Name = value;
                    SystemData.SetupExperimentData.SamplePropertyChanged();
                    OnPropertyChanged(nameof(Sample3Name));
                    UpdateViewState();
                }
            }
        }

        public string Sample4Name
        {
            get { return _s4?.Name; }
            set
            {
                if (_s4 != null)
                {
                    _s4.Name = value;
                    SystemData.SetupExperimentData.SamplePropertyChanged();
                    OnPropertyChanged(nameof(Sample4Name));
                    UpdateViewState();
                }
            }
        }

        /// <summary>
        /// A positive value is shown rounded with the "0" format, so 12.6 reads "13". Zero and
        /// negative values, including the -1 stored on a failed parse, read as "".
        /// </summary>
        public string Sample1AgentConcStr
        {
            get
            {
                string result = "";
                if (_s1 != null)
                {
                    if (_s1.AgentConcentration > 0)
                    {
                        result = _s1.AgentConcentration.ToString("0");
                    }

                }
                return result;
            }
            set
            {
                if (_s1 != null)
                {
                    // The comparison uses the displayed string, not the stored number. A stored
                    // 12.4 shows "12", so setting "12" returns early and keeps 12.4, while "12.4"
                    // is parsed again.
                    if (Sample1AgentConcStr == value) {return; }
                    // Double.Parse uses the current culture. Empty or non-numeric text throws and
                    // is stored as -1, which the getter shows as "", so bad input clears the
                    // concentration.
                    try
                    {
                        _s1.AgentConcentration = Double.Parse(value);
                    }
                    catch
                    {
                        _s1.AgentConcentration = -1;
                        /* No conversion could be performed. */
                    }

                    // Only a checked channel updates the shared value, and it stores the rounded
                    // display string. For example, typing "12.4" keeps 12.4 here, but
                    // _agentSameConc becomes "12", so other checked samples receive 12.
                    if (IsChannel1Checked)
                    {
                        _agentSameConc = Sample1AgentConcStr;
                    }
                    SystemData.SetupExperimentData.SamplePropertyChanged();
                    OnPropertyChanged(nameof(Sample1AgentConcStr));
                    UpdateViewState();
                    // Each assignment below re-enters that sample's setter. There _agentSameConc
                    // already equals its display, so its own spreading finds every other channel
                    // equal and stops. The != checks end the chain.
                    if (IsAgentOrStainTypeSame && IsChannel1Checked)
                    {
                        if (Sample2AgentConcStr != _agentSameConc && IsChannel2Checked)
                        {
                            Sample2AgentConcStr = _agentSameConc;
                        }
                        if (Sample3AgentConcStr != _agentSameConc && IsChannel3Checked)
                        {
                            Sample3AgentConcStr = _agentSameConc;
                        }
                        if (Sample4AgentConcStr != _agentSameConc && IsChannel4Checked)
                        {
                            Sample4AgentConcStr = _agentSameConc;
                        }
                        // These are raised even when no value changed, so bound fields refresh
                        // either way.
                        OnPropertyChanged(nameof(Sample2AgentConcStr));
                        OnPropertyChanged(nameof(Sample3AgentConcStr));
                        OnPropertyChanged(nameof(Sample4AgentConcStr));
                    }
                }

            }
        }

        public string Sample2AgentConcStr
        {
            get
            {
                string result = "";
                if (_s2 != null)
                {
                    if (_s2.AgentConcentration > 0)
                    {
                        result = _s2.AgentConcentration.ToString("0");
                    }
                }
                return result;
            }
            set
            {
                if (_s2 != null)
                {
                    // Same comparison on the displayed string as Sample1AgentConcStr: an unchanged
                    // display returns early.
                    if (Sample2AgentConcStr == value) { return; }
                    try
                    {
                        // A parse failure stores -1, read back as "".
                        _s2.AgentConcentration = Double.Parse(value);
                    }
                    catch
                    {
                        _s2.AgentConcentration = -1;
                        // No conversion could be performed.
                    }

                    // Only a checked channel 2 updates the shared value, again as the rounded
                    // display string.
                    if (IsChannel2Checked)
                    {
                        _agentSameConc = Sample2AgentConcStr;
                    }
                    SystemData.SetupExperimentData.SamplePropertyChanged();
                    OnPropertyChanged(nameof(Sample2AgentConcStr));
                    UpdateViewState();
                    // Spreads to the other checked channels. Re-entry stops once each display
                    // equals _agentSameConc.
                    if (IsAgentOrStainTypeSame && IsChannel2Checked)
                    {
                        if (Sample1AgentConcStr != _agentSameConc && IsChannel1Checked)
                        {
                            Sample1AgentConcStr = _agentSameConc;
                        }
                        if (Sample3AgentConcStr != _agentSameConc && IsChannel3Checked)
                        {
                            Sample3AgentConcStr = _agentSameConc;
                        }
                        if (Sample4AgentConcStr != _agentSameConc && IsChannel4Checked)
                        {
                            Sample4AgentConcStr = _agentSameConc;
                        }
                        OnPropertyChanged(nameof(Sample1AgentConcStr));

                        OnPropertyChanged(nameof(Sample3AgentConcStr));
                        OnPropertyChanged(nameof(Sample4AgentConcStr));
                    }
                }

            }
        }

        public string Sample3AgentConcStr
        {
            get
            {
                string result = "";
                if (_s3 != null)
                {
                    if (_s3.AgentConcentration > 0)
                    {
                        result = _s3.AgentConcentration.ToString("0");
                    }
                }
                return result;
            }
            set
            {
                if (_s3 != null)
                {
                    // Returns early when the displayed string is unchanged.
                    if (Sample3AgentConcStr == value) { return; }
                    try
                    {
                        _s3.AgentConcentration = Double.Parse(value);
                    }
                    catch
                    {
                        _s3.AgentConcentration = -1;
                        // No conversion could be performed.
                    }

                    // Only a checked channel 3 updates the shared value.
                    if (IsChannel3Checked)
                    {
                        _agentSameConc = Sample3AgentConcStr;
                    }
                    SystemData.SetupExperimentData.SamplePropertyChanged();
                    OnPropertyChanged(nameof(Sample3AgentConcStr));
                    UpdateViewState();
                    // Spreads to channels 1, 2 and 4 when they are checked.
                    if (IsAgentOrStainTypeSame && IsChannel3Checked)
                    {
                        if (Sample1AgentConcStr != _agentSameConc && IsChannel1Checked)
                        {
                            Sample1AgentConcStr = _agentSameConc;
                        }
                        if (Sample2AgentConcStr != _agentSameConc && IsChannel2Checked)
                        {
                            Sample2AgentConcStr = _agentSameConc;
                        }
                        if (Sample4AgentConcStr != _agentSameConc && IsChannel4Checked)
                        {
                            Sample4AgentConcStr = _agentSameConc;
                        }
                        OnPropertyChanged(nameof(Sample1AgentConcStr));
                        OnPropertyChanged(nameof(Sample2AgentConcStr));

                        OnPropertyChanged(nameof(Sample4AgentConcStr));
                    }
                }

            }
        }

        public string Sample4AgentConcStr
        {
            get
            {
                string result = "";
                if (_s4 != null)
                {
                    if (_s4.AgentConcentration > 0)
                    {
                        result = _s4.AgentConcentration.ToString("0");
                    }
                }
                return result;
            }
            set
            {
                if (_s4 != null)
                {
                    // Returns early when the displayed string is unchanged.
                    if (Sample4AgentConcStr == value) { return; }
                    try
                    {
                        // Empty or non-numeric text is stored as -1.
                        _s4.AgentConcentration = Double.Parse(value);
                    }
                    catch
                    {
                        _s4.AgentConcentration = -1;
                    }

                    // Only a checked channel 4 updates the shared value.
                    if (IsChannel4Checked)
                    {
                        _agentSameConc = Sample4AgentConcStr;
                    }
                    SystemData.SetupExperimentData.SamplePropertyChanged();
                    OnPropertyChanged(nameof(Sample4AgentConcStr));
                    UpdateViewState();
                    // Spreads to channels 1, 2 and 3 when they are checked.
                    if (IsAgentOrStainTypeSame && IsChannel4Checked)
                    {
                        if (Sample1AgentConcStr != _agentSameConc && IsChannel1Checked)
                        {
                            Sample1AgentConcStr = _agentSameConc;
                        }
                        if (Sample2AgentConcStr != _agentSameConc && IsChannel2Checked)
                        {
                            Sample2AgentConcStr = _agentSameConc;
                        }
                        if (Sample3AgentConcStr != _agentSameConc && IsChannel3Checked)
                        {
                            Sample3AgentConcStr = _agentSameConc;
                        }
                        OnPropertyChanged(nameof(Sample1AgentConcStr));
                        OnPropertyChanged(nameof(Sample2AgentConcStr));
                        OnPropertyChanged(nameof(Sample3AgentConcStr));
                    }
                }

            }
        }

        public int Sample1StainAIndex
        {
            get 
            {
                // No stain reads as 0, the "None" entry. Otherwise the stain object is looked up
                // with IndexOf in the current list, and one not found reads as -1.
                int result = 0;
                if (_s1?.StainA != null)
                {
                    result = StainADyes.IndexOf(_s1?.StainA);
                }

                return result;
            }
            set
            {
                if (_s1 != null)
                {
                    // Zero or any negative value means no stain. A positive value must be below
                    // StainADyes.Count, or the List indexer throws ArgumentOutOfRangeException.
                    _s1.StainA = value <= 0 ? null : StainADyes[value];
                    // Spreads only while this sample is enabled. SetAllStainsSame writes the other
                    // records directly, not through these setters, so there is no recursion.
                    if (_isAgentOrStainTypeSame && IsSample1StainEnabled)
                    {
                        SetAllStainsSame("1A", value);
                    }
                    OnPropertyChanged(nameof(Sample1StainAIndex));
                    UpdateViewState();
                    // Recorded last and only for a checked channel, so switching "same" on later
                    // reuses the latest pick.
                    if (IsChannel1Checked) { _stainASameIndex = value; }
                }
            }
        }

        public int Sample2StainAIndex
        {
            get
            {
                int result = 0;
                if (_s2?.StainA != null)
                {
                    result = StainADyes.IndexOf(_s2?.StainA);
                }

                return result;
            }
            set
            {
                if (_s2 != null)
                {
                    // Index 0 or below clears the stain; any other index must fall inside
                    // StainADyes.
                    _s2.StainA = value <= 0 ? null : StainADyes[value];
                    if (_isAgentOrStainTypeSame && IsSample2StainEnabled)
                    {
                        SetAllStainsSame("2A", value);
                    }
                    OnPropertyChanged(nameof(Sample2StainAIndex));
                    UpdateViewState();
                    // Keeps the shared A index in step with channel 2 while it is checked.
                    if (IsChannel2Checked) { _stainASameIndex = value; }
                }
            }
        }

        public int Sample3StainAIndex
        {
            get
            {
                int result = 0;
                if (_s3?.StainA != null)
                {
                    result = StainADyes.IndexOf(_s3?.StainA);
                }

                return result;
            }
            set
            {
                if (_s3 != null)
                {
                    // Index 0 or below clears the stain; any other index must fall inside
                    // StainADyes.
                    _s3.StainA = value <= 0 ? null : StainADyes[value];
                    if (_isAgentOrStainTypeSame && IsSample3StainEnabled)
                    {
                        SetAllStainsSame("3A", value);
                    }
                    OnPropertyChanged(nameof(Sample3StainAIndex));
                    UpdateViewState();
                    if (IsChannel3Checked) { _stainASameIndex = value; }
                }
            }
        }

        public int Sample4StainAIndex
        {
            get
            {
                int result = 0;
                if (_s4?.StainA != null)
                {
                    result = StainADyes.IndexOf(_s4?.StainA);
                }

                return result;
            }
            set
            {
                if (_s4 != null)
                {
                    // Index 0 or below clears the stain; any other index must fall inside
                    // StainADyes.
                    _s4.StainA = value <= 0 ? null : StainADyes[value];
                    if (_isAgentOrStainTypeSame && IsSample4StainEnabled)
                    {
                        SetAllStainsSame("4A", value);
                    }
                    OnPropertyChanged(nameof(Sample4StainAIndex));
                    UpdateViewState();
                    if (IsChannel4Checked) { _stainASameIndex = value; }
                }
            }
        }

        public int Sample1StainBIndex
        {
            get
            {
                // Same lookup as the A getters but against StainBDyes, so a B stain absent from
                // that list reads as -1.
                int result = 0;
                if (_s1?.StainB != null)
                {
                    result = StainBDyes.IndexOf(_s1?.StainB);
                }

                return result;
            }
            set
            {

                if (_s1 != null)
                {
                    // Index 0 or below clears the B stain; a positive index must be below
                    // StainBDyes.Count.
                    _s1.StainB = value <= 0 ? null : StainBDyes[value];
                    if (_isAgentOrStainTypeSame && IsSample1StainEnabled)
                    {
                        SetAllStainsSame("1B", value);
                    }
                    OnPropertyChanged(nameof(Sample1StainBIndex));
                    UpdateViewState();
                    // Keeps _stainBSameIndex in step while channel 1 is checked.
                    if (IsChannel1Checked) { _stainBSameIndex = value; }
                }
            }
        }

        public int Sample2StainBIndex
        {
            get
            {
                int result = 0;
                if (_s2?.StainB != null)
                {
                    result = StainBDyes.IndexOf(_s2?.StainB);
                }

                return result;
            }
            set
            {
                if (_s2 != null)
                {
                    // Index 0 or below clears the B stain; any other index must fall inside
                    // StainBDyes.
                    _s2.StainB = value <= 0 ? null : StainBDyes[value];
                    if (_isAgentOrStainTypeSame && IsSample2StainEnabled)
                    {
                        SetAllStainsSame("2B", value);
                    }
                    OnPropertyChanged(nameof(Sample2StainBIndex));
                    UpdateViewState();
                    if (IsChannel2Checked) { _stainBSameIndex = value; }
                }
            }
        }

        public int Sample3StainBIndex
        {
            get
            {
                int result = 0;
                if (_s3?.StainB != null)
                {
                    result = StainBDyes.IndexOf(_s3?.StainB);
                }

                return result;
            }
            set
            {
                if (_s3 != null)
                {
                    // Index 0 or below clears the B stain; any other index must fall inside
                    // StainBDyes.
                    _s3.StainB = value <= 0 ? null : StainBDyes[value];
                    if (_isAgentOrStainTypeSame && IsSample3StainEnabled)
                    {
                        SetAllStainsSame("3B", value);
                    }
                    OnPropertyChanged(nameof(Sample3StainBIndex));
                    UpdateViewState();
                    if (IsChannel3Checked) { _stainBSameIndex = value; }
                }
            }
        }

        public int Sample4StainBIndex
        {
            get
            {
                int result = 0;
                if (_s4?.StainB != null)
                {
                    result = StainBDyes.IndexOf(_s4?.StainB);
                }

                return result;
            }
            set
            {
                if (_s4 != null)
                {
                    // Index 0 or below clears the B stain; any other index must fall inside
                    // StainBDyes.
                    _s4.StainB = value <= 0 ? null : StainBDyes[value];
                    if (_isAgentOrStainTypeSame && IsSample4StainEnabled)
                    {
                        SetAllStainsSame("4B", value);
                    }
                    OnPropertyChanged(nameof(Sample4StainBIndex));
                    UpdateViewState();
                    if (IsChannel4Checked) { _stainBSameIndex = value; }
                }
            }
        }

        /// <summary>
        /// In src, the digit is the source channel and the letter is the stain list. Each named
        /// case writes the other three records directly. An enabled record gets the dye at index
        /// when index &gt; 0, and anything else gets null. Example "2A" with index 3 and channels
        /// 1, 2 and 4 enabled: _s1 and _s4 get StainADyes[3], _s3 gets null, and _s2 is left to the
        /// caller.
        /// </summary>
        public void SetAllStainsSame(string src, int index) {
            switch (src) {
                // The named cases skip any other sample record that is missing.
                case "1A":
                    if (_s2 != null) _s2.StainA = index > 0 && IsSample2StainEnabled ?  StainADyes[index] : null;
                    if (_s3 != null) _s3.StainA = index > 0 && IsSample3StainEnabled ? StainADyes[index] : null;
                    if (_s4 != null) _s4.StainA = index > 0 && IsSample4StainEnabled ? StainADyes[index] : null;
                    break;
                case "2A":
                    if (_s1 != null) _s1.StainA = index > 0 && IsSample1StainEnabled ? StainADyes[index] : null;
                    if (_s3 != null) _s3.StainA = index > 0 && IsSample3StainEnabled ? StainADyes[index] : null;
                    if (_s4 != null) _s4.StainA = index > 0 && IsSample4StainEnabled ? StainADyes[index] : null;
                    break;
                case "3A":
                    if (_s1 != null) _s1.StainA = index > 0 && IsSample1StainEnabled ? StainADyes[index] : null;
                    if (_s2 != null) _s2.StainA = index > 0 && IsSample2StainEnabled ? StainADyes[index] : null;
                    if (_s4 != null) _s4.StainA = index > 0 && IsSample4StainEnabled ? StainADyes[index] : null;
                    break;
                case "4A":
                    if (_s1 != null) _s1.StainA = index > 0 && IsSample1StainEnabled ? StainADyes[index] : null;
                    if (_s2 != null) _s2.StainA = index > 0 && IsSample2StainEnabled ? StainADyes[index] : null;
                    if (_s3 != null) _s3.StainA = index > 0 && IsSample3StainEnabled ? StainADyes[index] : null;
                    break;
                case "1B":
                    if (_s2 != null) _s2.StainB = index > 0 && IsSample2StainEnabled ? StainBDyes[index] : null;
                    if (_s3 != null) _s3.StainB = index > 0 && IsSample3StainEnabled ? StainBDyes[index] : null;
                    if (_s4 != null) _s4.StainB = index > 0 && IsSample4StainEnabled ? StainBDyes[index] : null;
                    break;
                case "2B":
                    if (_s1 != null) _s1.StainB = index > 0 && IsSample1StainEnabled ? StainBDyes[index] : null;
                    if (_s3 != null) _s3.StainB = index > 0 && IsSample3StainEnabled ? StainBDyes[index] : null;
                    if (_s4 != null) _s4.StainB = index > 0 && IsSample4StainEnabled ? StainBDyes[index] : null;
                    break;
                case "3B":
                    if (_s1 != null) _s1.StainB = index > 0 && IsSample1StainEnabled ? StainBDyes[index] : null;
                    if (_s2 != null) _s2.StainB = index > 0 && IsSample2StainEnabled ? StainBDyes[index] : null;
                    if (_s4 != null) _s4.StainB = index > 0 && IsSample4StainEnabled ? StainBDyes[index] : null;
                    break;
                case "4B":
                    if (_s1 != null) _s1.StainB = index > 0 && IsSample1StainEnabled ? StainBDyes[index] : null;
                    if (_s2 != null) _s2.StainB = index > 0 && IsSample2StainEnabled ? StainBDyes[index] : null;
                    if (_s3 != null) _s3.StainB = index > 0 && IsSample3StainEnabled ? StainBDyes[index] : null;
                    break;
                // Any other src writes both lists on all four records using the same index, so
                // that index must be valid in each non-empty list. Each block is skipped whole
                // when its list is empty or _s1 is null.
                default:
                    if (StainADyes.Count > 0 && _s1 != null) { 
                        _s1.StainA = index > 0 && IsSample1StainEnabled ? StainADyes[index] : null;
                        if (_s2 != null) _s2.StainA = index > 0 && IsSample2StainEnabled ? StainADyes[index] : null;
                        if (_s3 != null) _s3.StainA = index > 0 && IsSample3StainEnabled ? StainADyes[index] : null;
                        if (_s4 != null) _s4.StainA = index > 0 && IsSample4StainEnabled ? StainADyes[index] : null;
                    }
                    if (StainBDyes.Count > 0 && _s1 != null)
                    {
                        _s1.StainB = index > 0 && IsSample1StainEnabled ? StainBDyes[index] : null;
                        if (_s2 != null) _s2.StainB = index > 0 && IsSample2StainEnabled ? StainBDyes[index] : null;
                        if (_s3 != null) _s3.StainB = index > 0 && IsSample3StainEnabled ? StainBDyes[index] : null;
                        if (_s4 != null) _s4.StainB = index > 0 && IsSample4StainEnabled ? StainBDyes[index] : null;
                    }
                    break;
            }
            // All eight index properties are raised, because the records were changed without
            // going through their setters.
            OnPropertyChanged(nameof(Sample1StainAIndex));
            OnPropertyChanged(nameof(Sample2StainAIndex));
            OnPropertyChanged(nameof(Sample3StainAIndex));
            OnPropertyChanged(nameof(Sample4StainAIndex));
            OnPropertyChanged(nameof(Sample1StainBIndex));
            OnPropertyChanged(nameof(Sample2StainBIndex));
            OnPropertyChanged(nameof(Sample3StainBIndex));
            OnPropertyChanged(nameof(Sample4StainBIndex));
        }

        private void UpdateCartridgeDefinition() {
            // Cleared first, so another cartridge change during this reload flags a fresh reload.
            _updateCartridgeDefinition = false;

            _s1 = GetSampleData(1);
            _s2 = GetSampleData(2);
            _s3 = GetSampleData(3);
            _s4 = GetSampleData(4);
            // The dye lists must exist before the index setters below run, because those setters
            // index into them.
            UpdateStainSelections();

            IsChannel1Visible = _s1 != null;
            // The check state comes from the record's Enabled flag. The setter writes it back
            // through EnableSample, and when it is false it clears that sample's stains,
            // concentration and name.
            IsChannel1Checked = _s1 != null ? _s1.Enabled : false;
            // Names are cleared on every channel, including enabled ones. The setter ignores this
            // for missing records.
            Sample1Name = "";

            IsChannel2Visible = _s2 != null;
            IsChannel2Checked = _s2 != null ? _s2.Enabled : false;
            Sample2Name = "";

            IsChannel3Visible = _s3 != null;
            IsChannel3Checked = _s3 != null ? _s3.Enabled : false;
            Sample3Name = "";

            IsChannel4Visible = _s4 != null;
            IsChannel4Checked = _s4 != null ? _s4.Enabled : false;
            Sample4Name = "";

            // The shared values are reset before "same" is switched on, so the push sets each
            // sample's stains to None and concentration to "". For example, an enabled sample with
            // StainA at index 2 and concentration 5 ends with StainA null and concentration -1,
            // displayed as "".
            _stainASameIndex = 0;
            _stainBSameIndex = 0;
            _agentSameConc = "";
            IsAgentOrStainTypeSame = true;

            // Raised explicitly because the concentration setters return without notifying when
            // the display was already "".
            OnPropertyChanged(nameof(Sample1AgentConcStr));
            OnPropertyChanged(nameof(Sample2AgentConcStr));
            OnPropertyChanged(nameof(Sample3AgentConcStr));
            OnPropertyChanged(nameof(Sample4AgentConcStr));
        }


        private void UpdateStainSelections()
        {
            // Each build adds a "None" entry, so after the first call every later call returns
            // here. A cartridge change keeps the first lists and labels.
            if (StainADyes != null && StainADyes.Count>0) { return; }
            StainALabel = ImagingMode.GetNameLabel(
                SystemData.CentralPCConfig.ImagingConfiguration.StainAImageMode?.Name);
            StainBLabel = ImagingMode.GetNameLabel(
                SystemData.CentralPCConfig.ImagingConfiguration.StainBImageMode?.Name);
            var a = new List<StainConfig>();
            // The "None" entry sits at index 0 in both lists. The index setters map 0 to null, and
            // the getters return 0 for a null stain.
            a.Add(new StainConfig() { DyeName = "None", ImagingModeName = ImagingModeName.None });
            var b = new List<StainConfig>();
            b.Add(new StainConfig() { DyeName = "None", ImagingModeName = ImagingModeName.None });
            foreach (var dye in SystemData.CentralPCConfig.StainConfiguration.Stains)
            {
                // A dye goes to the A list when its mode matches the A imaging mode, otherwise to
                // B when it matches the B mode. A dye matching both goes only to A, and one
                // matching neither is left out.
                if (dye.ImagingModeName == SystemData.CentralPCConfig.ImagingConfiguration.StainAImageMode?.Name)
                {
                    a.Add(dye);
                } else if (dye.ImagingModeName == SystemData.CentralPCConfig.ImagingConfiguration.StainBImageMode?.Name)
                {
                    b.Add(dye);
                }
            }
            // Assigning through the setters raises change notifications and reruns
            // UpdateViewState.
            StainADyes = a;
            StainBDyes = b;
        }

        private void UpdateViewState()
        {
            // Completeness is judged by the shared setup data, not by this view's fields. The
            // setters call this after their edits, so the step state follows each change.
            bool complete = SystemData.SetupExperimentData.AreAllEnabledSamplePropertyDefined();
            State = complete ? ViewStepStates.Complete : ViewStepStates.Incomplete;
        }

    }

}
