/*
 * Drives a protocol page: the user loads a protocol file, it is parsed and can be transmitted to
 * the selected instrument, and the page then follows that instrument's running protocol through
 * its buttons. Loaded text flows from ProtocolJSON into _protocol and then to OnTransmitProtocol,
 * which wraps it in a new experiment and sends it through CentralControl. Updates arrive as
 * ProtocolChangedReturnEvent, and OnProtocolUpdateReturn rebuilds the active protocol, step,
 * operation and the four enable flags from them. Next, Reset and Cancel send commands keyed by the
 * GUID of the current operation, step or protocol, addressed to the session's IP address.
 */
#region

using BranoTro.CntControl;
using BranoTro.Common;
using BranoTro.Common.DataModel.Protocol;
using BranoTro.Common.Event;
using BranoTro.DataModel;
using BranoTro.DataModel.Event;
using BranoTro.Experiment;
using BranoTro.MessagingInterfaces;
using Microsoft.Win32;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using System;
using System.IO;
using System.Linq;
using Unity;
using LogManager = log4net.LogManager;
using ILog = log4net.ILog;
using BranoTro.Common.UI;
using ApiConstants = BranoTro.MessagingInterfaces.ApiConstants;
using System.Linq.Expressions;

#endregion

namespace SolmetoCal.UI.ViewModels
{
	public class ProtocolViewModel : BaseViewModel
	{
		private CentralControl _centralController;
		private readonly IRegionManager _regionManager;

		/// <summary>
		/// Resolved from the container on every read rather than cached, so each lookup uses
		/// whatever instance the container returns at that moment.
		/// </summary>
		public CentralSystemData SystemData
		{
			get { return UnityIoC.AppContainer.Resolve<CentralSystemData>(); }
		}

		public DelegateCommand TransmitProtocolCommand { get; set; }
		public DelegateCommand TransmitNextCommand { get; set; }
		public DelegateCommand TransmitResetCommand { get; set; }
		public DelegateCommand TransmitCancelCommand { get; set; }
		public DelegateCommand BrowseProtocolCommand { get; set; }

		/// <summary>
		/// Session record of the selected instrument, matched on CentralControl.ActiveInstrumentID.
		/// It is null when no record matches, and its IPAddress is the target of every transmitted
		/// command.
		/// </summary>
		private SessionInsData _sessionInsData;
		public SessionInsData SessionInsData
		{
			get
			{
				return _sessionInsData;
			}
			set { SetProperty(ref _sessionInsData, value); }
		}

		private ILog LCLog = LogManager.GetLogger("UI");

		public ProtocolViewModel(IRegionManager regionManager) : base(regionManager)
		{
			Title = "Protocol";

			_regionManager = regionManager;

			LCLog.Debug("ProtocolViewModel created");

			// This command's condition is not observed, so each change to EnableTransmit or
			// ValidProtocol must be followed by RaiseCanExecuteChanged, as the EnableTransmit and
			// ProtocolJSON setters do.
			TransmitProtocolCommand = new DelegateCommand(OnTransmitProtocol, () => EnableTransmit && ValidProtocol);

			//To observe changes in EnableNext without you having to raise the CanExecuteChange event yourself.
			TransmitNextCommand =
				new DelegateCommand(OnTransmitNextCommand).ObservesCanExecute(() => EnableNext);
			TransmitResetCommand =
				new DelegateCommand(OnTransmitResetCommand).ObservesCanExecute(() => EnableBack);
			TransmitCancelCommand =
				new DelegateCommand(OnTransmitCancelCommand).ObservesCanExecute(() => EnableCancel);

			BrowseProtocolCommand = new DelegateCommand(OnBrowseProtocolFile);

			// Resolved before SessionInsData is looked up below, because that lookup reads
			// ActiveInstrumentID from it.
			_centralController = UnityIoC.AppContainer.Resolve<CentralControl>();
			EventAggregator.GetEvent<SelectedInstrumentChangedEvent>().Subscribe(OnSelectedInstrumentChanged);

			EventAggregator.GetEvent<ProtocolChangedReturnEvent>().Subscribe(OnProtocolUpdateReturn);

			SessionInsData = SystemData.ListInsData.FirstOrDefault(x => x.InstrumentID==_centralController.ActiveInstrumentID);

		}

		/// <summary>
		/// Unsubscribes both handlers so the event aggregator stops calling into this view model
		/// once it is destroyed.
		/// </summary>
		public override void Destroy()
		{
			base.Destroy();
			EventAggregator.GetEvent<SelectedInstrumentChangedEvent>().Unsubscribe(OnSelectedInstrumentChanged);
			EventAggregator.GetEvent<ProtocolChangedReturnEvent>().Unsubscribe(OnProtocolUpdateReturn);
		}

		private string _protocolFilePath;

