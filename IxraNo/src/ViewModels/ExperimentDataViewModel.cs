/*
 * Wraps one queued experiment run log entry for display in a list. The constructor keeps the queue
 * item and its ExperimentRunLogItem, and the read-only properties pass that entry's fields
 * straight through to bindings. IsSelected carries list selection with change notification.
 * GetReadableTimeSpan turns an elapsed span into a relative "ago" phrase.
 */
using BranoTro.Common.OS;
using BranoTro.Experiment;
using BranoTro.Experiment.UI.ViewModels;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Windows.Controls;

namespace IxraNo.ViewModels
{
    public class ExperimentDataViewModel : BaseViewModel
    {
        private IExperimentRunLogItem _experimentDataLog;
        private IExperimentRunLogQueueItem _experimentLogQueue;
        private bool _isSelected;
        public bool CanDelete { get; set; } = true;
        public bool CanExport { get; set; } = true;
        
        public ExperimentDataViewModel(IRegionManager regionManager, IDialogService dialogService, IExperimentRunLogQueueItem experimentLogQueueItem)
            :base(regionManager, dialogService)
        {
            _experimentLogQueue = experimentLogQueueItem;
            // A null queue item leaves the entry null; the pass-through properties below all need
            // a non-null entry when read.
            _experimentDataLog = experimentLogQueueItem?.ExperimentRunLogItem;
            // Every instance starts with the same fixed title.
            this.Title = "Experiment";
        }

        public string Name
        {
            get { return _experimentDataLog.ExperimentName; }            
        }
        public IExperimentRunLogItem ExperimentLog
        {
            get { return _experimentDataLog; }
        }
        public IExperimentRunLogQueueItem ExperimentLogQueue
        {
            get { return _experimentLogQueue; }
        }
        public string Barcode
        {
            get { return _experimentDataLog.Barcode; }
        }
        public string User
        {
            get {
                // An empty or missing operator shows as "-" so the column is never blank.
                if (string.IsNullOrEmpty(_experimentDataLog.Operator))
                    return "-";
                else
                    return _experimentDataLog.Operator;
        }
        }
        public string Instrument
        {
            get { return _experimentDataLog.InstrumentName; }
        }
        public string Temperature
        {
            get { return _experimentDataLog.Temperature; }
        }
        public string CartridgeBarcode
        {
            // Reads the same Barcode field as the Barcode property.
            get { return _experimentDataLog.Barcode; }
        }
        public string Protocol
        {
            get { return _experimentDataLog.Protocol; }
        }
        
        public string FullPath
        {
            get { return _experimentDataLog.ExperimentFullFolderPath; }
        }
        public string FileName 
        {
            get { return _experimentDataLog.ExperimentDataFileName; }
        }
        public string FolerName
        {
            get { return _experimentDataLog.ExperimentFolderName; }
        }
        public DateTimeOffset CreatedDate
        {
            get { return _experimentDataLog.CreatedTime; }
        }
        public DateTimeOffset StartedTime
        {
            get { return _experimentDataLog.StartedTime; }
        }
        public DateTimeOffset CompletedTime
        {
            get { return _experimentDataLog.CompletedTime; }
        }
        public string CompletedTimeFull
        {
            // "g" is the culture's short date plus short time pattern.
            get { return CompletedTime.ToString("g"); }
        }
        public long ExperimentDiskSpace
        {
            get { return _experimentDataLog.ExperimentFolderBytes; }
        }
        public bool IsSelected
        {
            get { return _isSelected; }
            set { _isSelected = value; OnPropertyChanged(nameof(IsSelected)); }
        }
        public string GetReadableTimeSpan(TimeSpan value)
        {
            // Each unit is the whole total truncated, not a component, so 90 minutes gives hours 1
            // and minutes 90. At least one day wins, so 2.5 days gives "2 days ago"; under one
            // hour shows minutes, so 45.9 minutes gives "45 minutes ago"; otherwise hours are
            // used, so 1.5 hours gives "1 hour ago".
            var days = (int)value.TotalDays;
            var hours = (int)value.TotalHours;
            var minutes = (int)value.TotalMinutes;
            if (days >= 1)
            {
                return $"{days} day{(days > 1 ? "s" : string.Empty)} ago";
            }
            if (hours < 1)
                return $"{minutes} minute{(minutes > 1 ? "s" : string.Empty)} ago";
            
            return $"{hours} hour{(hours > 1 ? "s" : string.Empty)} ago";
        }
    }
}
