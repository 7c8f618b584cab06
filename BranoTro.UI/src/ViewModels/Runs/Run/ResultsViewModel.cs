/*
 * Presents a finished run's results for one instrument: completion time, overlay flags, and a
 * final image set taken from the latest images on each enabled sample's channel. On navigation it
 * prefers the instrument's attached experiment, wrapped in a new ExperimentActiveRunVM, and
 * otherwise uses a view model passed in the parameters. Assigning ActiveExperimentVM resets view
 * state first. UpdateInstrumentExperimentProperties then fills the data, flags and image set,
 * which needs InsData already stored. Leaving the view clears all of this and forces a garbage
 * collection.
 */
using System;
using System.Linq;
using Prism.Regions;
using Prism.Services.Dialogs;
using BranoTro.Common.Interfaces;
using BranoTro.Experiment;
using BranoTro.DataModel;
using BranoTro.Common.Strings.Properties;
using BranoTro.Experiment.UI.ViewModels;
using BranoTro.Common.OS;
using BranoTro.Common.DataModel.Protocol;
using System.Collections.Generic;
using BranoTro.Common;

namespace BranoTro.UI.ViewModels.Runs.Run
{
	public class ResultsViewModel : BaseViewModel, IDefaultFileNamesVM
	{
		private SessionInsData _insData;
		private DateTimeOffset? _completedTime;
		private ExperimentImageSet _finalImageSet = null;
		private ExperimentData _experimentData;
		private bool _isFullscreenModeActive;
		private bool _showSplitLineOnImage;
		private bool _showElapsedTimeOnImage;
		private string _stepTitle;
		private ExperimentActiveRunVM _runExperimentVM;
		private double _splitLineValue;
		private string _showChannels = "All";
        /// <summary>
        /// Nullable entries, and ResetView and ClearView replace the list with a new empty one
        /// rather than clearing it.
        /// </summary>
        private List<ImagingModeName?> _imagingModes = new List<ImagingModeName?>();

        public ResultsViewModel(IRegionManager regionManager, IDialogService dialogService) : base(regionManager, dialogService)
		{
			LCLog.Debug("ResultsViewModel created");
			Title = string.Empty;
			StepTitle = BranoTroStrings.CompleteTitle;
		}
		
		public override void OnNavigatedFrom(NavigationContext navigationContext)
		{
			ClearView();
			base.OnNavigatedFrom(navigationContext);
		}
		public ExperimentActiveRunVM ActiveExperimentVM
		{
			get
			{
				return _runExperimentVM;
			}
			set
			{
				// Resetting before storing the new value means a run never inherits overlays or
				// images from the previous one. Assigning null, as ClearView does, also resets.
				ResetView();
				_runExperimentVM = value;
				if (_runExperimentVM != null)
				{
					// The modes come from the run view model and replace the empty list ResetView
					// just set.
					ImagingModes = _runExperimentVM.ImagingModes;
					if (_runExperimentVM.IsExperimentRun)
					{
						StepTitle = BranoTroStrings.CompleteTitle;
					}
					else
					{
						StepTitle = BranoTroStrings.ProtocolCompleteTitle;
					}
				}
				OnPropertyChanged("ActiveExperimentVM");
			}
		}