		public string ProtocolFilePath
		{
			get { return _protocolFilePath; }
			set { SetProperty(ref _protocolFilePath, value); }
		}


		/// <summary>
		/// _protocol holds the protocol parsed from the loaded file and waiting to be transmitted.
		/// ActiveProtocol is the one reported for the instrument and is set only in
		/// OnProtocolUpdateReturn.
		/// </summary>
		private InstrumentProtocol _protocol;
		private InstrumentProtocol _activeProtocol;
		public InstrumentProtocol ActiveProtocol
		{
			get { return _activeProtocol; }
			set { SetProperty(ref _activeProtocol, value); }
		}

		private ProtocolStep _activeStep;
		public ProtocolStep ActiveStep
		{
			get { return _activeStep; }
			set { SetProperty(ref _activeStep, value); }
		}

		private ProtocolOperation _activeOperation;
		public ProtocolOperation ActiveOperation
		{
			get { return _activeOperation; }
			set { SetProperty(ref _activeOperation, value); }
		}

		private bool _enableCancelButton;
		public bool EnableCancel
		{
			get { return _enableCancelButton; }
			set { SetProperty(ref _enableCancelButton, value); }
		}

		private bool _enableBackButton;
		public bool EnableBack
		{
			get { return _enableBackButton; }
			set
			{
				SetProperty(ref _enableBackButton, value);
			}
		}

		private bool _enableNextButton;
		public bool EnableNext
		{
			get { return _enableNextButton; }
			set { SetProperty(ref _enableNextButton, value); }
		}

		/// <summary>
		/// Setting the text re-parses it at once. On success _protocol is replaced and
		/// ValidProtocol becomes true. If parsing throws, ValidProtocol becomes false and _protocol
		/// keeps what it held before, so the false flag alone keeps Transmit disabled.
		/// </summary>
		private string _protocolJSON;
		public string ProtocolJSON
		{
			get { return _protocolJSON; }
			set
			{
				SetProperty(ref _protocolJSON, value);

				try
				{
					_protocol = Serialization.FromJson<InstrumentProtocol>(_protocolJSON);
					this.ValidProtocol = true;
				}
				catch 
				{
					this.ValidProtocol = false;
				}

				// ValidProtocol is not observed by the command, so the new flag reaches the
				// Transmit button only through this call.
				TransmitProtocolCommand.RaiseCanExecuteChanged();
			}
		}

		private bool _enableTransmitButton = true;
		public bool EnableTransmit
		{
			get { return _enableTransmitButton; }
			set
			{
				SetProperty(ref _enableTransmitButton, value);
				TransmitProtocolCommand.RaiseCanExecuteChanged();
			}
		}

		private bool _validProtocol;
		public bool ValidProtocol
		{
			get { return _validProtocol; }
			set { SetProperty(ref _validProtocol, value); }
		}

		/// <summary>
		/// The Guid argument is not used. The record is found by the controller's active
		/// instrument, and FirstOrDefault yields null if none matches.
		/// </summary>
		protected void OnSelectedInstrumentChanged(Guid instrumentGUID)
		{
			SessionInsData = SystemData.ListInsData.FirstOrDefault(x => x.InstrumentID==_centralController.ActiveInstrumentID);
		}

		/// <summary>
		/// Every button is reset and the active protocol cleared first, so a missing instrument or
		/// protocol leaves only Transmit enabled. The state shown is always the selected
		/// instrument's, whichever instrument's protocol changed.
		/// </summary>
		protected void OnProtocolUpdateReturn(Guid instrumentID)
		{
			EnableTransmit = true;
			EnableCancel = false;
			EnableNext = false;
			EnableBack = false;

			this.ActiveProtocol = null;
			this.ActiveStep = null;	
			this.ActiveOperation = null;

			var instrument = _centralController.SystemData.ListInsData.FirstOrDefault(x => x.InstrumentID==_centralController.ActiveInstrumentID);
			if (instrument ==null || instrument.ActiveProtocol == null)
			{
				return;
			}
			
			this.ActiveProtocol = instrument.ActiveProtocol;
			this.ActiveStep = this.ActiveProtocol.GetActiveProtocolStep();

			// A protocol that has not completed blocks a new Transmit and offers Cancel. Back and
			// Next follow the Enabled flags of the active operation's commands and stay false when
			// the operation or a command is missing.
			if (this.ActiveProtocol.State != ProtocolState.COMPLETED)
			{
				EnableTransmit = false;
				EnableCancel = true;

				ActiveOperation = this.ActiveProtocol.GetActiveProtocolOperation();
				if (this.ActiveOperation != null)
				{
					if (this.ActiveOperation.BackCommand != null)
					{
						EnableBack = ActiveOperation.BackCommand.Enabled;
					}

					if (this.ActiveOperation.NextCommand != null)
					{
						EnableNext = ActiveOperation.NextCommand.Enabled;
					}
				}
			}
		}

