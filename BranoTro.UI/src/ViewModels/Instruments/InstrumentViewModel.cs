/*
 * Presents one instrument's session data as bindable state for a WPF view, and turns user commands
 * into navigation requests or calls on the central controller. The constructor subscribes to the
 * SessionInsData PropertyChanged event and to two aggregated events. Every data change except
 * NeedUserAttention runs UpdateFromViewModel, which copies connection, pairing, experiment,
 * temperature and version data into notifying properties, derives a ready-status string, and
 * refreshes command availability. A 20-second timer runs only while an active experiment exists
 * and refreshes remaining time and progress between data changes. Clear detaches the subscriptions
 * and stops the timer.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using BranoTro.CntControl;
using BranoTro.Common;
using BranoTro.Common.DataModel.Protocol;
using BranoTro.Common.Extensions;
using BranoTro.Common.OS;
using BranoTro.Common.Strings.Properties;
using BranoTro.Common.UI;
using BranoTro.DataModel;
using BranoTro.MessagingInterfaces;
using BrineTo.DataModel;
using Prism.Commands;
using Prism.Regions;
using Prism.Services.Dialogs;
using Ookii.Dialogs.Wpf;
using BranoTro.Common.Event;
using System.ComponentModel;
using System.Timers;
using Unity;

namespace BranoTro.UI.ViewModels.Instruments
{
	internal class InstrumentViewModel : BaseViewModel
	{
		#region Commands
		/// <summary>
		/// PairInstrumentCommand, UnpairInstrumentCommand and UpdateInstrumentCommand keep public
		/// setters, but the constructor assigns all ten commands once. Their can-execute results
		/// are re-queried at the end of UpdateFromViewModel.
		/// </summary>
		public DelegateCommand PairInstrumentCommand { get; set; }
		public DelegateCommand UnpairInstrumentCommand { get; set; }
		public DelegateCommand UpdateInstrumentCommand { get; set; }
		public DelegateCommand EditInstrumentCommand { get; private set; }
		public DelegateCommand AddInstrumentCommand { get; private set; }
		public DelegateCommand DownloadLogCommand { get; private set; }
		public DelegateCommand ShippingPreparationCommand { get; private set; }
		public DelegateCommand CalibrateCoreCommand { get; private set; }
		public DelegateCommand MoveToLeftCommand { get; private set; }
		public DelegateCommand MoveToRightCommand { get; private set; }
		#endregion

		/// <summary>
		/// Shared session record for this instrument. It is the single source every displayed
		/// property is copied from, and it is written back to for the post-run temperature and the
		/// download state.
		/// </summary>
		private SessionInsData _insData;

		/// <summary>
		/// Exposed so views and the move predicates can reach the instrument ID and configuration
		/// directly.
		/// </summary>
		public SessionInsData InstrumentData => _insData;

		/// <summary>
		/// Starts empty so a binding has a non-null string before the first refresh copies the
		/// session's address.
		/// </summary>
		private string _ipAddress = string.Empty;

		/// <summary>
		/// Plain auto-property with no change notification of its own. The IsSoftwareCompatible
		/// setter swaps its text and raises the notification for it.
		/// </summary>
		public string SoftwareVersionMatchText { get; set; } = BranoTroStrings.SoftwareVersionMatchText;

		/// <summary>
		/// is this a standard or compatible card
		/// </summary>
		private bool _isStandardCard = true;

		private string _machineName;

		private string _coreModule;

		private string _modelNumber;

		private int? _defaultTemperature;

		private bool _softwareCompatible;

		private bool _isConnected;

		private bool _isPaired;

		private bool _isErrored;

		private bool _isIPdefined;

		private string _reasonNoSelect;

		private bool _isIdle;

		private bool _isPostRunheating;

		private bool _selectionProhibited;

		private string _softwareVersionAndBuild = "";

		private string _softwareVersion = "";

		private string _instrumentReadyStatus;

		private InstrumentProtocol _currentProtocol;

		private ProtocolStep _currentProtocolStep;

		private ProtocolOperation _currentProtocolOperation;

		private string _protocolName;

		private string _remainingTime;

		private string _remainingTimeAbrv;

		private string _startedByUser;

		private string _agentConcentration;

		private bool _isExperimentActive;

		private bool _showExperimentRemainingTime;

		private bool _showExperimentNeedAttention;

		private string _cartridgeName;

		private string _experimentName;

		private Temperature _temperatureSet;

		private double _protocolProgress;

		/// <summary>
		/// Polls the active protocol every 20 seconds. UpdateFromViewModel enables it exactly when
		/// ActiveExperiment is non-null, and Clear disables it.
		/// </summary>
		private Timer _progressTimer;

		/// <summary>
		/// Resolved once from the Unity container. OnUpdateInstrument reads its ExperimentLogBusy
		/// flag to refuse a software update during a log transfer.
		/// </summary>
		private ExperimentLogController experimentController;

		/// <summary>
		/// The add action applies only while no IP address has been defined for this slot.
		/// </summary>
		public bool CanAddInstrument => IsIPdefined == false;

		/// <summary>
		/// Pairing needs a defined address on an instrument that is neither connected nor paired.
		/// Once paired but disconnected, unpairing becomes available instead.
		/// </summary>
		public bool CanPairInstrument => IsIPdefined && IsConnected == false && IsPaired == false;

		public bool IsConnectedInstrument => IsIPdefined && IsConnected;

		/// <summary>
		/// This is the mirror of CanPairInstrument: the address is defined, the instrument is
		/// disconnected, and it is already paired.
		/// </summary>
		public bool CanUnpairInstrument => IsIPdefined && IsConnected == false && IsPaired;

		/// <summary>
		/// The first clause is false when the instrument is the only one in the list, being both
		/// first and last. The second clause is false when it is first. With three instruments,
		/// only the second and third can move left, and a single instrument can move neither way.
		/// </summary>
		public bool CanMoveToLeft => !(CentralControl.IsInstrumentFirstOnTheList(InstrumentData.InstrumentID) && CentralControl.IsInstrumentLastOnTheList(InstrumentData.InstrumentID)) && !CentralControl.IsInstrumentFirstOnTheList(InstrumentData.InstrumentID);

		public bool CanMoveToRight => !(CentralControl.IsInstrumentFirstOnTheList(InstrumentData.InstrumentID) && CentralControl.IsInstrumentLastOnTheList(InstrumentData.InstrumentID)) && !CentralControl.IsInstrumentLastOnTheList(InstrumentData.InstrumentID);
		/// <summary>
		/// Actions need a connected, paired instrument with compatible software. Protocol commands,
		/// in the next property, additionally exclude the Error state.
		/// </summary>
		public bool CanExecuteInstrumentActions => IsConnected && IsPaired && IsSoftwareCompatible == true;
		public bool CanExecuteInstrumentProtocols => IsConnected && IsPaired && !IsErrored && IsSoftwareCompatible == true;
		public bool IsStandardCard
		{
			get => _isStandardCard;
			set
			{
				_isStandardCard = value;
				OnPropertyChanged(nameof(IsStandardCard));
			}
		}

		public string MachineName
		{
			get => _machineName;
			set
			{
				_machineName = value;
				OnPropertyChanged(nameof(MachineName));
			}
		}

		/// <summary>
		/// Returns a resource key for the icon. Any null in the configuration chain compares
		/// unequal to true, so an instrument with unknown configuration gets the plain icon.
		/// </summary>
		public string InstrumentIconID => InstrumentData?.InstrumentConfiguration?.MgCore?.InstalledCoreConfig?.ThermalControlUnit?.HasThermalControl == true ? "TemperatureControlledInstrumentIcon" : "InstrumentIcon";

		public bool HasTemperatureControl => InstrumentData?.InstrumentConfiguration?.MgCore?.InstalledCoreConfig?.ThermalControlUnit?.HasThermalControl == true;

		public ProtocolStep CurrentProtocolStep
		{
			get => _currentProtocolStep;
			set
			{
				_currentProtocolStep = value;
				OnPropertyChanged(nameof(CurrentProtocolStep));
			}
		}

		public ProtocolOperation CurrentProtocolOperation
		{
			get => _currentProtocolOperation;
			set
			{
				_currentProtocolOperation = value;
				OnPropertyChanged(nameof(CurrentProtocolOperation));
			}
		}

		public double ProtocolProgress
		{
			get => _protocolProgress;
			set
			{
				_protocolProgress = value;
				OnPropertyChanged(nameof(ProtocolProgress));
			}
		}

		public string RemainingTimeAbrv
		{
			get => _remainingTimeAbrv;
			set
			{
				_remainingTimeAbrv = value;
				OnPropertyChanged(nameof(RemainingTimeAbrv));
			}
		}

		public string RemainingTime
		{
			get => _remainingTime;
			set
			{
				_remainingTime = value;
				OnPropertyChanged(nameof(RemainingTime));
			}
		}

		public string StartedByUser
		{
			get => _startedByUser;
			set
			{
				_startedByUser = value;
				OnPropertyChanged(nameof(StartedByUser));
			}
		}

		public string AgentConcentration
		{
			get => _agentConcentration;
			set
			{
				_agentConcentration = value;
				OnPropertyChanged(nameof(AgentConcentration));
			}
		}

		public InstrumentProtocol Protocol
		{
			get => _currentProtocol;
			set
			{
				_currentProtocol = value;
				OnPropertyChanged(nameof(Protocol));
			}
		}

		public string ProtocolName
		{
			get => _protocolName;
			set
			{
				_protocolName = value;
				OnPropertyChanged(nameof(ProtocolName));
			}
		}

		public string CartridgeName
		{
			get => _cartridgeName;
			set
			{
				_cartridgeName = value;
				OnPropertyChanged(nameof(CartridgeName));
			}
		}

		public string CoreModule
		{
			get => _coreModule;
			set
			{
				_coreModule = value;
				OnPropertyChanged(nameof(CoreModule));
			}
		}

		public string ModelNumber
		{
			get => _modelNumber;
			set
			{
				_modelNumber = value;
				OnPropertyChanged(nameof(ModelNumber));
			}
		}

		public string ExperimentName
		{
			get => _experimentName;
			set
			{
				_experimentName = value;
				OnPropertyChanged(nameof(ExperimentName));
			}
		}

		public Temperature TemperatureSet
		{
			get => _temperatureSet;
			set
			{
				_temperatureSet = value;
				OnPropertyChanged(nameof(TemperatureSet));
				// TemperatureSetName, TemperatureIconID and HasTemperatureIcon are computed from
				// TemperatureSet and have no setters, so their notifications must be raised here
				// for bindings to refresh.
				OnPropertyChanged(nameof(TemperatureSetName));
				OnPropertyChanged(nameof(TemperatureIconID));
				OnPropertyChanged(nameof(HasTemperatureIcon));
			}
		}

		public string TemperatureSetName => TemperatureSet.GetDisplayName();

		public string TemperatureIconID => TemperatureSet.GetIconID();

		public bool HasTemperatureIcon => !string.IsNullOrEmpty(TemperatureSet.GetIconID());

		public int? DefaultTemperature
		{
			get => _defaultTemperature;
			set
			{
				_defaultTemperature = value;
				OnPropertyChanged(nameof(DefaultTemperature));
			}
		}

		public string IPAddress
		{
			get => _ipAddress;
			set
			{
				_ipAddress = value;
				OnPropertyChanged(nameof(IPAddress));
			}
		}

		public bool IsConnected
		{
			get => _isConnected;
			set
			{
				_isConnected = value;
				OnPropertyChanged(nameof(IsConnected));
				// IsEnabled is computed from this flag, so its binding must be told to re-read.
				OnPropertyChanged(nameof(IsEnabled));
			}
		}

		public bool IsIPdefined
		{
			get => _isIPdefined;
			set
			{
				_isIPdefined = value;
				OnPropertyChanged(nameof(IsIPdefined));
			}
		}

		public bool IsPaired
		{
			get => _isPaired;
			set
			{
				_isPaired = value;
				OnPropertyChanged(nameof(IsPaired));
			}
		}

		public bool IsIdle
		{
			get => _isIdle;
			set
			{
				_isIdle = value;
				OnPropertyChanged(nameof(IsIdle));
				OnPropertyChanged(nameof(IsEnabled));
			}
		}

		public bool IsPostRunHeating
		{
			get => _isPostRunheating;
			set
			{
				_isPostRunheating = value;
				OnPropertyChanged(nameof(IsPostRunHeating));
				OnPropertyChanged(nameof(IsEnabled));
			}
		}

		public bool IsErrored
		{
			get => _isErrored;
			set
			{
				_isErrored = value;
				OnPropertyChanged(nameof(IsErrored));
				OnPropertyChanged(nameof(IsEnabled));
			}
		}

		public bool IsExperimentActive
		{
			get => _isExperimentActive;
			set
			{
				_isExperimentActive = value;
				OnPropertyChanged(nameof(IsExperimentActive));
			}
		}

		public bool ShowExperimentRemainingTime
		{
			// The stored flag is ANDed with IsExperimentActive on read, so the indicator hides as
			// soon as the experiment stops, even if the flag is still set.
			get => _showExperimentRemainingTime && IsExperimentActive;
			set
			{
				_showExperimentRemainingTime = value;
				OnPropertyChanged(nameof(ShowExperimentRemainingTime));
			}
		}

		public bool ShowExperimentNeedAttention
		{
			get => _showExperimentNeedAttention && IsExperimentActive;
			set
			{
				_showExperimentNeedAttention = value;
				OnPropertyChanged(nameof(ShowExperimentNeedAttention));
			}
		}

		public bool SelectionProhibited
		{
			get => _selectionProhibited;
			set
			{
				_selectionProhibited = value;
				OnPropertyChanged(nameof(SelectionProhibited));
				OnPropertyChanged(nameof(IsEnabled));
			}
		}

		public string ReasonNoSelect
		{
			get => _reasonNoSelect;
			set
			{
				_reasonNoSelect = value;
				OnPropertyChanged(nameof(ReasonNoSelect));
			}
		}

		/// <summary>
		/// Requires Idle or PostRunHeating. If either holds, it also requires paired, connected and
		/// not prohibited. For example, idle, paired, connected and not prohibited gives true,
		/// while Running gives false regardless of the other flags.
		/// </summary>
		public bool IsEnabled => (!(_isIdle || _isPostRunheating)) ? false : _isPaired && _isConnected && !_selectionProhibited;

		public bool IsSoftwareCompatible
		{
			get => _softwareCompatible;
			set
			{
				_softwareCompatible = value;
				// Each assignment picks the matching text. Because the text property does not
				// notify by itself, both notifications are raised after the switch.
				if (true == _softwareCompatible)
				{
					SoftwareVersionMatchText = BranoTroStrings.SoftwareVersionMatchText;
				}
				else
				{
					SoftwareVersionMatchText = BranoTroStrings.SoftwareVersionMismatchText;
				}
				OnPropertyChanged(nameof(IsSoftwareCompatible));
				OnPropertyChanged(nameof(SoftwareVersionMatchText));
			}
		}

		public string SoftwareVersionAndBuild
		{
			get => _softwareVersionAndBuild;
			set
			{
				_softwareVersionAndBuild = value;
				OnPropertyChanged(nameof(SoftwareVersionAndBuild));
			}
		}

		public string SoftwareVersion
		{
			get => _softwareVersion;
			set
			{
				_softwareVersion = value;
				OnPropertyChanged(nameof(SoftwareVersion));
			}
		}

		public string InstrumentReadyStatus
		{
			get => _instrumentReadyStatus;
			set
			{
				_instrumentReadyStatus = value;
				OnPropertyChanged(nameof(InstrumentReadyStatus));
			}
		}


		/// <summary>
		/// The commands must exist before the final UpdateFromViewModel call, because that method
		/// calls RaiseCanExecuteChanged on each of them. The timer is created disabled, and that
		/// same call enables it if an experiment is already active.
		/// </summary>
		public InstrumentViewModel(IRegionManager regionManager, IDialogService dialogService, SessionInsData insData) : base(regionManager, dialogService)
		{
			_insData = insData;
			experimentController = UnityIoC.AppContainer.Resolve<ExperimentLogController>();

			_insData.PropertyChanged += _insData_PropertyChanged;
			EventAggregator.GetEvent<Common.Event.ProtocolThermalRegulationEndedEvent>().Subscribe(OnProtocolThermalRegulationEnded);
			EventAggregator.GetEvent<PostRunInformationEvent>().Subscribe(OnUpdatePostRunInformation);

			_progressTimer = new Timer();
			_progressTimer.Enabled = false;
			// The System.Timers.Timer here has no SynchronizingObject, so Elapsed runs on a
			// thread-pool thread rather than the UI thread.
			_progressTimer.Interval = 20000; // 20 second interval
			_progressTimer.Elapsed += _progressTimer_Elapsed;

			PairInstrumentCommand = new DelegateCommand(OnPairInstrument, () => CanPairInstrument);
			UnpairInstrumentCommand = new DelegateCommand(OnUnpairInstrument, () => CanUnpairInstrument);
			UpdateInstrumentCommand = new DelegateCommand(OnUpdateInstrument, () => IsSoftwareCompatible == false);
			EditInstrumentCommand = new DelegateCommand(EditInstrument, () => CanExecuteInstrumentActions);
			AddInstrumentCommand = new DelegateCommand(AddInstrument);
			DownloadLogCommand = new DelegateCommand(DownloadLogs, () => CanExecuteInstrumentActions);
			ShippingPreparationCommand = new DelegateCommand(OnShippingPreparation, () => CanExecuteInstrumentProtocols);
			CalibrateCoreCommand = new DelegateCommand(OnCalibrateCore, () => CanExecuteInstrumentProtocols);
			MoveToLeftCommand = new DelegateCommand(OnMoveToLeft);
			MoveToRightCommand = new DelegateCommand(OnMoveToRight);

			LCLog.Debug("InstrumentViewModel created");
			UpdateFromViewModel();
		}

		/// <summary>
		/// A change to NeedUserAttention updates only the two indicator flags, skipping the full
		/// refresh. Every other session property change recomputes all displayed state through
		/// UpdateFromViewModel.
		/// </summary>
		private void _insData_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// this processing bypasses queuing, to respond more quickly.
			if( e.PropertyName == nameof(SessionInsData.NeedUserAttention) )
			{
				this.ShowExperimentRemainingTime = this.IsExperimentActive && !_insData.NeedUserAttention;
				this.ShowExperimentNeedAttention = this.IsExperimentActive && _insData.NeedUserAttention;
			}
			else
			{
				UpdateFromViewModel();
			}
		}

		/// <summary>
		/// The event is broadcast for all instruments, so the GUID is compared with this session's
		/// ID before the temperature display is cleared.
		/// </summary>
		protected void OnProtocolThermalRegulationEnded(Guid instrumentGuid)
		{
			if (_insData != null && instrumentGuid == _insData.InstrumentID)
			{
				TemperatureSet = Temperature.Invalid;
			}
		}

		/// <summary>
		/// The tuple carries the instrument ID and the post-run temperature. The temperature is
		/// also stored on the session, where UpdateFromViewModel later reads it in the
		/// RunningScheduledTasks and PostRunHeating states.
		/// </summary>
		protected void OnUpdatePostRunInformation((Guid, Temperature, string) data)
		{
			if (_insData != null && data.Item1 == _insData.InstrumentID)
			{
				TemperatureSet = data.Item2;
				_insData.PostRunCurrTemperature = TemperatureSet;
			}
		}

		/// <summary>
		/// Undoes every subscription made in the constructor and stops the timer, so a discarded
		/// view model no longer reacts to session or aggregated events.
		/// </summary>
		public void Clear()
		{
			_insData.PropertyChanged -= _insData_PropertyChanged;
			EventAggregator.GetEvent<Common.Event.ProtocolThermalRegulationEndedEvent>().Unsubscribe(OnProtocolThermalRegulationEnded);
			EventAggregator.GetEvent<PostRunInformationEvent>().Unsubscribe(OnUpdatePostRunInformation);
			if (_progressTimer != null)
			{
				_progressTimer.Enabled = false;
				_progressTimer.Elapsed -= _progressTimer_Elapsed;
			}
		}

		/// <summary>
		/// The command is already gated on CanExecuteInstrumentActions. This check repeats the
		/// connection test before navigating InstrumentRegion to EditView with the session under
		/// the key ActiveInstrument.
		/// </summary>
		private void EditInstrument()
		{
			if (true == IsConnected)
			{
				var navigationParams = new NavigationParameters();
				navigationParams.Add("ActiveInstrument", _insData);
				RegionManager.RequestNavigate("InstrumentRegion", "EditView", navigationParams);
			}
		}

		/// <summary>
		/// Has no can-execute predicate. The target view depends on the connection: a connected
		/// instrument opens EditView, and otherwise AddView opens, both receiving the session as
		/// ActiveInstrument.
		/// </summary>
		private void AddInstrument()
		{
			var navigationParams = new NavigationParameters();
			navigationParams.Add("ActiveInstrument", _insData);
			if (true == IsConnected)
			{
				RegionManager.RequestNavigate("InstrumentRegion", "EditView", navigationParams);
			}
			else
			{
				RegionManager.RequestNavigate("InstrumentRegion", "AddView", navigationParams);
			}
		}

		/// <summary>
		/// Builds a day/hour/minute phrase from localized labels, with a trailing space after each
		/// day or hour part. For example, 1 day 2 hours 14 minutes 45 seconds becomes "1 DayLabel 2
		/// HoursLabel 15 MinutesLabel", because more than 30 seconds adds one minute. With
		/// full_label false, singular and plural both use the abbreviated label.
		/// </summary>
		public string GetReadableTimeSpan(TimeSpan value, bool full_label = true)
		{
			var minuteText = full_label ? BranoTroStrings.MinuteLabel : BranoTroStrings.AbbreviatedMinuteLabel;
			var minuteTextPlural = full_label ? BranoTroStrings.MinutesLabel : BranoTroStrings.AbbreviatedMinuteLabel;
			var hourText = full_label ? BranoTroStrings.HourLabel : BranoTroStrings.AbbreviatedHourLabel;
			var hourTextPlural = full_label ? BranoTroStrings.HoursLabel : BranoTroStrings.AbbreviatedHourLabel;
			var dayText = full_label ? BranoTroStrings.DayLabel : BranoTroStrings.AbbreviatedDayLabel;
			var dayTextPlural = full_label ? BranoTroStrings.DaysLabel : BranoTroStrings.AbbreviatedDayLabel;

			// Anything under one minute returns early, including negative spans such as an overdue
			// estimate. This shows "< 1" with the singular minute label.
			if( value.TotalMinutes < 1)
			{
				return "< 1 " + minuteText;
			}
			var timeString = String.Empty;
			if (value.Days > 1)
			{
				timeString += String.Format("{0} {1} ", value.Days, dayTextPlural);
			}
			else if (value.Days == 1)
			{
				timeString += String.Format("{0} {1} ", value.Days, dayText);
			}
			if (value.Hours > 1)
			{
				timeString += String.Format("{0} {1} ", value.Hours, hourTextPlural);
			}
			else if (value.Hours == 1)
			{
				timeString += String.Format("{0} {1} ", value.Hours, hourText);
			}
			var minutes = value.Minutes;
			// round up on >30 seconds
			if (value.Seconds > 30)
			{
				minutes = minutes + 1;
			}
			// Zero minutes adds nothing. For example, exactly 2 hours returns "2 HoursLabel " with
			// its trailing space.
			if (minutes > 1)
			{
				timeString += String.Format("{0} {1}", minutes, minuteTextPlural);
			}
			else if (minutes == 1)
			{
				timeString += String.Format("{0} {1}", minutes, minuteText);
			}
			return timeString;
		}

		/// <summary>
		/// Copies the session into properties in a fixed order. The flags come first, then
		/// experiment data and temperature, then versions, and then a status chain that may
		/// override the temperature. Command availability is refreshed last, because every
		/// predicate reads the flags set above.
		/// </summary>
		private void UpdateFromViewModel()
		{
			IPAddress = _insData.IPAddress;
			IsIPdefined = _insData.IsIPDefined;
			IsConnected = _insData.IsConnected;
			IsPaired = _insData.IsPaired;
			MachineName = _insData.InstrumentProductInfo.InstrumentName;
			IsExperimentActive = _insData.InstrumentState == InstrumentState.Running;
			ShowExperimentRemainingTime = IsExperimentActive && !_insData.NeedUserAttention;
			ShowExperimentNeedAttention = IsExperimentActive && _insData.NeedUserAttention;
			// Blank or missing names show as "N/A", so the view never binds to an empty core
			// module or serial number.
			CoreModule = string.IsNullOrWhiteSpace(_insData.InstrumentConfiguration.MgCore?.InstalledCoreConfig?.Name) ? "N/A" : _insData.InstrumentConfiguration.MgCore.InstalledCoreConfig.Name;
			ModelNumber = string.IsNullOrWhiteSpace(_insData.InstrumentProductInfo.InstrumentSN) ? "N/A" : _insData.InstrumentProductInfo.InstrumentSN;
			IsIdle = _insData.InstrumentState == InstrumentState.Idle;
			IsPostRunHeating = _insData.InstrumentState == InstrumentState.PostRunHeating;
			IsErrored = _insData.InstrumentState == InstrumentState.Error;

			// The timer runs only while there is an experiment to poll.
			_progressTimer.Enabled = _insData.ActiveExperiment != null;
			if (_insData.ActiveExperiment != null)
			{
				ExperimentName = _insData.ActiveExperiment.ExperimentName;

				// temperature is set to off after the last run finishes -- override that if the run temperature is what we want to see.
				if(_insData.InstrumentState == InstrumentState.Running && !_insData.ActiveExperiment.TemperatureProtocolEndedDuringRun )
				{
					TemperatureSet = _insData.ActiveExperiment.RunTemperature;
				}
				else if(!IsPostRunHeating)
				{
					// don't assume temperature off after post run heating - same issue as above -- since this attribute isn't changed during post run heating.
					TemperatureSet = Temperature.Invalid;
				}

				// A null protocol makes the product null, and the coalesce turns that into 0.
				// Otherwise the result is multiplied by 100, so a returned 0.25 shows as 25.
				ProtocolProgress = _insData.ActiveExperiment.Protocol?.CalculateCompletionPercent() * 100 ?? 0;
				StartedByUser = _insData.ActiveExperiment.User;
				AgentConcentration = _insData.ActiveExperiment.AgentConcentration;
				Protocol = _insData.ActiveExperiment.Protocol;
				ProtocolName = _insData.ActiveExperiment.Protocol?.Name;
				CartridgeName = _insData.ActiveExperiment.Barcode;
				CurrentProtocolStep = _insData.ActiveExperiment.Protocol?.GetActiveProtocolStep();
				CurrentProtocolOperation = _insData.ActiveExperiment.Protocol?.GetActiveProtocolOperation();
			}
			else if (!IsPostRunHeating)
			{
				ExperimentName = null;
				TemperatureSet = Temperature.Invalid;
				ProtocolProgress = 0;
			}

			string versionOut = "";
			string buildOut = "";
			// The out values start empty, so the label still reads "Version:  / Build: " if
			// nothing is filled in.
			_insData.InstrumentProductInfo.GetSoftwareVersionAndBuild(out versionOut, out buildOut );
			SoftwareVersionAndBuild = "Version: " + versionOut + " / Build: " + buildOut;
			SoftwareVersion = _insData.InstrumentProductInfo.SoftwareVersion;

			// Compatibility is assumed first. Only the Incompatible branch below clears it,
			// so every other state reports the software as compatible.
			IsSoftwareCompatible = true;

			// The branches are checked in order, and only the first match sets the status. Pairing
			// and connection are tested before any instrument state, so an unpaired instrument
			// shows STATUS_Ready whatever its state.
			if (IsPaired == false)
			{
				InstrumentReadyStatus = BranoTroStrings.STATUS_Ready;
			}
			else if( IsConnected == false )
			{
				InstrumentReadyStatus = BranoTroStrings.STATUS_NotConnected;
			}
			else if (_insData.InstrumentState == InstrumentState.Incompatible)
			{
				InstrumentReadyStatus = BranoTroStrings.STATUS_IncompatibleVersion;
				IsSoftwareCompatible = false;
				IsStandardCard = false;
			}
			else if (_insData.InstrumentState == InstrumentState.Unknown)
			{
				InstrumentReadyStatus = BranoTroStrings.STATUS_Pending;
			}
			else if (_insData.InstrumentState == InstrumentState.Error)
			{
				InstrumentReadyStatus = BranoTroStrings.STATUS_Errored;
			}
			else if (_insData.InstrumentState == InstrumentState.Initializing)
			{
				InstrumentReadyStatus = BranoTroStrings.STATUS_Initializing;
			}
			else if (_insData.InstrumentState == InstrumentState.Idle)
			{
				InstrumentReadyStatus = BranoTroStrings.STATUS_Ready;
			}
			else if (_insData.InstrumentState == InstrumentState.RunningScheduledTasks)
			{
				InstrumentReadyStatus = BranoTroStrings.STATUS_RunningScheduledTasks;
				// Runs after the experiment block above, so the stored post-run temperature
				// replaces whatever that block chose.
				TemperatureSet = _insData.PostRunCurrTemperature;
			}
			else if (_insData.InstrumentState == InstrumentState.PostRunHeating)
			{
				InstrumentReadyStatus = BranoTroStrings.STATUS_PostRunHeating;
				TemperatureSet = _insData.PostRunCurrTemperature;
			}
			else if (_insData.InstrumentState == InstrumentState.RequiresCoreCalibration)
			{
				InstrumentReadyStatus = BranoTroStrings.STATUS_RequireCoreCalibration;
				IsStandardCard = false;
			}
			else if (_insData.InstrumentState == InstrumentState.RequiresOpticalCalibration)
			{
				InstrumentReadyStatus = BranoTroStrings.STATUS_RequireOpticalCalibration;
				IsStandardCard = false;

			}
			else if (_insData.InstrumentState == InstrumentState.Running && _insData.ActiveExperiment?.Protocol != null)
			{
				var remainingTime = _insData.ActiveExperiment.Protocol.GetEstimatedRemainingTime();
				RemainingTime = GetReadableTimeSpan(remainingTime);
				RemainingTimeAbrv = GetReadableTimeSpan(remainingTime, false);

				if (_insData.ActiveExperiment.Protocol.State == ProtocolState.PreProtocol ||
					_insData.ActiveExperiment.Protocol.State == ProtocolState.RUNNING)
				{
					InstrumentReadyStatus = BranoTroStrings.STATUS_In_Progress;
				}
				else if (_insData.ActiveExperiment.Protocol.State == ProtocolState.ABORTED)
				{
					InstrumentReadyStatus = BranoTroStrings.STATUS_Errored;
				}
				else
				{
					InstrumentReadyStatus = BranoTroStrings.STATUS_Ready;
				}
			}

			// The can-execute predicates read the flags just set, so buttons stay stale until
			// these are raised. The Can properties are not auto-notifying, which is why they are
			// announced explicitly.
			PairInstrumentCommand.RaiseCanExecuteChanged();
			UnpairInstrumentCommand.RaiseCanExecuteChanged();
			UpdateInstrumentCommand.RaiseCanExecuteChanged();
			EditInstrumentCommand.RaiseCanExecuteChanged();
			AddInstrumentCommand.RaiseCanExecuteChanged();
			DownloadLogCommand.RaiseCanExecuteChanged();
			ShippingPreparationCommand.RaiseCanExecuteChanged();
			CalibrateCoreCommand.RaiseCanExecuteChanged();
			OnPropertyChanged(nameof(CanAddInstrument));
			OnPropertyChanged(nameof(CanPairInstrument));
			OnPropertyChanged(nameof(IsConnectedInstrument));
			OnPropertyChanged(nameof(CanUnpairInstrument));
			OnPropertyChanged(nameof(CanExecuteInstrumentActions));
			OnPropertyChanged(nameof(CanExecuteInstrumentProtocols));
		}

		/// <summary>
		/// Guards against the experiment or protocol disappearing between ticks. Each tick
		/// recomputes both time strings and the progress percentage in the same way the running
		/// branch of UpdateFromViewModel does.
		/// </summary>
		private void _progressTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			if (_insData?.ActiveExperiment?.Protocol == null)
			{
				return;
			}

			var remainingTime = _insData.ActiveExperiment.Protocol.GetEstimatedRemainingTime();
			RemainingTime = GetReadableTimeSpan(remainingTime);
			RemainingTimeAbrv = GetReadableTimeSpan(remainingTime, false);
			ProtocolProgress = _insData.ActiveExperiment.Protocol?.CalculateCompletionPercent() * 100 ?? 0;
		}

		/// <summary>
		/// Refusal checks run in order: the instrument must not be busy, no log download may be
		/// pending, and the installed core must be a real one. Each refusal shows a toast and
		/// returns before any lookup.
		/// </summary>
		private void OnShippingPreparation()
		{
			try
			{
				if (_insData.InstrumentState == InstrumentState.Running || _insData.InstrumentState == InstrumentState.PostRunHeating || _insData.InstrumentState == InstrumentState.RunningScheduledTasks)
				{
					ToastNotifications.ShowInfoToast(BranoTroStrings.NOTIFICATION_Instrument_not_idle, true);
					return;
				}

				if (_insData.RequestFileDownload)
				{
					ToastNotifications.ShowInfoToast(BranoTroStrings.NOTIFICATION_WaitWhileDownloadLogInProgress, true);
					return;
				}

				if (!_insData.InstrumentConfiguration.MgCore.InstalledCoreConfig.IsRealCore())
				{
					ToastNotifications.ShowInfoToast(BranoTroStrings.NOTIFICATION_ShippingPreparation_Cannot_Be_Performed_WithInstalledCore, true);
					return;
				}

				// For EIS (includes Core or No-Core option via selection)

				// look up core shipping protocol name first, if not found then give up
				var transportProtocol = SystemData.GetConfigurationProtocols().FirstOrDefault(x => x.Name == "Shipping Preparation");
				if (transportProtocol == null)
				{
					ToastNotifications.ShowErrorToast(BranoTroStrings.ERROR_CannotLocateProtocol, false);
					return;
				}

				// look up compatible cartridge (there can be more than one)
				var compatibleCartridges = SystemData.GetCartridgeConfigurations().Where(x => transportProtocol.CartridgeTypes.Contains(x.CartridgeType));
				// The narrowing by core compatibility is applied only when the protocol matched at
				// least one cartridge. An empty result from either filter ends in the
				// cannot-locate-cartridge error.
				if (compatibleCartridges.Any())
				{
					compatibleCartridges = compatibleCartridges.Where(x => _insData.InstrumentConfiguration.MgCore.InstalledCoreConfig.CompatibleCartridges.Contains(x.CartridgeType));
				}

				if (!compatibleCartridges.Any())
				{
					ToastNotifications.ShowErrorToast(BranoTroStrings.ERROR_CannotLocateCartridge, false);
					return;
				}

				// Navigation parameters - protocol name is critical, others are optional for view display
				var navigationParams = new NavigationParameters();
				navigationParams.Add("ConfigProtocolName", "Shipping Preparation");
				navigationParams.Add("ActiveInstrument", _insData);
				navigationParams.Add("SelectionTitle", BranoTroStrings.CoreShippingMethodLabel);
				// The user chooses between two configured variants, with the core inside the
				// module or outside it. Each option maps a label to a protocol name for
				// ConfigProtocolSetupView.
				ObservableCollection<ConfigProtocolSelection> selections = new ObservableCollection<ConfigProtocolSelection>();
				selections.Add(new ConfigProtocolSelection(BranoTroStrings.CoreInEOSModule, "Shipping Preparation"));
				selections.Add(new ConfigProtocolSelection(BranoTroStrings.CoreOutsideEOSModule, "Shipping Preparation (No Core)"));
				navigationParams.Add("Selections", selections);
				RegionManager.RequestNavigate("InstrumentRegion", "ConfigProtocolSetupView", navigationParams);
			}
			catch (Exception e)
			{
				LCLog.Error($"Failed to initiate the shipping protocol: {e.Message}", e);

				ToastNotifications.ShowErrorToast(BranoTroStrings.ERROR_FailedToStartProtocol, false);
			}
		}

		private void OnCalibrateCore()
		{
			try
			{
				if (_insData.IsSimulated == true)
				{
					ToastNotifications.ShowInfoToast(string.Format(BranoTroStrings.NotAvailableInSimulationMode, "Core Calibration"), true);
					return;
				}

				// A missing configuration makes the expression null, which is not equal to false,
				// so only an explicit false refuses calibration here.
				if (_insData.InstrumentConfiguration?.MgCore?.InstalledCoreConfig?.CanBeCalibrated == false)
				{
					ToastNotifications.ShowInfoToast(BranoTroStrings.NOTIFICATION_Instrument_Cannot_BeCalibrated, true);
					return;
				}


				if (_insData.InstrumentState == InstrumentState.RequiresOpticalCalibration)
				{
					ToastNotifications.ShowInfoToast(string.Format(BranoTroStrings.NOTIFICATION_Instrument_not_calibrated, MachineName), true);
					return;
				}

				// Outside the RequiresCoreCalibration state, calibration needs the derived status
				// to be STATUS_Ready. This ties the check to the status chain in
				// UpdateFromViewModel.
				if (_insData.InstrumentState != InstrumentState.RequiresCoreCalibration && InstrumentReadyStatus != BranoTroStrings.STATUS_Ready)
				{
					ToastNotifications.ShowInfoToast(BranoTroStrings.NOTIFICATION_Instrument_not_idle, true);
					return;
				}

				if (_insData.InstrumentState == InstrumentState.PostRunHeating)
				{
					ToastNotifications.ShowInfoToast(BranoTroStrings.NOTIFICATION_Instrument_not_idle, true);
					return;
				}

				if (_insData.InstrumentState == InstrumentState.RunningScheduledTasks)
				{
					ToastNotifications.ShowInfoToast(BranoTroStrings.NOTIFICATION_Instrument_not_idle, true);
					return;
				}

				// Unlike shipping preparation, this checks file transfers on every instrument
				// through CentralControl, not only this session's download flag.
				if(CentralControl.AnyInstrumentFileTransferRunning)
				{
					ToastNotifications.ShowInfoToast(BranoTroStrings.NOTIFICATION_WaitWhileDownloadLogInProgress, true);
					return;
				}

				// look up core calibration protocol name first, if not found then give up
				var calibrationProtocol = SystemData.GetConfigurationProtocols().FirstOrDefault(x => x.Name == "Core Calibration");
				if (calibrationProtocol == null)
				{
					ToastNotifications.ShowErrorToast(BranoTroStrings.ERROR_CannotLocateProtocol, false);
					return;
				}

				// look up compatible cartridge (there can be more than one)
				var compatibleCartridges = SystemData.GetCartridgeConfigurations().Where(x => calibrationProtocol.CartridgeTypes.Contains(x.CartridgeType));
				// Uses the same two-stage cartridge filter as shipping preparation, first by
				// protocol cartridge types and then by the core's compatible cartridges.
				if (compatibleCartridges.Any())
				{
					compatibleCartridges = compatibleCartridges.Where(x => _insData.InstrumentConfiguration.MgCore.InstalledCoreConfig.CompatibleCartridges.Contains(x.CartridgeType));
				}

				if (!compatibleCartridges.Any())
				{
					ToastNotifications.ShowErrorToast(BranoTroStrings.ERROR_CannotLocateCartridge, false);
					return;
				}

				// Navigation parameters - protocol name is critical, others are optional for view display
				var navigationParams = new NavigationParameters();
				navigationParams.Add("ConfigProtocolName", "Core Calibration");
				navigationParams.Add("ActiveInstrument", _insData);
				RegionManager.RequestNavigate("InstrumentRegion", "ConfigProtocolSetupView", navigationParams);
			}
			catch (Exception e)
			{
				LCLog.Error("Failed to start Core Calibration: " + e.Message, e);
				ToastNotifications.ShowErrorToast(BranoTroStrings.ERROR_FailedToStartProtocol, false);
			}
		}

		/// <summary>
		/// Passes -1 for left and +1 for right as the offset in the central instrument list, whose
		/// order the CanMoveToLeft and CanMoveToRight predicates read.
		/// </summary>
		private void OnMoveToLeft()
		{
			CentralControl.MoveInstrumentOnTheList(_insData.InstrumentID, -1);
		}

		private void OnMoveToRight()
		{
			CentralControl.MoveInstrumentOnTheList(_insData.InstrumentID, 1);
		}

		/// <summary>
		/// async void, so the command returns immediately after the checks. Refusal happens when
		/// this instrument is running scheduled tasks or when any instrument is running an
		/// experiment.
		/// </summary>
		private async void DownloadLogs()
		{
			// Show Lavendar Toast if the Instrument is running Scheduled Tasks/Protocol when the user Command to Download log.
			if (_insData.InstrumentState == InstrumentState.RunningScheduledTasks)
			{
				ToastNotifications.ShowInfoToast(BranoTroStrings.NOTIFICATION_NoRunningScheduledTasksBeforeDownloadLogs, true);
				return;
			}

			if( CentralControl.AnyInstrumentRunningExperiment() )
			{
				ToastNotifications.ShowInfoToast(BranoTroStrings.NOTIFICATION_NoInstrumentRunningExperimentsBeforeDownloadLogs, true);
				return;
			}

			try
			{
				var dialog = new VistaFolderBrowserDialog();
				dialog.UseDescriptionForTitle = true;
				dialog.Description = BranoTroStrings.SelectDownloadFolderTitle;
				// ShowDialog returns a nullable bool, and only an explicit true, meaning a folder
				// was chosen, sends the request. Cancelling does nothing.
				if(dialog.ShowDialog() == true )
				{
					await SendDownloadLogsMessage(dialog.SelectedPath);
				}
			}
			catch (Exception e)
			{
				LCLog.Error($"Failed to send log download command: {e.Message}", e);
				ToastNotifications.ShowErrorToast(string.Format(BranoTroStrings.FailedToSendDownloadCommand, e.Message), false);
			}
		}

		private Task SendDownloadLogsMessage( string desitinationPath )
		{
			// The message is built and sent on a thread-pool task. Errors are caught inside the
			// task, so they reset the download flag and show a toast without reaching the caller's
			// catch.
			return Task.Run(() =>
			{
				try
				{
					LCLog.Info("OnTransmitDownloadLogsCommand");
				
					// The request code (38): DownloadLog is the instrument's reply code (39) in BranoTro.MessagingInterfaces and BranoTro.InsControl.
					var msg = new CommandMessage(CommandType.DownloadLogFiles);
					// The folder name is the instrument name plus "_Logs_" and a timestamp, made
					// path-safe and then combined with the chosen directory.
					var nameString = _insData.InstrumentProductInfo.InstrumentName + "_Logs_" + Utility.DateTimeToFileName(DateTimeOffset.Now, false);
					
					nameString = BranoTroEnvironment.MakeStringPathSafe(nameString);

					var logPath = System.IO.Path.Combine( desitinationPath, nameString );
					msg.CommandParams[ApiConstants.apiKeys[ParamsId.FullPathDownload]] = logPath;
					// Recording the destination on the session lets the rest of the program know
					// where the downloaded files should go.
					_insData.DownloadFolder = logPath;
					msg.TargetIPAddress = _insData.IPAddress;
					CentralControl.SendToInstrument(msg);

					// Set only after the send succeeds. OnShippingPreparation refuses to start
					// while this flag is true.
					_insData.RequestFileDownload = true;
				}
				catch (Exception e)
				{
					_insData.RequestFileDownload = false;
					string instrumentName = _insData.InstrumentProductInfo?.InstrumentName;
					if (string.IsNullOrEmpty(instrumentName))
					{
						// Falls back to a fixed label so the failure toast always names something.
						instrumentName = "EOS Module";
					}
					ToastNotifications.ShowErrorToast(string.Format(BranoTroStrings.DownloadLogsFailed, instrumentName, e.Message), false);
				}
			});
		}

		private void OnPairInstrument()
		{
			try
			{
				LCLog.Info("OnPairInstrument");
				// Connecting runs on a background task so the UI thread is not held, and the
				// method returns without waiting. The paired and connected flags update later
				// through session change notifications.
				Task.Run(() =>
				{
					CentralControl.ConnectInstrument(_insData.InstrumentID);
				});
			}
			catch (Exception ex)
			{
				LCLog.Error($"OnPairInstrument error: {ex.Message}", ex);
			}
		}

		private void OnUnpairInstrument()
		{
			try
			{
				LCLog.Info("OnUnpairInstrument");
				// Runs synchronously, and the removal toast appears only if the call returns
				// without throwing.
				CentralControl.UnpairInstrument(_insData.InstrumentID);
				ToastNotifications.ShowInfoToast(string.Format(BranoTroStrings.NOTIFICATION_InstrumentRemoved, _insData.InstrumentProductInfo.InstrumentName), true);
			} 
			catch(Exception ex)
			{
				LCLog.Error($"OnUnpairInstrument error: {ex.Message}", ex);
			}
		}

		/// <summary>
		/// The command is enabled only when the software is incompatible. The update is refused
		/// while the instrument is busy or a log transfer is active.
		/// </summary>
		private void OnUpdateInstrument()
		{
			try
			{
				LCLog.Info("Update instrument software");
				if (_insData.InstrumentState == InstrumentState.Running || _insData.InstrumentState == InstrumentState.PostRunHeating || _insData.InstrumentState == InstrumentState.RunningScheduledTasks)
				{
					ToastNotifications.ShowInfoToast(BranoTroStrings.NOTIFICATION_Instrument_not_idle, true);
					return;
				}

				if (this.experimentController.ExperimentLogBusy == true)
				{
					// Don't display the popup window to upgrade Software, warn user that the instrument is in log download process.
					ToastNotifications.ShowWarningToast(BranoTroStrings.UnableToUpgradeSoftwareDuringTransfer, true);
					return;
				}
				else
				{
					var navigationParams = new NavigationParameters();
					// This view receives the session under the key InstrumentData, not
					// ActiveInstrument as the other views do.
					navigationParams.Add("InstrumentData", _insData);
					RegionManager.RequestNavigate("InstrumentRegion", "UpdateSoftwareView", navigationParams);
				}
			}
			catch (Exception ex)
			{
				LCLog.Error("Error updating instrument software : " + ex.Message);
			}
		}
	}
}