		private void ResetView()
		{
			FinalImageSet = null;
            ImagingModes = new List<ImagingModeName?>();
			SplitLineValue = 0.0;
			IsFullscreenModeActive = false;
			// IsSplitLineEditable is a plain auto-property, so this change raises no notification.
			IsSplitLineEditable = false;
			ShowSplitLineOnImage = false;
			ShowElapsedTimeOnImage = false;
		}
		public override void OnNavigatedTo(NavigationContext navigationContext)
		{
			//If the experiment is still running , pick the values from there otherwise use what was inserted into status tracker at the end of the run.
			ExperimentActiveRunVM viewmodel = (ExperimentActiveRunVM)navigationContext.Parameters["ActiveExperimentVM"];
			SessionInsData insData = (SessionInsData)navigationContext.Parameters["ActiveInstrument"];
			// The instrument's attached experiment wins over a passed view model. If neither is
			// present nothing loads, and the view keeps its state, which is cleared after
			// OnNavigatedFrom.
			if (insData != null && insData.ActiveExperiment != null)
			{
				ActiveExperimentVM = new ExperimentActiveRunVM(insData.ActiveExperiment);
				// This reads _insData, so the navigation parameter is stored first.
				InsData = insData;
				UpdateInstrumentExperimentProperties(insData.ActiveExperiment);
			}
			else if (viewmodel != null)
			{
				ActiveExperimentVM = viewmodel;
				// insData may be null in this branch. CreateFinalImageset then returns null, so no
				// images are shown.
				InsData = insData;
				UpdateInstrumentExperimentProperties(viewmodel.RunData);
			}
			IsViewEnabled = true;
			base.OnNavigatedTo(navigationContext);
		}

		public override bool IsNavigationTarget(NavigationContext navigationContext)
		{
			SessionInsData insData = (SessionInsData)navigationContext.Parameters["ActiveInstrument"];
			// Same instance-reuse rule as the pipette view: a matching, non-null instrument ID is
			// required.
			return insData != null && _insData != null && insData.InstrumentID == _insData.InstrumentID;
		}

		public bool IsFullscreenModeActive
		{
			get
			{
				return _isFullscreenModeActive;
			}
			set
			{
				_isFullscreenModeActive = value;
				OnPropertyChanged("IsFullscreenModeActive");
			}
		}
		public SessionInsData InsData
		{
			get
			{
				return _insData;
			}
			set
			{
				_insData = value;
				OnPropertyChanged("InsData");
			}
		}

		public string StepTitle
		{
			get
			{
				return _stepTitle;
			}
			set
			{
				_stepTitle = value;
				OnPropertyChanged("StepTitle");
			}
		}

		public bool IsSplitLineEditable { get; set; }
		public bool ShowSplitLineOnImage
		{
			get
			{
				return _showSplitLineOnImage;
			}
			set
			{
				_showSplitLineOnImage = value;
				OnPropertyChanged("ShowSplitLineOnImage");
			}
		}
		public bool ShowElapsedTimeOnImage
		{
			get
			{
				return _showElapsedTimeOnImage;
			}
			set
			{
				_showElapsedTimeOnImage = value;
				OnPropertyChanged("ShowElapsedTimeOnImage");
			}
		}
		public double SplitLineValue
		{
			get
			{
				return _splitLineValue;
			}
			set
			{
				_splitLineValue = value;
				OnPropertyChanged("SplitLineValue");
			}
		}
		public string ShowChannels
		{
			get
			{
				return _showChannels;
			}
			set
			{
				_showChannels = value;
				OnPropertyChanged("ShowChannels");
			}
		}

        public List<ImagingModeName?> ImagingModes
        {
            get
            {
                return _imagingModes;
            }
            set
            {
                _imagingModes = value;
                OnPropertyChanged("ImagingModes");
            }
        }

        public ExperimentData DisplayExperimentData
		{
			get
			{
				return _experimentData;
			}
			set
			{
				_experimentData = value;
				OnPropertyChanged("DisplayExperimentData");
			}
		}