		private void OnBrowseProtocolFile()
		{
			OpenFileDialog openFileDialog = new OpenFileDialog();
			// The first filter entry makes *.pcl the default choice, with all files offered as the
			// second option.
			openFileDialog.Filter = "Protocol files (*.pcl)|*.pcl|All files (*.*)|*.*";
			if (openFileDialog.ShowDialog() == true)
			{
				// The path is set only once the text is read, so a failed read leaves the last
				// loaded file and its protocol in place.
				try
				{
					ProtocolJSON = System.IO.File.ReadAllText(openFileDialog.FileName);
					ProtocolFilePath = openFileDialog.FileName;
				}
				catch (Exception e)
				{
					ToastNotifications.ShowErrorToast("Error reading protocol file: " + e.Message + ".", false);
				}
			}
		}

		/// <summary>
		/// Keyed by the operation held on the session record, not by ActiveOperation from the last
		/// update event. Any exception, including the one thrown below, is logged and swallowed, so
		/// a failure shows nothing on screen.
		/// </summary>
		private void OnTransmitNextCommand()
		{
			try
			{
				LCLog.Debug("OnTransmitNextCommand");
				if (SessionInsData.ActiveProtocolOperation == null)
				{
					throw new NullReferenceException("Operation not defined");
				}

				var message = new CommandMessage(CommandType.cmdNextProtocolOperationInput);

				message.CommandParams.Add(
					ApiConstants.apiKeys[ParamsId.ProtocolOperationID_71],
					SessionInsData.ActiveProtocolOperation.GUID.ToString()
				);

				message.TargetIPAddress = SessionInsData.IPAddress;

				this._centralController.SendToInstrument(message);

			}
			catch (Exception e)
			{
				LCLog.Error("OnTransmitNextCommand error: " + e.Message, e);
			}
		}

		private void OnTransmitCancelCommand()
		{
			try
			{
				LCLog.Debug("OnTransmitCancelCommand");

				// Cancel targets the whole protocol taken from the last update event, so it needs
				// an earlier ProtocolChangedReturnEvent; the session record's protocol is not
				// consulted here.
				if (this.ActiveProtocol == null)
				{
					throw new NullReferenceException("Protocol not defined");
				}

				var message = new CommandMessage(CommandType.cmdCancelProtocolInput);

				message.CommandParams.Add(
					ApiConstants.apiKeys[ParamsId.ProtocolID_73],
					this.ActiveProtocol.GUID.ToString()
				);

				message.TargetIPAddress = SessionInsData.IPAddress;

				this._centralController.SendToInstrument(message);

			}
			catch (Exception e)
			{
				LCLog.Error("OnTransmitCancelCommand error: " + e.Message, e);
			}
		}

		/// <summary>
		/// Sends the GUID of the session record's active step under the step-ID key; a missing step
		/// is logged like the other handlers' failures.
		/// </summary>
		private void OnTransmitResetCommand()
		{
			try
			{
				LCLog.Debug("OnTransmitResetCommand");
				if (SessionInsData.ActiveProtocolStep == null)
				{
					throw new NullReferenceException("Protocol step not defined");
				}

				var message = new CommandMessage(CommandType.cmdResetProtocolStepInput);

				message.CommandParams.Add(
					ApiConstants.apiKeys[ParamsId.ProtocolStepID_72],
					SessionInsData.ActiveProtocolStep.GUID.ToString()
				);

				message.TargetIPAddress = SessionInsData.IPAddress;

				this._centralController.SendToInstrument(message);

			}
			catch (Exception e)
			{
				LCLog.Error("OnTransmitResetCommand error: " + e.Message, e);
			}
		}


		/// <summary>
		/// Builds a fresh ExperimentData on the session record from the loaded protocol, replacing
		/// any earlier experiment there, then sends the whole experiment serialized to JSON under
		/// the experiment key.
		/// </summary>
		private void OnTransmitProtocol()
		{
			try
			{
				LCLog.Debug("OnTransmitProtocol");
				if (_protocol == null)
				{
					throw new NullReferenceException("Protocol not defined");
				}

				SessionInsData.ActiveExperiment = new ExperimentData();

				SessionInsData.ActiveExperiment.SetInstrumentProtocol(_protocol, (Temperature)25);

				var message = new CommandMessage(CommandType.cmdProtocolEngineStartProtocol);

				message.CommandParams.Add(
					ApiConstants.apiKeys[ParamsId.ExperimentJSON_83],
					Serialization.ToJson(SessionInsData.ActiveExperiment)
				);

				message.TargetIPAddress = SessionInsData.IPAddress;

				this._centralController.SendToInstrument(message);

			}
			catch (Exception e)
			{
				LCLog.Error("OnTransmitProtocol error: " + e.Message, e);
			}
		}

	}
}