		public ExperimentImageSet FinalImageSet
		{
			get { return _finalImageSet; }
			set
			{
				_finalImageSet = value;
				OnPropertyChanged("FinalImageSet"); ;
			}
		}
		public DateTimeOffset? CompletedTime
		{
			get { return _completedTime; }
			set
			{
				_completedTime = value;
				OnPropertyChanged("CompletedTime");
				OnPropertyChanged("CompletedTimeFull");
			}
		}
		/// <summary>
		/// Shows "-" when the run has no completion time. Otherwise "g" gives the current culture's
		/// short date with hours and minutes.
		/// </summary>
		public string CompletedTimeFull
		{
			get
			{
				if (CompletedTime.HasValue) { return CompletedTime.Value.ToString("g"); }
				else { return "-"; }
			}
		}
		private void UpdateInstrumentExperimentProperties(ExperimentData experimentData)
		{
			DisplayExperimentData = experimentData;
			UpdateExperimentDataProperties();
			// Images come from the instrument's scan sets, which is why InsData must be assigned
			// before this call.
			FinalImageSet = CreateFinalImageset(_insData, experimentData);
		}
		private void UpdateExperimentDataProperties()
		{
			if (DisplayExperimentData == null) { return; }
			// Protocol and _runExperimentVM are dereferenced without checks. Both callers set
			// ActiveExperimentVM first, and the experiment data must carry a protocol.
			CompletedTime = DisplayExperimentData.Protocol.CompletedTime;			
			// Both overlays are enabled only for SampleRun experiments.
			ShowSplitLineOnImage = _runExperimentVM.ExperimentType == ExperimentType.SampleRun;
			ShowElapsedTimeOnImage = (_runExperimentVM.ExperimentType == ExperimentType.SampleRun);
		}
		private ExperimentImageSet CreateFinalImageset(SessionInsData insData, ExperimentData experimentData)
		{
			if (experimentData == null || insData == null) { return null; }
			LCLog.Info("Creating final image for reporting step : " + experimentData.ExperimentName + " " + experimentData.Protocol?.ReportImageStepID);

			ExperimentImageSet finalImageSet = new ExperimentImageSet();
			// Samples are walked by index; null or disabled samples contribute nothing.
			for (int sampleIndex = 0; sampleIndex < experimentData.Samples.Count(); sampleIndex++)
			{
				var sample = experimentData.Samples[sampleIndex];
				if (sample != null && sample.Enabled)
				{
					LCLog.Debug($"Getting final image for sample channel : {sample.Channel}");
					// Scan sets from the report step are preferred. For example, with
					// ReportImageStepID 5 and no set whose StepID is 5, every scan set is searched
					// instead.
					var stepSets = insData.ExperimentImageScanSets.Where(x => x.StepID == experimentData.Protocol?.ReportImageStepID);
					if (!stepSets.Any()) { stepSets = insData.ExperimentImageScanSets; }

					IImageSet stepSampleImageSet =
						stepSets.Where(x => x.Images.Any(y => y.ChannelInfo.Channel == sample.Channel)).LastOrDefault();
					if (stepSampleImageSet != null)
					{
						// Only that set's images for this channel are added, so each enabled
						// sample draws from at most one scan set.
						var images = stepSampleImageSet.Images.Where(x => x.ChannelInfo.Channel == sample.Channel);
						finalImageSet.AddImages(images.ToArray());
					}
					else
					{
						LCLog.Warn("No image set found with images for channel");
					}
				}
			}
            // Logs each collected image's channel, scan indices, capture mode and whether it has
            // image data.
            foreach (var img in finalImageSet.Images)
            {
				LCLog.Info($"Channel {img.ChannelInfo.Channel} " +
					$"Cartridge Scan Index {img.ChannelInfo.CartridgeScanIndex} " +
					$"Channel Scan Index {img.ChannelInfo.ChannelScanIndex} " +
					$"Color {img.CaptureMode.Name} " + 
					$"LxData? {img.ImageData != null}");
            }
			return finalImageSet;
		}

		private void ClearView()
		{
			FinalImageSet = null;
			// This also runs ResetView through the setter, clearing overlay flags.
			ActiveExperimentVM = null;
			SplitLineValue = 0;
            ImagingModes = new List<ImagingModeName?>();
            // After references to the image set and run view model are dropped, a blocking
            // collection is forced and finalizers are awaited before returning.
            GC.Collect();
			GC.WaitForPendingFinalizers();
		}

		public string DefaultOutputFileName()
		{
			// There is no name to offer without a run, for example after the view has been left.
			if (ActiveExperimentVM == null) { return null; }
			// The experiment name, "_" and the summary postfix are joined, then passed through
			// MakeStringPathSafe.
			return BranoTroEnvironment.MakeStringPathSafe(ActiveExperimentVM.ExperimentName + "_" + BranoTroStrings.RunSummaryFileNamePostfix);
        }
	}
	
}
