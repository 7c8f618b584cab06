namespace BranoTro.Common.Strings.Properties {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class BranoTroStrings {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        internal BranoTroStrings() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("BranoTro.Common.Strings.Properties.BranoTroStrings", typeof(BranoTroStrings).Assembly);
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static string AbbreviatedDayLabel {
            get {
                return ResourceManager.GetString("AbbreviatedDayLabel", resourceCulture);
            }
        }
        
        public static string AbbreviatedHourLabel {
            get {
                return ResourceManager.GetString("AbbreviatedHourLabel", resourceCulture);
            }
        }
        
        public static string AbbreviatedMinuteLabel {
            get {
                return ResourceManager.GetString("AbbreviatedMinuteLabel", resourceCulture);
            }
        }
        
        public static string AbortedTitle {
            get {
                return ResourceManager.GetString("AbortedTitle", resourceCulture);
            }
        }
        
        public static string ActivationCodeRequestFailed {
            get {
                return ResourceManager.GetString("ActivationCodeRequestFailed", resourceCulture);
            }
        }
        
        public static string ActivationCodeRequestSuccessful {
            get {
                return ResourceManager.GetString("ActivationCodeRequestSuccessful", resourceCulture);
            }
        }
        
        public static string ActivationFileSaveFailure {
            get {
                return ResourceManager.GetString("ActivationFileSaveFailure", resourceCulture);
            }
        }
        
        public static string ActivationFileSaveSuccess {
            get {
                return ResourceManager.GetString("ActivationFileSaveSuccess", resourceCulture);
            }
        }
        
        public static string ActivationKeyFileOpenError {
            get {
                return ResourceManager.GetString("ActivationKeyFileOpenError", resourceCulture);
            }
        }
        
        public static string AdminRightRequiredForSoftwareInstallation {
            get {
                return ResourceManager.GetString("AdminRightRequiredForSoftwareInstallation", resourceCulture);
            }
        }
        
        public static string AdvanceButtonLabel {
            get {
                return ResourceManager.GetString("AdvanceButtonLabel", resourceCulture);
            }
        }
        
        public static string AgentConcentrationLabel {
            get {
                return ResourceManager.GetString("AgentConcentrationLabel", resourceCulture);
            }
        }
        
        public static string AnalysisLicensedFeature1 {
            get {
                return ResourceManager.GetString("AnalysisLicensedFeature1", resourceCulture);
            }
        }
        
        public static string AnalysisLicensedFeatureNone {
            get {
                return ResourceManager.GetString("AnalysisLicensedFeatureNone", resourceCulture);
            }
        }
        
        public static string AnalysisNotLicensed {
            get {
                return ResourceManager.GetString("AnalysisNotLicensed", resourceCulture);
            }
        }
        
        public static string AnalysisPreCheckTitle {
            get {
                return ResourceManager.GetString("AnalysisPreCheckTitle", resourceCulture);
            }
        }
        
        public static string AnalysisSummaryLabel {
            get {
                return ResourceManager.GetString("AnalysisSummaryLabel", resourceCulture);
            }
        }
        
        public static string BackButtonLabel {
            get {
                return ResourceManager.GetString("BackButtonLabel", resourceCulture);
            }
        }
        
        public static string BottomFractionLabel {
            get {
                return ResourceManager.GetString("BottomFractionLabel", resourceCulture);
            }
        }
        
        public static string BottomPeakLocationLabel {
            get {
                return ResourceManager.GetString("BottomPeakLocationLabel", resourceCulture);
            }
        }
        
        public static string BottomPeakSpreadLabel {
            get {
                return ResourceManager.GetString("BottomPeakSpreadLabel", resourceCulture);
            }
        }
        
        public static string BottomPercentLabel {
            get {
                return ResourceManager.GetString("BottomPercentLabel", resourceCulture);
            }
        }
        
        public static string CalibrationResultLabel {
            get {
                return ResourceManager.GetString("CalibrationResultLabel", resourceCulture);
            }
        }
        
        public static string CancelButtonLabel {
            get {
                return ResourceManager.GetString("CancelButtonLabel", resourceCulture);
            }
        }
        
        public static string CancelChangeToolTip {
            get {
                return ResourceManager.GetString("CancelChangeToolTip", resourceCulture);
            }
        }
        
        public static string CanceledInstructions {
            get {
                return ResourceManager.GetString("CanceledInstructions", resourceCulture);
            }
        }
        
        public static string CannotCompressWhileRun {
            get {
                return ResourceManager.GetString("CannotCompressWhileRun", resourceCulture);
            }
        }
        
        public static string CannotCompressWhileTransfers {
            get {
                return ResourceManager.GetString("CannotCompressWhileTransfers", resourceCulture);
            }
        }
        
        public static string CannotPerformAnalysisInTheMiddleOfCompression {
            get {
                return ResourceManager.GetString("CannotPerformAnalysisInTheMiddleOfCompression", resourceCulture);
            }
        }
        
        public static string CannotReachTemperature {
            get {
                return ResourceManager.GetString("CannotReachTemperature", resourceCulture);
            }
        }
        
        public static string CannotReachTemperatureWithCoolDeviation {
            get {
                return ResourceManager.GetString("CannotReachTemperatureWithCoolDeviation", resourceCulture);
            }
        }
        
        public static string CannotReachTemperatureWithWarmDeviation {
            get {
                return ResourceManager.GetString("CannotReachTemperatureWithWarmDeviation", resourceCulture);
            }
        }
        
        public static string CannotRemoveTheLastStain {
            get {
                return ResourceManager.GetString("CannotRemoveTheLastStain", resourceCulture);
            }
        }
        
        public static string CartridgeIsAlreadyUsed {
            get {
                return ResourceManager.GetString("CartridgeIsAlreadyUsed", resourceCulture);
            }
        }
        
        public static string CartridgeLabel {
            get {
                return ResourceManager.GetString("CartridgeLabel", resourceCulture);
            }
        }
        
        public static string CartrigeNotSupportedIdleInstrument {
            get {
                return ResourceManager.GetString("CartrigeNotSupportedIdleInstrument", resourceCulture);
            }
        }
        
        public static string CentralPCApplicationName {
            get {
                return ResourceManager.GetString("CentralPCApplicationName", resourceCulture);
            }
        }
        
        public static string ChannelImageNoData {
            get {
                return ResourceManager.GetString("ChannelImageNoData", resourceCulture);
            }
        }
        
        public static string ChannelNotUsed {
            get {
                return ResourceManager.GetString("ChannelNotUsed", resourceCulture);
            }
        }
        
        public static string CheckingAdminRole {
            get {
                return ResourceManager.GetString("CheckingAdminRole", resourceCulture);
            }
        }
        
        public static string ClampingInProgressInstructionMessage {
            get {
                return ResourceManager.GetString("ClampingInProgressInstructionMessage", resourceCulture);
            }
        }
        
        public static string CloseButtonLabel {
            get {
                return ResourceManager.GetString("CloseButtonLabel", resourceCulture);
            }
        }
        
        public static string CloseLabel {
            get {
                return ResourceManager.GetString("CloseLabel", resourceCulture);
            }
        }
        
        public static string CompleteTitle {
            get {
                return ResourceManager.GetString("CompleteTitle", resourceCulture);
            }
        }
        
        public static string CompletedExperimentNoReviewInstructions {
            get {
                return ResourceManager.GetString("CompletedExperimentNoReviewInstructions", resourceCulture);
            }
        }
        
        public static string CompletedExperimentNoReviewTitle {
            get {
                return ResourceManager.GetString("CompletedExperimentNoReviewTitle", resourceCulture);
            }
        }
        
        public static string CompletedScansLabel {
            get {
                return ResourceManager.GetString("CompletedScansLabel", resourceCulture);
            }
        }
        
        public static string CompletedTimeLabel {
            get {
                return ResourceManager.GetString("CompletedTimeLabel", resourceCulture);
            }
        }
        
        public static string CompletingChannelScans {
            get {
                return ResourceManager.GetString("CompletingChannelScans", resourceCulture);
            }
        }
        
        public static string CompletingImageAnalysis {
            get {
                return ResourceManager.GetString("CompletingImageAnalysis", resourceCulture);
            }
        }
        
        public static string CompressMultipleExperimentSubTitle {
            get {
                return ResourceManager.GetString("CompressMultipleExperimentSubTitle", resourceCulture);
            }
        }
        
        public static string CompressMultipleExperimentText {
            get {
                return ResourceManager.GetString("CompressMultipleExperimentText", resourceCulture);
            }
        }
        
        public static string CompressMultipleExperimentTitle {
            get {
                return ResourceManager.GetString("CompressMultipleExperimentTitle", resourceCulture);
            }
        }
        
        public static string CompressOneExperimentText {
            get {
                return ResourceManager.GetString("CompressOneExperimentText", resourceCulture);
            }
        }
        
        public static string CompressOneExperimentTitle {
            get {
                return ResourceManager.GetString("CompressOneExperimentTitle", resourceCulture);
            }
        }
        
        public static string CompressRun_Cancelled {
            get {
                return ResourceManager.GetString("CompressRun_Cancelled", resourceCulture);
            }
        }
        
        public static string CompressRun_CompressionComplete {
            get {
                return ResourceManager.GetString("CompressRun_CompressionComplete", resourceCulture);
            }
        }
        
        public static string CompressRun_CompressionPending {
            get {
                return ResourceManager.GetString("CompressRun_CompressionPending", resourceCulture);
            }
        }
        
        public static string CompressRun_ConfirmCancel {
            get {
                return ResourceManager.GetString("CompressRun_ConfirmCancel", resourceCulture);
            }
        }
        
        public static string CompressRun_Errored {
            get {
                return ResourceManager.GetString("CompressRun_Errored", resourceCulture);
            }
        }
        
        public static string CompressRun_OverallProgressMessage {
            get {
                return ResourceManager.GetString("CompressRun_OverallProgressMessage", resourceCulture);
            }
        }
        
        public static string CompressRun_ProgressMessage {
            get {
                return ResourceManager.GetString("CompressRun_ProgressMessage", resourceCulture);
            }
        }
        
        public static string ConfirmCancelProtocolDialogMessage {
            get {
                return ResourceManager.GetString("ConfirmCancelProtocolDialogMessage", resourceCulture);
            }
        }
        
        public static string ConfirmCancelProtocolDialogTitle {
            get {
                return ResourceManager.GetString("ConfirmCancelProtocolDialogTitle", resourceCulture);
            }
        }
        
        public static string ConfirmCancelRunDialogMessage {
            get {
                return ResourceManager.GetString("ConfirmCancelRunDialogMessage", resourceCulture);
            }
        }
        
        public static string ConfirmCancelRunDialogTitle {
            get {
                return ResourceManager.GetString("ConfirmCancelRunDialogTitle", resourceCulture);
            }
        }
        
        public static string ConfirmCancelRunSetupDialogMessage {
            get {
                return ResourceManager.GetString("ConfirmCancelRunSetupDialogMessage", resourceCulture);
            }
        }
        
        public static string ConfirmCancelRunSetupDialogTitle {
            get {
                return ResourceManager.GetString("ConfirmCancelRunSetupDialogTitle", resourceCulture);
            }
        }
        
        public static string ConfirmSplitLineUsage {
            get {
                return ResourceManager.GetString("ConfirmSplitLineUsage", resourceCulture);
            }
        }
        
        public static string ContinueButtonLabel {
            get {
                return ResourceManager.GetString("ContinueButtonLabel", resourceCulture);
            }
        }
        
        public static string CoolingInProgressInstructionMessage {
            get {
                return ResourceManager.GetString("CoolingInProgressInstructionMessage", resourceCulture);
            }
        }
        
        public static string CoreCalibrationFailedMessage {
            get {
                return ResourceManager.GetString("CoreCalibrationFailedMessage", resourceCulture);
            }
        }
        
        public static string CoreCalibrationPassedMessage {
            get {
                return ResourceManager.GetString("CoreCalibrationPassedMessage", resourceCulture);
            }
        }
        
        public static string CoreCalibrationPassedWithDeviationMessage {
            get {
                return ResourceManager.GetString("CoreCalibrationPassedWithDeviationMessage", resourceCulture);
            }
        }
        
        public static string CoreCalibrationRedoMessageForProtocol {
            get {
                return ResourceManager.GetString("CoreCalibrationRedoMessageForProtocol", resourceCulture);
            }
        }
        
        public static string CoreCalibrationRunName {
            get {
                return ResourceManager.GetString("CoreCalibrationRunName", resourceCulture);
            }
        }
        
        public static string CoreInEOSModule {
            get {
                return ResourceManager.GetString("CoreInEOSModule", resourceCulture);
            }
        }
        
        public static string CoreOutsideEOSModule {
            get {
                return ResourceManager.GetString("CoreOutsideEOSModule", resourceCulture);
            }
        }
        
        public static string CoreShippingMethodLabel {
            get {
                return ResourceManager.GetString("CoreShippingMethodLabel", resourceCulture);
            }
        }
        
        public static string DayLabel {
            get {
                return ResourceManager.GetString("DayLabel", resourceCulture);
            }
        }
        
        public static string DaysLabel {
            get {
                return ResourceManager.GetString("DaysLabel", resourceCulture);
            }
        }
        
        public static string DeactivationManualRequired {
            get {
                return ResourceManager.GetString("DeactivationManualRequired", resourceCulture);
            }
        }
        
        public static string DeleteExperimentByNameText {
            get {
                return ResourceManager.GetString("DeleteExperimentByNameText", resourceCulture);
            }
        }
        
        public static string DeleteExperimentText {
            get {
                return ResourceManager.GetString("DeleteExperimentText", resourceCulture);
            }
        }
        
        public static string DeleteExperimentTitle {
            get {
                return ResourceManager.GetString("DeleteExperimentTitle", resourceCulture);
            }
        }
        
        public static string DeleteMultipleExperimentText {
            get {
                return ResourceManager.GetString("DeleteMultipleExperimentText", resourceCulture);
            }
        }
        
        public static string DeleteMultipleExperimentTitle {
            get {
                return ResourceManager.GetString("DeleteMultipleExperimentTitle", resourceCulture);
            }
        }
        
        public static string DeleteStainInEditingMessage {
            get {
                return ResourceManager.GetString("DeleteStainInEditingMessage", resourceCulture);
            }
        }
        
        public static string DeleteStainMessage {
            get {
                return ResourceManager.GetString("DeleteStainMessage", resourceCulture);
            }
        }
        
        public static string DeleteStainTitle {
            get {
                return ResourceManager.GetString("DeleteStainTitle", resourceCulture);
            }
        }
        
        public static string DispenseSampleInstruction {
            get {
                return ResourceManager.GetString("DispenseSampleInstruction", resourceCulture);
            }
        }
        
        public static string DoneButtonLabel {
            get {
                return ResourceManager.GetString("DoneButtonLabel", resourceCulture);
            }
        }
        
        public static string DownloadButtonLabel {
            get {
                return ResourceManager.GetString("DownloadButtonLabel", resourceCulture);
            }
        }
        
        public static string DownloadExperimentReportTitle {
            get {
                return ResourceManager.GetString("DownloadExperimentReportTitle", resourceCulture);
            }
        }
        
        public static string DownloadExperimentTitle {
            get {
                return ResourceManager.GetString("DownloadExperimentTitle", resourceCulture);
            }
        }
        
        public static string DownloadLogsCompleted {
            get {
                return ResourceManager.GetString("DownloadLogsCompleted", resourceCulture);
            }
        }
        
        public static string DownloadLogsFailed {
            get {
                return ResourceManager.GetString("DownloadLogsFailed", resourceCulture);
            }
        }
        
        public static string DownloadLogsStarted {
            get {
                return ResourceManager.GetString("DownloadLogsStarted", resourceCulture);
            }
        }
        
        public static string DownloadRunReportButtonLabel {
            get {
                return ResourceManager.GetString("DownloadRunReportButtonLabel", resourceCulture);
            }
        }
        
        public static string DuringTemperatureIsCoolerThanExpected {
            get {
                return ResourceManager.GetString("DuringTemperatureIsCoolerThanExpected", resourceCulture);
            }
        }
        
        public static string DuringTemperatureIsWarmerThanExpected {
            get {
                return ResourceManager.GetString("DuringTemperatureIsWarmerThanExpected", resourceCulture);
            }
        }
        
        public static string EOSApplicationAlreadyRunning {
            get {
                return ResourceManager.GetString("EOSApplicationAlreadyRunning", resourceCulture);
            }
        }
        
        public static string EOSCannotBeClosed {
            get {
                return ResourceManager.GetString("EOSCannotBeClosed", resourceCulture);
            }
        }
        
        public static string EOSCannotBeClosedTransfers {
            get {
                return ResourceManager.GetString("EOSCannotBeClosedTransfers", resourceCulture);
            }
        }
        
        public static string EOSCannotBeClosedWhileCompressRuns {
            get {
                return ResourceManager.GetString("EOSCannotBeClosedWhileCompressRuns", resourceCulture);
            }
        }
        
        public static string EOSModuleCannotBeShutdownDuringRun {
            get {
                return ResourceManager.GetString("EOSModuleCannotBeShutdownDuringRun", resourceCulture);
            }
        }
        
        public static string EOSModuleCannotBeShutdownDuringScheduledTasks {
            get {
                return ResourceManager.GetString("EOSModuleCannotBeShutdownDuringScheduledTasks", resourceCulture);
            }
        }
        
        public static string EOSModuleStartingScheduledTasks {
            get {
                return ResourceManager.GetString("EOSModuleStartingScheduledTasks", resourceCulture);
            }
        }
        
        public static string EOSModuleWillBeShutDownAfterScheduledTasks {
            get {
                return ResourceManager.GetString("EOSModuleWillBeShutDownAfterScheduledTasks", resourceCulture);
            }
        }
        
        public static string ERROR_CannotLocateCartridge {
            get {
                return ResourceManager.GetString("ERROR_CannotLocateCartridge", resourceCulture);
            }
        }
        
        public static string ERROR_CannotLocateProtocol {
            get {
                return ResourceManager.GetString("ERROR_CannotLocateProtocol", resourceCulture);
            }
        }
        
        public static string ERROR_ExperimentNameInUse {
            get {
                return ResourceManager.GetString("ERROR_ExperimentNameInUse", resourceCulture);
            }
        }
        
        public static string ERROR_ExperimentNull {
            get {
                return ResourceManager.GetString("ERROR_ExperimentNull", resourceCulture);
            }
        }
        
        public static string ERROR_ExperimentStart_Fail_Disk_Space {
            get {
                return ResourceManager.GetString("ERROR_ExperimentStart_Fail_Disk_Space", resourceCulture);
            }
        }
        
        public static string ERROR_ExperimentStart_Fail_Instrument_Errored {
            get {
                return ResourceManager.GetString("ERROR_ExperimentStart_Fail_Instrument_Errored", resourceCulture);
            }
        }
        
        public static string ERROR_ExperimentStart_Fail_Instrument_NotInit {
            get {
                return ResourceManager.GetString("ERROR_ExperimentStart_Fail_Instrument_NotInit", resourceCulture);
            }
        }
        
        public static string ERROR_ExperimentStart_Fail_Instrument_Running {
            get {
                return ResourceManager.GetString("ERROR_ExperimentStart_Fail_Instrument_Running", resourceCulture);
            }
        }
        
        public static string ERROR_ExperimentStart_Fail_Instrument_Unknown {
            get {
                return ResourceManager.GetString("ERROR_ExperimentStart_Fail_Instrument_Unknown", resourceCulture);
            }
        }
        
        public static string ERROR_ExportingData {
            get {
                return ResourceManager.GetString("ERROR_ExportingData", resourceCulture);
            }
        }
        
        public static string ERROR_FailedToDownloadFile {
            get {
                return ResourceManager.GetString("ERROR_FailedToDownloadFile", resourceCulture);
            }
        }
        
        public static string ERROR_FailedToStartExperiment {
            get {
                return ResourceManager.GetString("ERROR_FailedToStartExperiment", resourceCulture);
            }
        }
        
        public static string ERROR_FailedToStartExperimentOn {
            get {
                return ResourceManager.GetString("ERROR_FailedToStartExperimentOn", resourceCulture);
            }
        }
        
        public static string ERROR_FailedToStartProtocol {
            get {
                return ResourceManager.GetString("ERROR_FailedToStartProtocol", resourceCulture);
            }
        }
        
        public static string ERROR_Failed_to_create_directory {
            get {
                return ResourceManager.GetString("ERROR_Failed_to_create_directory", resourceCulture);
            }
        }
        
        public static string ERROR_GeneratingReport {
            get {
                return ResourceManager.GetString("ERROR_GeneratingReport", resourceCulture);
            }
        }
        
        public static string ERROR_ImageCaptureFailed {
            get {
                return ResourceManager.GetString("ERROR_ImageCaptureFailed", resourceCulture);
            }
        }
        
        public static string ERROR_ImageNull {
            get {
                return ResourceManager.GetString("ERROR_ImageNull", resourceCulture);
            }
        }
        
        public static string ERROR_NoFractionationAnalysisData {
            get {
                return ResourceManager.GetString("ERROR_NoFractionationAnalysisData", resourceCulture);
            }
        }
        
        public static string ERROR_NoLevitationAnalysisData {
            get {
                return ResourceManager.GetString("ERROR_NoLevitationAnalysisData", resourceCulture);
            }
        }
        
        public static string ERROR_NoProfileAnalysisData {
            get {
                return ResourceManager.GetString("ERROR_NoProfileAnalysisData", resourceCulture);
            }
        }
        
        public static string ERROR_NoProfileAnalysisSamples {
            get {
                return ResourceManager.GetString("ERROR_NoProfileAnalysisSamples", resourceCulture);
            }
        }
        
        public static string ERROR_ReportNull {
            get {
                return ResourceManager.GetString("ERROR_ReportNull", resourceCulture);
            }
        }
        
        public static string ERROR_VideoCreationFailed {
            get {
                return ResourceManager.GetString("ERROR_VideoCreationFailed", resourceCulture);
            }
        }
        
        public static string EliteLicenseExpired {
            get {
                return ResourceManager.GetString("EliteLicenseExpired", resourceCulture);
            }
        }
        
        public static string EliteLicenseFeatureNotAvailable {
            get {
                return ResourceManager.GetString("EliteLicenseFeatureNotAvailable", resourceCulture);
            }
        }
        
        public static string EliteLicenseFeaturePerpetual {
            get {
                return ResourceManager.GetString("EliteLicenseFeaturePerpetual", resourceCulture);
            }
        }
        
        public static string EliteLicenseFeatureTemporary {
            get {
                return ResourceManager.GetString("EliteLicenseFeatureTemporary", resourceCulture);
            }
        }
        
        public static string EnteredActivationIsExpired {
            get {
                return ResourceManager.GetString("EnteredActivationIsExpired", resourceCulture);
            }
        }
        
        public static string ErrorDetailsWIthCode {
            get {
                return ResourceManager.GetString("ErrorDetailsWIthCode", resourceCulture);
            }
        }
        
        public static string ErroredWhenLoadOrSyncLog {
            get {
                return ResourceManager.GetString("ErroredWhenLoadOrSyncLog", resourceCulture);
            }
        }
        
        public static string ErroredWhenTransferRun {
            get {
                return ResourceManager.GetString("ErroredWhenTransferRun", resourceCulture);
            }
        }
        
        public static string EvaluationLabel {
            get {
                return ResourceManager.GetString("EvaluationLabel", resourceCulture);
            }
        }
        
        public static string ExitTitle {
            get {
                return ResourceManager.GetString("ExitTitle", resourceCulture);
            }
        }
        
        public static string ExperimentNameLabel {
            get {
                return ResourceManager.GetString("ExperimentNameLabel", resourceCulture);
            }
        }
        
        public static string ExperimentNotesLabel {
            get {
                return ResourceManager.GetString("ExperimentNotesLabel", resourceCulture);
            }
        }
        
        public static string ExperimentReportUpdateSuccessful {
            get {
                return ResourceManager.GetString("ExperimentReportUpdateSuccessful", resourceCulture);
            }
        }
        
        public static string ExperimentSetup_BarcodeStepTitle {
            get {
                return ResourceManager.GetString("ExperimentSetup_BarcodeStepTitle", resourceCulture);
            }
        }
        
        public static string ExperimentSetup_CartridgeBarcodeLabel {
            get {
                return ResourceManager.GetString("ExperimentSetup_CartridgeBarcodeLabel", resourceCulture);
            }
        }
        
        public static string ExperimentSetup_CartridgeStepTabLabel {
            get {
                return ResourceManager.GetString("ExperimentSetup_CartridgeStepTabLabel", resourceCulture);
            }
        }
        
        public static string ExperimentSetup_ExperimentNameLabel {
            get {
                return ResourceManager.GetString("ExperimentSetup_ExperimentNameLabel", resourceCulture);
            }
        }
        
        public static string ExperimentSetup_ExperimentNotesLabel {
            get {
                return ResourceManager.GetString("ExperimentSetup_ExperimentNotesLabel", resourceCulture);
            }
        }
        
        public static string ExperimentSetup_ExperimentStartedByLabel {
            get {
                return ResourceManager.GetString("ExperimentSetup_ExperimentStartedByLabel", resourceCulture);
            }
        }
        
        public static string ExperimentSetup_InstrumentLabel {
            get {
                return ResourceManager.GetString("ExperimentSetup_InstrumentLabel", resourceCulture);
            }
        }
        
        public static string ExperimentSetup_InstrumentStepTabLabel {
            get {
                return ResourceManager.GetString("ExperimentSetup_InstrumentStepTabLabel", resourceCulture);
            }
        }
        
        public static string ExperimentSetup_InstrumentStepTitle {
            get {
                return ResourceManager.GetString("ExperimentSetup_InstrumentStepTitle", resourceCulture);
            }
        }
        
        public static string ExperimentSetup_LevitationDurationLabel {
            get {
                return ResourceManager.GetString("ExperimentSetup_LevitationDurationLabel", resourceCulture);
            }
        }
        
        public static string ExperimentSetup_ProtocolStepTabLabel {
            get {
                return ResourceManager.GetString("ExperimentSetup_ProtocolStepTabLabel", resourceCulture);
            }
        }
        
        public static string ExperimentSetup_ProtocolStepTitle {
            get {
                return ResourceManager.GetString("ExperimentSetup_ProtocolStepTitle", resourceCulture);
            }
        }
        
        public static string ExperimentSetup_RunTemperatureLabel {
            get {
                return ResourceManager.GetString("ExperimentSetup_RunTemperatureLabel", resourceCulture);
            }
        }
        
        public static string ExperimentSetup_SameAgentOrStainsUsedForAllChannelsCheckboxLabel {
            get {
                return ResourceManager.GetString("ExperimentSetup_SameAgentOrStainsUsedForAllChannelsCheckboxLabel", resourceCulture);
            }
        }
        
        public static string ExperimentSetup_SampleAgentColumnLabel {
            get {
                return ResourceManager.GetString("ExperimentSetup_SampleAgentColumnLabel", resourceCulture);
            }
        }
        
        public static string ExperimentSetup_SampleNameColumnLabel {
            get {
                return ResourceManager.GetString("ExperimentSetup_SampleNameColumnLabel", resourceCulture);
            }
        }
        
        public static string ExperimentSetup_SampleStainsUsedLabel {
            get {
                return ResourceManager.GetString("ExperimentSetup_SampleStainsUsedLabel", resourceCulture);
            }
        }
        
        public static string ExperimentSetup_SamplesStepTabLabel {
            get {
                return ResourceManager.GetString("ExperimentSetup_SamplesStepTabLabel", resourceCulture);
            }
        }
        
        public static string ExperimentSetup_SamplesStepTitle {
            get {
                return ResourceManager.GetString("ExperimentSetup_SamplesStepTitle", resourceCulture);
            }
        }
        
        public static string ExperimentSetup_SamplesToIncludeHelpText {
            get {
                return ResourceManager.GetString("ExperimentSetup_SamplesToIncludeHelpText", resourceCulture);
            }
        }
        
        public static string ExperimentViewTitle {
            get {
                return ResourceManager.GetString("ExperimentViewTitle", resourceCulture);
            }
        }
        
        public static string ExportAnalysisDataLabel {
            get {
                return ResourceManager.GetString("ExportAnalysisDataLabel", resourceCulture);
            }
        }
        
        public static string Fail {
            get {
                return ResourceManager.GetString("Fail", resourceCulture);
            }
        }
        
        public static string FailedToLoadAnalysisResults {
            get {
                return ResourceManager.GetString("FailedToLoadAnalysisResults", resourceCulture);
            }
        }
        
        public static string FailedToLoadExperiment {
            get {
                return ResourceManager.GetString("FailedToLoadExperiment", resourceCulture);
            }
        }
        
        public static string FailedToOpenExperimentFolder {
            get {
                return ResourceManager.GetString("FailedToOpenExperimentFolder", resourceCulture);
            }
        }
        
        public static string FailedToSaveExperiment {
            get {
                return ResourceManager.GetString("FailedToSaveExperiment", resourceCulture);
            }
        }
        
        public static string FailedToSendDownloadCommand {
            get {
                return ResourceManager.GetString("FailedToSendDownloadCommand", resourceCulture);
            }
        }
        
        public static string FailedToUpdateAnalysisResults {
            get {
                return ResourceManager.GetString("FailedToUpdateAnalysisResults", resourceCulture);
            }
        }
        
        public static string FailedToUpdateExperimentReport {
            get {
                return ResourceManager.GetString("FailedToUpdateExperimentReport", resourceCulture);
            }
        }
        
        public static string FollowUpPostRunNotification {
            get {
                return ResourceManager.GetString("FollowUpPostRunNotification", resourceCulture);
            }
        }
        
        public static string FractionationAnalysisCompleted {
            get {
                return ResourceManager.GetString("FractionationAnalysisCompleted", resourceCulture);
            }
        }
        
        public static string FractionationAnalysisError {
            get {
                return ResourceManager.GetString("FractionationAnalysisError", resourceCulture);
            }
        }
        
        public static string FractionationAnalysisRemoved {
            get {
                return ResourceManager.GetString("FractionationAnalysisRemoved", resourceCulture);
            }
        }
        
        public static string FractionationAnalysisRunning {
            get {
                return ResourceManager.GetString("FractionationAnalysisRunning", resourceCulture);
            }
        }
        
        public static string FractionationAnalysisTitle {
            get {
                return ResourceManager.GetString("FractionationAnalysisTitle", resourceCulture);
            }
        }
        
        public static string FractionationDarkArtifactWarning {
            get {
                return ResourceManager.GetString("FractionationDarkArtifactWarning", resourceCulture);
            }
        }
        
        public static string GotoButtonLabel {
            get {
                return ResourceManager.GetString("GotoButtonLabel", resourceCulture);
            }
        }
        
        public static string HeatingInProgressInstructionMessage {
            get {
                return ResourceManager.GetString("HeatingInProgressInstructionMessage", resourceCulture);
            }
        }
        
        public static string HourLabel {
            get {
                return ResourceManager.GetString("HourLabel", resourceCulture);
            }
        }
        
        public static string HoursLabel {
            get {
                return ResourceManager.GetString("HoursLabel", resourceCulture);
            }
        }
        
        public static string INSTRUCTION_AfterLevitation {
            get {
                return ResourceManager.GetString("INSTRUCTION_AfterLevitation", resourceCulture);
            }
        }
        
        public static string INSTRUCTION_CustomLevitationZero {
            get {
                return ResourceManager.GetString("INSTRUCTION_CustomLevitationZero", resourceCulture);
            }
        }
        
        public static string INSTRUCTION_DuringLevitation {
            get {
                return ResourceManager.GetString("INSTRUCTION_DuringLevitation", resourceCulture);
            }
        }
        
        public static string INSTRUCTION_DuringLevitationWithSplitLineConfirmed {
            get {
                return ResourceManager.GetString("INSTRUCTION_DuringLevitationWithSplitLineConfirmed", resourceCulture);
            }
        }
        
        public static string INSTRUCTION_LevitationError {
            get {
                return ResourceManager.GetString("INSTRUCTION_LevitationError", resourceCulture);
            }
        }
        
        public static string INSTRUCTION_MovingStageToLockingPosition {
            get {
                return ResourceManager.GetString("INSTRUCTION_MovingStageToLockingPosition", resourceCulture);
            }
        }
        
        public static string IPAddressLabel {
            get {
                return ResourceManager.GetString("IPAddressLabel", resourceCulture);
            }
        }
        
        public static string IdleStatusLabel {
            get {
                return ResourceManager.GetString("IdleStatusLabel", resourceCulture);
            }
        }
        
        public static string IlluminationLevelsLabel {
            get {
                return ResourceManager.GetString("IlluminationLevelsLabel", resourceCulture);
            }
        }
        
        public static string IlluminationSourceLabel {
            get {
                return ResourceManager.GetString("IlluminationSourceLabel", resourceCulture);
            }
        }
        
        public static string ImageModeLabel {
            get {
                return ResourceManager.GetString("ImageModeLabel", resourceCulture);
            }
        }
        
        public static string IncompatibleCartridgeSelection {
            get {
                return ResourceManager.GetString("IncompatibleCartridgeSelection", resourceCulture);
            }
        }
        
        public static string IncorrectSplitlineValue {
            get {
                return ResourceManager.GetString("IncorrectSplitlineValue", resourceCulture);
            }
        }
        
        public static string InformationLabel {
            get {
                return ResourceManager.GetString("InformationLabel", resourceCulture);
            }
        }
        
        public static string InitialTemperatureIsCoolerThanExpected {
            get {
                return ResourceManager.GetString("InitialTemperatureIsCoolerThanExpected", resourceCulture);
            }
        }
        
        public static string InitialTemperatureIsWarmerThanExpected {
            get {
                return ResourceManager.GetString("InitialTemperatureIsWarmerThanExpected", resourceCulture);
            }
        }
        
        public static string InstrumentApplicationAlreadyRunning {
            get {
                return ResourceManager.GetString("InstrumentApplicationAlreadyRunning", resourceCulture);
            }
        }
        
        public static string InstrumentConnection_CoreCalibrationRequired {
            get {
                return ResourceManager.GetString("InstrumentConnection_CoreCalibrationRequired", resourceCulture);
            }
        }
        
        public static string InstrumentConnection_InstrumentBusy {
            get {
                return ResourceManager.GetString("InstrumentConnection_InstrumentBusy", resourceCulture);
            }
        }
        
        public static string InstrumentConnection_InstrumentErrored {
            get {
                return ResourceManager.GetString("InstrumentConnection_InstrumentErrored", resourceCulture);
            }
        }
        
        public static string InstrumentConnection_InstrumentPairingRequired {
            get {
                return ResourceManager.GetString("InstrumentConnection_InstrumentPairingRequired", resourceCulture);
            }
        }
        
        public static string InstrumentConnection_InstrumentsBusy {
            get {
                return ResourceManager.GetString("InstrumentConnection_InstrumentsBusy", resourceCulture);
            }
        }
        
        public static string InstrumentConnection_InstrumentsBusyOrErrored {
            get {
                return ResourceManager.GetString("InstrumentConnection_InstrumentsBusyOrErrored", resourceCulture);
            }
        }
        
        public static string InstrumentConnection_NoInstrumentsConfigured {
            get {
                return ResourceManager.GetString("InstrumentConnection_NoInstrumentsConfigured", resourceCulture);
            }
        }
        
        public static string InstrumentConnection_OpticalCalibrationRequired {
            get {
                return ResourceManager.GetString("InstrumentConnection_OpticalCalibrationRequired", resourceCulture);
            }
        }
        
        public static string InstrumentConnection_SoftwareUpdateRequired {
            get {
                return ResourceManager.GetString("InstrumentConnection_SoftwareUpdateRequired", resourceCulture);
            }
        }
        
        public static string InstrumentConnection_WaitingForConnection {
            get {
                return ResourceManager.GetString("InstrumentConnection_WaitingForConnection", resourceCulture);
            }
        }
        
        public static string InstrumentIdleInstruction {
            get {
                return ResourceManager.GetString("InstrumentIdleInstruction", resourceCulture);
            }
        }
        
        public static string InstrumentLabel {
            get {
                return ResourceManager.GetString("InstrumentLabel", resourceCulture);
            }
        }
        
        public static string InstrumentNameAndCoreSNLabel {
            get {
                return ResourceManager.GetString("InstrumentNameAndCoreSNLabel", resourceCulture);
            }
        }
        
        public static string InstrumentNameCharacterError {
            get {
                return ResourceManager.GetString("InstrumentNameCharacterError", resourceCulture);
            }
        }
        
        public static string InstrumentNameResetTo {
            get {
                return ResourceManager.GetString("InstrumentNameResetTo", resourceCulture);
            }
        }
        
        public static string InstrumentNameWillResetTo {
            get {
                return ResourceManager.GetString("InstrumentNameWillResetTo", resourceCulture);
            }
        }
        
        public static string InstrumentProtocolErrorTitle {
            get {
                return ResourceManager.GetString("InstrumentProtocolErrorTitle", resourceCulture);
            }
        }
        
        public static string InstrumentRunErrorTitle {
            get {
                return ResourceManager.GetString("InstrumentRunErrorTitle", resourceCulture);
            }
        }
        
        public static string InvalidAgentConcentrationRangeErrorMessageForLevitationAnalysis {
            get {
                return ResourceManager.GetString("InvalidAgentConcentrationRangeErrorMessageForLevitationAnalysis", resourceCulture);
            }
        }
        
        public static string InvalidAgentConcentrationRangeWarningMessage {
            get {
                return ResourceManager.GetString("InvalidAgentConcentrationRangeWarningMessage", resourceCulture);
            }
        }
        
        public static string IxraNoCannotExitAnalyzing {
            get {
                return ResourceManager.GetString("IxraNoCannotExitAnalyzing", resourceCulture);
            }
        }
        
        public static string IxraNoCannotExitEdit {
            get {
                return ResourceManager.GetString("IxraNoCannotExitEdit", resourceCulture);
            }
        }
        
        public static string IxraNoCannotExitLoading {
            get {
                return ResourceManager.GetString("IxraNoCannotExitLoading", resourceCulture);
            }
        }
        
        public static string IxraNoCannotExitVideo {
            get {
                return ResourceManager.GetString("IxraNoCannotExitVideo", resourceCulture);
            }
        }
        
        public static string LaneLabel {
            get {
                return ResourceManager.GetString("LaneLabel", resourceCulture);
            }
        }
        
        public static string LevitationAnalysisCompleted {
            get {
                return ResourceManager.GetString("LevitationAnalysisCompleted", resourceCulture);
            }
        }
        
        public static string LevitationAnalysisError {
            get {
                return ResourceManager.GetString("LevitationAnalysisError", resourceCulture);
            }
        }
        
        public static string LevitationAnalysisRemoved {
            get {
                return ResourceManager.GetString("LevitationAnalysisRemoved", resourceCulture);
            }
        }
        
        public static string LevitationAnalysisRunning {
            get {
                return ResourceManager.GetString("LevitationAnalysisRunning", resourceCulture);
            }
        }
        
        public static string LevitationAnalysisScanIndexLabel {
            get {
                return ResourceManager.GetString("LevitationAnalysisScanIndexLabel", resourceCulture);
            }
        }
        
        public static string LevitationAnalysisTitle {
            get {
                return ResourceManager.GetString("LevitationAnalysisTitle", resourceCulture);
            }
        }
        
        public static string LevitationDarkArtifactWarning {
            get {
                return ResourceManager.GetString("LevitationDarkArtifactWarning", resourceCulture);
            }
        }
        
        public static string LevitationTimeInProgressLabel {
            get {
                return ResourceManager.GetString("LevitationTimeInProgressLabel", resourceCulture);
            }
        }
        
        public static string LevitationTimeLabel {
            get {
                return ResourceManager.GetString("LevitationTimeLabel", resourceCulture);
            }
        }
        
        public static string LevitationTimeReportLabel {
            get {
                return ResourceManager.GetString("LevitationTimeReportLabel", resourceCulture);
            }
        }
        
        public static string License_LicenseRemoved {
            get {
                return ResourceManager.GetString("License_LicenseRemoved", resourceCulture);
            }
        }
        
        public static string License_PerpetualLicenseLoaded {
            get {
                return ResourceManager.GetString("License_PerpetualLicenseLoaded", resourceCulture);
            }
        }
        
        public static string License_ReleaseLicenseConfirm {
            get {
                return ResourceManager.GetString("License_ReleaseLicenseConfirm", resourceCulture);
            }
        }
        
        public static string License_TrialLicenseLoaded {
            get {
                return ResourceManager.GetString("License_TrialLicenseLoaded", resourceCulture);
            }
        }
        
        public static string LicensedAnalysisProductName {
            get {
                return ResourceManager.GetString("LicensedAnalysisProductName", resourceCulture);
            }
        }
        
        public static string LightSourceNotOn {
            get {
                return ResourceManager.GetString("LightSourceNotOn", resourceCulture);
            }
        }
        
        public static string LoadingExperiment {
            get {
                return ResourceManager.GetString("LoadingExperiment", resourceCulture);
            }
        }
        
        public static string LoadingExperimentAnalysis {
            get {
                return ResourceManager.GetString("LoadingExperimentAnalysis", resourceCulture);
            }
        }
        
        public static string LoadingExperimentImages {
            get {
                return ResourceManager.GetString("LoadingExperimentImages", resourceCulture);
            }
        }
        
        public static string ManageInstrumentsSubTitle {
            get {
                return ResourceManager.GetString("ManageInstrumentsSubTitle", resourceCulture);
            }
        }
        
        public static string ManageInstrumentsTitle {
            get {
                return ResourceManager.GetString("ManageInstrumentsTitle", resourceCulture);
            }
        }
        
        public static string ManagingInstrumentMenuText {
            get {
                return ResourceManager.GetString("ManagingInstrumentMenuText", resourceCulture);
            }
        }
        
        public static string ManualReleaseFailed {
            get {
                return ResourceManager.GetString("ManualReleaseFailed", resourceCulture);
            }
        }
        
        public static string ManualReleaseSuccessful {
            get {
                return ResourceManager.GetString("ManualReleaseSuccessful", resourceCulture);
            }
        }
        
        public static string ManyRuns {
            get {
                return ResourceManager.GetString("ManyRuns", resourceCulture);
            }
        }
        
        public static string MinShorthandAddonLabel {
            get {
                return ResourceManager.GetString("MinShorthandAddonLabel", resourceCulture);
            }
        }
        
        public static string MinuteLabel {
            get {
                return ResourceManager.GetString("MinuteLabel", resourceCulture);
            }
        }
        
        public static string MinutesLabel {
            get {
                return ResourceManager.GetString("MinutesLabel", resourceCulture);
            }
        }
        
        public static string MissingImageForAnalysis {
            get {
                return ResourceManager.GetString("MissingImageForAnalysis", resourceCulture);
            }
        }
        
        public static string NA {
            get {
                return ResourceManager.GetString("NA", resourceCulture);
            }
        }
        
        public static string NOTIFICATION_ChangeTime {
            get {
                return ResourceManager.GetString("NOTIFICATION_ChangeTime", resourceCulture);
            }
        }
        
        public static string NOTIFICATION_CompleteOneStainEditing {
            get {
                return ResourceManager.GetString("NOTIFICATION_CompleteOneStainEditing", resourceCulture);
            }
        }
        
        public static string NOTIFICATION_CompleteStainsEditing {
            get {
                return ResourceManager.GetString("NOTIFICATION_CompleteStainsEditing", resourceCulture);
            }
        }
        
        public static string NOTIFICATION_ExperimentFolderDeleted {
            get {
                return ResourceManager.GetString("NOTIFICATION_ExperimentFolderDeleted", resourceCulture);
            }
        }
        
        public static string NOTIFICATION_FailedToSendAutoCompleteReset {
            get {
                return ResourceManager.GetString("NOTIFICATION_FailedToSendAutoCompleteReset", resourceCulture);
            }
        }
        
        public static string NOTIFICATION_File_Contents_Empty {
            get {
                return ResourceManager.GetString("NOTIFICATION_File_Contents_Empty", resourceCulture);
            }
        }
        
        public static string NOTIFICATION_File_Name_Not_Found {
            get {
                return ResourceManager.GetString("NOTIFICATION_File_Name_Not_Found", resourceCulture);
            }
        }
        
        public static string NOTIFICATION_FolderSelectionError {
            get {
                return ResourceManager.GetString("NOTIFICATION_FolderSelectionError", resourceCulture);
            }
        }
        
        public static string NOTIFICATION_ImageSaved {
            get {
                return ResourceManager.GetString("NOTIFICATION_ImageSaved", resourceCulture);
            }
        }
        
        public static string NOTIFICATION_InstrumentAdded {
            get {
                return ResourceManager.GetString("NOTIFICATION_InstrumentAdded", resourceCulture);
            }
        }
        
        public static string NOTIFICATION_InstrumentDisconnectedWhileDownloadLogInProgress {
            get {
                return ResourceManager.GetString("NOTIFICATION_InstrumentDisconnectedWhileDownloadLogInProgress", resourceCulture);
            }
        }
        
        public static string NOTIFICATION_InstrumentRemoved {
            get {
                return ResourceManager.GetString("NOTIFICATION_InstrumentRemoved", resourceCulture);
            }
        }
        
        public static string NOTIFICATION_Instrument_Cannot_BeCalibrated {
            get {
                return ResourceManager.GetString("NOTIFICATION_Instrument_Cannot_BeCalibrated", resourceCulture);
            }
        }
        
        public static string NOTIFICATION_Instrument_not_calibrated {
            get {
                return ResourceManager.GetString("NOTIFICATION_Instrument_not_calibrated", resourceCulture);
            }
        }
        
        public static string NOTIFICATION_Instrument_not_idle {
            get {
                return ResourceManager.GetString("NOTIFICATION_Instrument_not_idle", resourceCulture);
            }
        }
        
        public static string NOTIFICATION_LowStorage_LimitedRuns {
            get {
                return ResourceManager.GetString("NOTIFICATION_LowStorage_LimitedRuns", resourceCulture);
            }
        }
        
        public static string NOTIFICATION_LowStorage_NoMoreRun {
            get {
                return ResourceManager.GetString("NOTIFICATION_LowStorage_NoMoreRun", resourceCulture);
            }
        }
        
        public static string NOTIFICATION_LowStorage_OneMoreRun {
            get {
                return ResourceManager.GetString("NOTIFICATION_LowStorage_OneMoreRun", resourceCulture);
            }
        }
        
        public static string NOTIFICATION_NoExperiment {
            get {
                return ResourceManager.GetString("NOTIFICATION_NoExperiment", resourceCulture);
            }
        }
        
        public static string NOTIFICATION_NoInstrumentRunningExperimentsBeforeDownloadLogs {
            get {
                return ResourceManager.GetString("NOTIFICATION_NoInstrumentRunningExperimentsBeforeDownloadLogs", resourceCulture);
            }
        }
        
        public static string NOTIFICATION_NoRunningScheduledTasksBeforeDownloadLogs {
            get {
                return ResourceManager.GetString("NOTIFICATION_NoRunningScheduledTasksBeforeDownloadLogs", resourceCulture);
            }
        }
        
        public static string NOTIFICATION_ProtocolCanceled {
            get {
                return ResourceManager.GetString("NOTIFICATION_ProtocolCanceled", resourceCulture);
            }
        }
        
        public static string NOTIFICATION_ReportNotAvailable {
            get {
                return ResourceManager.GetString("NOTIFICATION_ReportNotAvailable", resourceCulture);
            }
        }
        
        public static string NOTIFICATION_RunCanceled {
            get {
                return ResourceManager.GetString("NOTIFICATION_RunCanceled", resourceCulture);
            }
        }
        
        public static string NOTIFICATION_RunCannotResume {
            get {
                return ResourceManager.GetString("NOTIFICATION_RunCannotResume", resourceCulture);
            }
        }
        
        public static string NOTIFICATION_RunCompressed {
            get {
                return ResourceManager.GetString("NOTIFICATION_RunCompressed", resourceCulture);
            }
        }
        
        public static string NOTIFICATION_RunCompressingError {
            get {
                return ResourceManager.GetString("NOTIFICATION_RunCompressingError", resourceCulture);
            }
        }
        
        public static string NOTIFICATION_RunDeleted {
            get {
                return ResourceManager.GetString("NOTIFICATION_RunDeleted", resourceCulture);
            }
        }
        
        public static string NOTIFICATION_RunDownloadCanceled {
            get {
                return ResourceManager.GetString("NOTIFICATION_RunDownloadCanceled", resourceCulture);
            }
        }
        
        public static string NOTIFICATION_RunDownloaded {
            get {
                return ResourceManager.GetString("NOTIFICATION_RunDownloaded", resourceCulture);
            }
        }
        
        public static string NOTIFICATION_RunFailedSavingToHistory {
            get {
                return ResourceManager.GetString("NOTIFICATION_RunFailedSavingToHistory", resourceCulture);
            }
        }
        
        public static string NOTIFICATION_RunFolderExists {
            get {
                return ResourceManager.GetString("NOTIFICATION_RunFolderExists", resourceCulture);
            }
        }
        
        public static string NOTIFICATION_RunNotDownloaded {
            get {
                return ResourceManager.GetString("NOTIFICATION_RunNotDownloaded", resourceCulture);
            }
        }
        
        public static string NOTIFICATION_RunReportFolderExists {
            get {
                return ResourceManager.GetString("NOTIFICATION_RunReportFolderExists", resourceCulture);
            }
        }
        
        public static string NOTIFICATION_RunSavedToHistory {
            get {
                return ResourceManager.GetString("NOTIFICATION_RunSavedToHistory", resourceCulture);
            }
        }
        
        public static string NOTIFICATION_RunTransferringToHistory {
            get {
                return ResourceManager.GetString("NOTIFICATION_RunTransferringToHistory", resourceCulture);
            }
        }
        
        public static string NOTIFICATION_Selected_Folder_Donot_Have_Required_Space {
            get {
                return ResourceManager.GetString("NOTIFICATION_Selected_Folder_Donot_Have_Required_Space", resourceCulture);
            }
        }
        
        public static string NOTIFICATION_Selected_Folder_Empty {
            get {
                return ResourceManager.GetString("NOTIFICATION_Selected_Folder_Empty", resourceCulture);
            }
        }
        
        public static string NOTIFICATION_ShippingPreparation_Cannot_Be_Performed_WithInstalledCore {
            get {
                return ResourceManager.GetString("NOTIFICATION_ShippingPreparation_Cannot_Be_Performed_WithInstalledCore", resourceCulture);
            }
        }
        
        public static string NOTIFICATION_ShippingProtocolIsCompletedAndInstrumentMayBeRemoved {
            get {
                return ResourceManager.GetString("NOTIFICATION_ShippingProtocolIsCompletedAndInstrumentMayBeRemoved", resourceCulture);
            }
        }
        
        public static string NOTIFICATION_TargetFolder_Not_Enough_Space {
            get {
                return ResourceManager.GetString("NOTIFICATION_TargetFolder_Not_Enough_Space", resourceCulture);
            }
        }
        
        public static string NOTIFICATION_Target_Path_Not_Found {
            get {
                return ResourceManager.GetString("NOTIFICATION_Target_Path_Not_Found", resourceCulture);
            }
        }
        
        public static string NOTIFICATION_Transfer_Not_Completed_Yet {
            get {
                return ResourceManager.GetString("NOTIFICATION_Transfer_Not_Completed_Yet", resourceCulture);
            }
        }
        
        public static string NOTIFICATION_VideoUserCanceled {
            get {
                return ResourceManager.GetString("NOTIFICATION_VideoUserCanceled", resourceCulture);
            }
        }
        
        public static string NOTIFICATION_WaitWhileDownloadLogInProgress {
            get {
                return ResourceManager.GetString("NOTIFICATION_WaitWhileDownloadLogInProgress", resourceCulture);
            }
        }
        
        public static string NextButtonLabel {
            get {
                return ResourceManager.GetString("NextButtonLabel", resourceCulture);
            }
        }
        
        public static string NextImageScanLabel {
            get {
                return ResourceManager.GetString("NextImageScanLabel", resourceCulture);
            }
        }
        
        public static string NoButtonLabel {
            get {
                return ResourceManager.GetString("NoButtonLabel", resourceCulture);
            }
        }
        
        public static string NoUncompressedExperimentText {
            get {
                return ResourceManager.GetString("NoUncompressedExperimentText", resourceCulture);
            }
        }
        
        public static string NotAvailableInSimulationMode {
            get {
                return ResourceManager.GetString("NotAvailableInSimulationMode", resourceCulture);
            }
        }
        
        public static string NotYet {
            get {
                return ResourceManager.GetString("NotYet", resourceCulture);
            }
        }
        
        public static string OKButtonLabel {
            get {
                return ResourceManager.GetString("OKButtonLabel", resourceCulture);
            }
        }
        
        public static string OneOrLessRun {
            get {
                return ResourceManager.GetString("OneOrLessRun", resourceCulture);
            }
        }
        
        public static string OpenButtonLabel {
            get {
                return ResourceManager.GetString("OpenButtonLabel", resourceCulture);
            }
        }
        
        public static string OpenExperimentFolderTitle {
            get {
                return ResourceManager.GetString("OpenExperimentFolderTitle", resourceCulture);
            }
        }
        
        public static string OpenExperimentTitle {
            get {
                return ResourceManager.GetString("OpenExperimentTitle", resourceCulture);
            }
        }
        
        public static string OpenRunInfoLabel {
            get {
                return ResourceManager.GetString("OpenRunInfoLabel", resourceCulture);
            }
        }
        
        public static string OverwiteButtonLabel {
            get {
                return ResourceManager.GetString("OverwiteButtonLabel", resourceCulture);
            }
        }
        
        public static string ParallelMode {
            get {
                return ResourceManager.GetString("ParallelMode", resourceCulture);
            }
        }
        
        public static string Pass {
            get {
                return ResourceManager.GetString("Pass", resourceCulture);
            }
        }
        
        public static string PendingTitle {
            get {
                return ResourceManager.GetString("PendingTitle", resourceCulture);
            }
        }
        
        public static string PerformingChannel3DScans {
            get {
                return ResourceManager.GetString("PerformingChannel3DScans", resourceCulture);
            }
        }
        
        public static string PreCollectionTemperatureInProgressInstructionMessage {
            get {
                return ResourceManager.GetString("PreCollectionTemperatureInProgressInstructionMessage", resourceCulture);
            }
        }
        
        public static string ProductName {
            get {
                return ResourceManager.GetString("ProductName", resourceCulture);
            }
        }
        
        public static string ProfileAnalysisCompleted {
            get {
                return ResourceManager.GetString("ProfileAnalysisCompleted", resourceCulture);
            }
        }
        
        public static string ProfileAnalysisError {
            get {
                return ResourceManager.GetString("ProfileAnalysisError", resourceCulture);
            }
        }
        
        public static string ProfileAnalysisRemoved {
            get {
                return ResourceManager.GetString("ProfileAnalysisRemoved", resourceCulture);
            }
        }
        
        public static string ProfileAnalysisRunning {
            get {
                return ResourceManager.GetString("ProfileAnalysisRunning", resourceCulture);
            }
        }
        
        public static string ProfileAnalysisTitle {
            get {
                return ResourceManager.GetString("ProfileAnalysisTitle", resourceCulture);
            }
        }
        
        public static string ProtocolAbortedInstructions {
            get {
                return ResourceManager.GetString("ProtocolAbortedInstructions", resourceCulture);
            }
        }
        
        public static string ProtocolAndTemperatureLabel {
            get {
                return ResourceManager.GetString("ProtocolAndTemperatureLabel", resourceCulture);
            }
        }
        
        public static string ProtocolCanceledTitle {
            get {
                return ResourceManager.GetString("ProtocolCanceledTitle", resourceCulture);
            }
        }
        
        public static string ProtocolComplete {
            get {
                return ResourceManager.GetString("ProtocolComplete", resourceCulture);
            }
        }
        
        public static string ProtocolCompleteTitle {
            get {
                return ResourceManager.GetString("ProtocolCompleteTitle", resourceCulture);
            }
        }
        
        public static string ProtocolLabel {
            get {
                return ResourceManager.GetString("ProtocolLabel", resourceCulture);
            }
        }
        
        public static string ProtocolOperationAbortedInstructions {
            get {
                return ResourceManager.GetString("ProtocolOperationAbortedInstructions", resourceCulture);
            }
        }
        
        public static string ProtocolRunningStateAborted {
            get {
                return ResourceManager.GetString("ProtocolRunningStateAborted", resourceCulture);
            }
        }
        
        public static string ProtocolRunningStateIdle {
            get {
                return ResourceManager.GetString("ProtocolRunningStateIdle", resourceCulture);
            }
        }
        
        public static string ProtocolSetupTitle {
            get {
                return ResourceManager.GetString("ProtocolSetupTitle", resourceCulture);
            }
        }
        
        public static string ProtocolSummaryLabel {
            get {
                return ResourceManager.GetString("ProtocolSummaryLabel", resourceCulture);
            }
        }
        
        public static string RDPositionLabel {
            get {
                return ResourceManager.GetString("RDPositionLabel", resourceCulture);
            }
        }
        
        public static string RDValueLabel {
            get {
                return ResourceManager.GetString("RDValueLabel", resourceCulture);
            }
        }
        
        public static string ReadyForCollectionLabel {
            get {
                return ResourceManager.GetString("ReadyForCollectionLabel", resourceCulture);
            }
        }
        
        public static string ReadyLabel {
            get {
                return ResourceManager.GetString("ReadyLabel", resourceCulture);
            }
        }
        
        public static string RebootButtonLabel {
            get {
                return ResourceManager.GetString("RebootButtonLabel", resourceCulture);
            }
        }
        
        public static string ReleaseAnalysisCodeLabel {
            get {
                return ResourceManager.GetString("ReleaseAnalysisCodeLabel", resourceCulture);
            }
        }
        
        public static string ReleaseCodeRequestFailure {
            get {
                return ResourceManager.GetString("ReleaseCodeRequestFailure", resourceCulture);
            }
        }
        
        public static string ReleaseCodeRequestSuccessful {
            get {
                return ResourceManager.GetString("ReleaseCodeRequestSuccessful", resourceCulture);
            }
        }
        
        public static string RenderingModeReport {
            get {
                return ResourceManager.GetString("RenderingModeReport", resourceCulture);
            }
        }
        
        public static string RenderingTierChanged {
            get {
                return ResourceManager.GetString("RenderingTierChanged", resourceCulture);
            }
        }
        
        public static string RenderingTierReport {
            get {
                return ResourceManager.GetString("RenderingTierReport", resourceCulture);
            }
        }
        
        public static string ResolutionForFatalError {
            get {
                return ResourceManager.GetString("ResolutionForFatalError", resourceCulture);
            }
        }
        
        public static string ResolutionForRecoverableError {
            get {
                return ResourceManager.GetString("ResolutionForRecoverableError", resourceCulture);
            }
        }
        
        public static string ResumeExperimentConfirmation {
            get {
                return ResourceManager.GetString("ResumeExperimentConfirmation", resourceCulture);
            }
        }
        
        public static string ResumedStepLabel {
            get {
                return ResourceManager.GetString("ResumedStepLabel", resourceCulture);
            }
        }
        
        public static string ResumingPostRunHeatingInstructionMessage {
            get {
                return ResourceManager.GetString("ResumingPostRunHeatingInstructionMessage", resourceCulture);
            }
        }
        
        public static string RunAbortedInstructions {
            get {
                return ResourceManager.GetString("RunAbortedInstructions", resourceCulture);
            }
        }
        
        public static string RunAlreadyLoaded {
            get {
                return ResourceManager.GetString("RunAlreadyLoaded", resourceCulture);
            }
        }
        
        public static string RunCanceledTitle {
            get {
                return ResourceManager.GetString("RunCanceledTitle", resourceCulture);
            }
        }
        
        public static string RunCannotBeClosedAnalyzing {
            get {
                return ResourceManager.GetString("RunCannotBeClosedAnalyzing", resourceCulture);
            }
        }
        
        public static string RunCannotBeClosedEdit {
            get {
                return ResourceManager.GetString("RunCannotBeClosedEdit", resourceCulture);
            }
        }
        
        public static string RunCannotBeClosedLoading {
            get {
                return ResourceManager.GetString("RunCannotBeClosedLoading", resourceCulture);
            }
        }
        
        public static string RunCannotBeClosedVideo {
            get {
                return ResourceManager.GetString("RunCannotBeClosedVideo", resourceCulture);
            }
        }
        
        public static string RunClosed {
            get {
                return ResourceManager.GetString("RunClosed", resourceCulture);
            }
        }
        
        public static string RunComplete {
            get {
                return ResourceManager.GetString("RunComplete", resourceCulture);
            }
        }
        
        public static string RunFileOpenCompleted {
            get {
                return ResourceManager.GetString("RunFileOpenCompleted", resourceCulture);
            }
        }
        
        public static string RunFileOpenError {
            get {
                return ResourceManager.GetString("RunFileOpenError", resourceCulture);
            }
        }
        
        public static string RunHistoryNavigationTab {
            get {
                return ResourceManager.GetString("RunHistoryNavigationTab", resourceCulture);
            }
        }
        
        public static string RunInfoLabel {
            get {
                return ResourceManager.GetString("RunInfoLabel", resourceCulture);
            }
        }
        
        public static string RunReviewTitle {
            get {
                return ResourceManager.GetString("RunReviewTitle", resourceCulture);
            }
        }
        
        public static string RunStatusManageInstrumentsButtonLabel {
            get {
                return ResourceManager.GetString("RunStatusManageInstrumentsButtonLabel", resourceCulture);
            }
        }
        
        public static string RunStatusNavigationTab {
            get {
                return ResourceManager.GetString("RunStatusNavigationTab", resourceCulture);
            }
        }
        
        public static string RunStatusNoInstrumentConfiguredText {
            get {
                return ResourceManager.GetString("RunStatusNoInstrumentConfiguredText", resourceCulture);
            }
        }
        
        public static string RunStatusNoInstrumentConnectedText {
            get {
                return ResourceManager.GetString("RunStatusNoInstrumentConnectedText", resourceCulture);
            }
        }
        
        public static string RunSummaryFileNamePostfix {
            get {
                return ResourceManager.GetString("RunSummaryFileNamePostfix", resourceCulture);
            }
        }
        
        public static string RunSummaryLabel {
            get {
                return ResourceManager.GetString("RunSummaryLabel", resourceCulture);
            }
        }
        
        public static string RunTemperatureAndInstrumentLabel {
            get {
                return ResourceManager.GetString("RunTemperatureAndInstrumentLabel", resourceCulture);
            }
        }
        
        public static string RunTemperatureLabel {
            get {
                return ResourceManager.GetString("RunTemperatureLabel", resourceCulture);
            }
        }
        
        public static string STATUS_Errored {
            get {
                return ResourceManager.GetString("STATUS_Errored", resourceCulture);
            }
        }
        
        public static string STATUS_In_Progress {
            get {
                return ResourceManager.GetString("STATUS_In_Progress", resourceCulture);
            }
        }
        
        public static string STATUS_IncompatibleVersion {
            get {
                return ResourceManager.GetString("STATUS_IncompatibleVersion", resourceCulture);
            }
        }
        
        public static string STATUS_Initializing {
            get {
                return ResourceManager.GetString("STATUS_Initializing", resourceCulture);
            }
        }
        
        public static string STATUS_NotConnected {
            get {
                return ResourceManager.GetString("STATUS_NotConnected", resourceCulture);
            }
        }
        
        public static string STATUS_Pending {
            get {
                return ResourceManager.GetString("STATUS_Pending", resourceCulture);
            }
        }
        
        public static string STATUS_PostRunHeating {
            get {
                return ResourceManager.GetString("STATUS_PostRunHeating", resourceCulture);
            }
        }
        
        public static string STATUS_Ready {
            get {
                return ResourceManager.GetString("STATUS_Ready", resourceCulture);
            }
        }
        
        public static string STATUS_RequireCoreCalibration {
            get {
                return ResourceManager.GetString("STATUS_RequireCoreCalibration", resourceCulture);
            }
        }
        
        public static string STATUS_RequireOpticalCalibration {
            get {
                return ResourceManager.GetString("STATUS_RequireOpticalCalibration", resourceCulture);
            }
        }
        
        public static string STATUS_RunningScheduledTasks {
            get {
                return ResourceManager.GetString("STATUS_RunningScheduledTasks", resourceCulture);
            }
        }
        
        public static string SUCCESS_FractionationExport {
            get {
                return ResourceManager.GetString("SUCCESS_FractionationExport", resourceCulture);
            }
        }
        
        public static string SUCCESS_FractionationReportCompleted {
            get {
                return ResourceManager.GetString("SUCCESS_FractionationReportCompleted", resourceCulture);
            }
        }
        
        public static string SUCCESS_ImageExportCompleted {
            get {
                return ResourceManager.GetString("SUCCESS_ImageExportCompleted", resourceCulture);
            }
        }
        
        public static string SUCCESS_LevitationExport {
            get {
                return ResourceManager.GetString("SUCCESS_LevitationExport", resourceCulture);
            }
        }
        
        public static string SUCCESS_ProfileExport {
            get {
                return ResourceManager.GetString("SUCCESS_ProfileExport", resourceCulture);
            }
        }
        
        public static string SUCCESS_VideoCreation {
            get {
                return ResourceManager.GetString("SUCCESS_VideoCreation", resourceCulture);
            }
        }
        
        public static string SUCCESS_ViewReportCompleted {
            get {
                return ResourceManager.GetString("SUCCESS_ViewReportCompleted", resourceCulture);
            }
        }
        
        public static string SampleAnalysisFailed {
            get {
                return ResourceManager.GetString("SampleAnalysisFailed", resourceCulture);
            }
        }
        
        public static string SampleChannelSubViewLabel {
            get {
                return ResourceManager.GetString("SampleChannelSubViewLabel", resourceCulture);
            }
        }
        
        public static string SampleCollectionLabel {
            get {
                return ResourceManager.GetString("SampleCollectionLabel", resourceCulture);
            }
        }
        
        public static string SampleLoadingInProgressInstructionMessage {
            get {
                return ResourceManager.GetString("SampleLoadingInProgressInstructionMessage", resourceCulture);
            }
        }
        
        public static string SampleNameLabel {
            get {
                return ResourceManager.GetString("SampleNameLabel", resourceCulture);
            }
        }
        
        public static string SampleResultWarning {
            get {
                return ResourceManager.GetString("SampleResultWarning", resourceCulture);
            }
        }
        
        public static string SaveExperimentSuccessful {
            get {
                return ResourceManager.GetString("SaveExperimentSuccessful", resourceCulture);
            }
        }
        
        public static string SaveReportFailed {
            get {
                return ResourceManager.GetString("SaveReportFailed", resourceCulture);
            }
        }
        
        public static string SaveReportSucceeded {
            get {
                return ResourceManager.GetString("SaveReportSucceeded", resourceCulture);
            }
        }
        
        public static string SaveRunInfoMessage {
            get {
                return ResourceManager.GetString("SaveRunInfoMessage", resourceCulture);
            }
        }
        
        public static string SaveRunInfoMessageWithAnalysisUpdate {
            get {
                return ResourceManager.GetString("SaveRunInfoMessageWithAnalysisUpdate", resourceCulture);
            }
        }
        
        public static string SaveRunInfoTitle {
            get {
                return ResourceManager.GetString("SaveRunInfoTitle", resourceCulture);
            }
        }
        
        public static string SaveRunInfoWithInvalidAgentConcentrationRangeWarningMessage {
            get {
                return ResourceManager.GetString("SaveRunInfoWithInvalidAgentConcentrationRangeWarningMessage", resourceCulture);
            }
        }
        
        public static string SaveRunInfoWithInvalidAgentConcentrationRangeWarningMessageAndAnalysisUpdate {
            get {
                return ResourceManager.GetString("SaveRunInfoWithInvalidAgentConcentrationRangeWarningMessageAndAnalysisUpdate", resourceCulture);
            }
        }
        
        public static string SavingChannelVideoLabel {
            get {
                return ResourceManager.GetString("SavingChannelVideoLabel", resourceCulture);
            }
        }
        
        public static string ScanStoppedLabel {
            get {
                return ResourceManager.GetString("ScanStoppedLabel", resourceCulture);
            }
        }
        
        public static string ScheduledTasksClearedDueToTimeZoneChange {
            get {
                return ResourceManager.GetString("ScheduledTasksClearedDueToTimeZoneChange", resourceCulture);
            }
        }
        
        public static string ScheduledTasksWillRunAfterRunCompletes {
            get {
                return ResourceManager.GetString("ScheduledTasksWillRunAfterRunCompletes", resourceCulture);
            }
        }
        
        public static string SelectDownloadFolderTitle {
            get {
                return ResourceManager.GetString("SelectDownloadFolderTitle", resourceCulture);
            }
        }
        
        public static string SeparationFactorLabel {
            get {
                return ResourceManager.GetString("SeparationFactorLabel", resourceCulture);
            }
        }
        
        public static string SequentialMode {
            get {
                return ResourceManager.GetString("SequentialMode", resourceCulture);
            }
        }
        
        public static string ShippingPrepComplete {
            get {
                return ResourceManager.GetString("ShippingPrepComplete", resourceCulture);
            }
        }
        
        public static string ShippingPrepWaitingForDisconnect {
            get {
                return ResourceManager.GetString("ShippingPrepWaitingForDisconnect", resourceCulture);
            }
        }
        
        public static string ShuttingDownInProgressInstructionMessage {
            get {
                return ResourceManager.GetString("ShuttingDownInProgressInstructionMessage", resourceCulture);
            }
        }
        
        public static string SimulatedLACondition {
            get {
                return ResourceManager.GetString("SimulatedLACondition", resourceCulture);
            }
        }
        
        public static string SkipButtonLabel {
            get {
                return ResourceManager.GetString("SkipButtonLabel", resourceCulture);
            }
        }
        
        public static string SoftwareVersionMatchText {
            get {
                return ResourceManager.GetString("SoftwareVersionMatchText", resourceCulture);
            }
        }
        
        public static string SoftwareVersionMismatchText {
            get {
                return ResourceManager.GetString("SoftwareVersionMismatchText", resourceCulture);
            }
        }
        
        public static string SolmetoCalApplicationAlreadyRunning {
            get {
                return ResourceManager.GetString("SolmetoCalApplicationAlreadyRunning", resourceCulture);
            }
        }
        
        public static string SplitLineConfirmedLabel {
            get {
                return ResourceManager.GetString("SplitLineConfirmedLabel", resourceCulture);
            }
        }
        
        public static string SplitLineValueLabel {
            get {
                return ResourceManager.GetString("SplitLineValueLabel", resourceCulture);
            }
        }
        
        public static string SplitlineLabel {
            get {
                return ResourceManager.GetString("SplitlineLabel", resourceCulture);
            }
        }
        
        public static string StainNameCannotBeEmpty {
            get {
                return ResourceManager.GetString("StainNameCannotBeEmpty", resourceCulture);
            }
        }
        
        public static string StainNameCannotBeNone {
            get {
                return ResourceManager.GetString("StainNameCannotBeNone", resourceCulture);
            }
        }
        
        public static string StainNameLabel {
            get {
                return ResourceManager.GetString("StainNameLabel", resourceCulture);
            }
        }
        
        public static string StainNameMustBeUnique {
            get {
                return ResourceManager.GetString("StainNameMustBeUnique", resourceCulture);
            }
        }
        
        public static string StainTitlePostfixLabel {
            get {
                return ResourceManager.GetString("StainTitlePostfixLabel", resourceCulture);
            }
        }
        
        public static string StandardAnalysisProductName {
            get {
                return ResourceManager.GetString("StandardAnalysisProductName", resourceCulture);
            }
        }
        
        public static string StartExtractionButtonLabel {
            get {
                return ResourceManager.GetString("StartExtractionButtonLabel", resourceCulture);
            }
        }
        
        public static string StartNavigationTab {
            get {
                return ResourceManager.GetString("StartNavigationTab", resourceCulture);
            }
        }
        
        public static string StartNewExperimentButtonLabel {
            get {
                return ResourceManager.GetString("StartNewExperimentButtonLabel", resourceCulture);
            }
        }
        
        public static string StartThermalProtocolInstructionMessage {
            get {
                return ResourceManager.GetString("StartThermalProtocolInstructionMessage", resourceCulture);
            }
        }
        
        public static string StartedByLabel {
            get {
                return ResourceManager.GetString("StartedByLabel", resourceCulture);
            }
        }
        
        public static string StartingPostRunHeatingInstructionMessage {
            get {
                return ResourceManager.GetString("StartingPostRunHeatingInstructionMessage", resourceCulture);
            }
        }
        
        public static string StopThermalProtocolInstructionMessage {
            get {
                return ResourceManager.GetString("StopThermalProtocolInstructionMessage", resourceCulture);
            }
        }
        
        public static string StoppingPostRunHeatingInstructionMessage {
            get {
                return ResourceManager.GetString("StoppingPostRunHeatingInstructionMessage", resourceCulture);
            }
        }
        
        public static string SystemIfNotUnlockedMessage {
            get {
                return ResourceManager.GetString("SystemIfNotUnlockedMessage", resourceCulture);
            }
        }
        
        public static string SystemSettingsMenuText {
            get {
                return ResourceManager.GetString("SystemSettingsMenuText", resourceCulture);
            }
        }
        
        public static string SystemUnlockedMessage {
            get {
                return ResourceManager.GetString("SystemUnlockedMessage", resourceCulture);
            }
        }
        
        public static string TemperatureControlInProgressInstructionMessage {
            get {
                return ResourceManager.GetString("TemperatureControlInProgressInstructionMessage", resourceCulture);
            }
        }
        
        public static string TemperatureLabel {
            get {
                return ResourceManager.GetString("TemperatureLabel", resourceCulture);
            }
        }
        
        public static string TemperatureOptionIsNotAvailableReason {
            get {
                return ResourceManager.GetString("TemperatureOptionIsNotAvailableReason", resourceCulture);
            }
        }
        
        public static string TemperatureOptionsAreNotAvailableReason {
            get {
                return ResourceManager.GetString("TemperatureOptionsAreNotAvailableReason", resourceCulture);
            }
        }
        
        public static string ThermalRegulationEndedDuringLevitation {
            get {
                return ResourceManager.GetString("ThermalRegulationEndedDuringLevitation", resourceCulture);
            }
        }
        
        public static string ThermalRegulationEndedDuringStep {
            get {
                return ResourceManager.GetString("ThermalRegulationEndedDuringStep", resourceCulture);
            }
        }
        
        public static string ThermalRegulationEndedForRun {
            get {
                return ResourceManager.GetString("ThermalRegulationEndedForRun", resourceCulture);
            }
        }
        
        public static string TimeElapsedLabel {
            get {
                return ResourceManager.GetString("TimeElapsedLabel", resourceCulture);
            }
        }
        
        public static string TimeRemainingLabel {
            get {
                return ResourceManager.GetString("TimeRemainingLabel", resourceCulture);
            }
        }
        
        public static string TopFractionLabel {
            get {
                return ResourceManager.GetString("TopFractionLabel", resourceCulture);
            }
        }
        
        public static string TopPeakLocationLabel {
            get {
                return ResourceManager.GetString("TopPeakLocationLabel", resourceCulture);
            }
        }
        
        public static string TopPeakSpreadLabel {
            get {
                return ResourceManager.GetString("TopPeakSpreadLabel", resourceCulture);
            }
        }
        
        public static string TopPercentLabel {
            get {
                return ResourceManager.GetString("TopPercentLabel", resourceCulture);
            }
        }
        
        public static string TotalRunsAndNewRuns {
            get {
                return ResourceManager.GetString("TotalRunsAndNewRuns", resourceCulture);
            }
        }
        
        public static string TotalRunsAndNoNewRun {
            get {
                return ResourceManager.GetString("TotalRunsAndNoNewRun", resourceCulture);
            }
        }
        
        public static string TrialLicenseTitle {
            get {
                return ResourceManager.GetString("TrialLicenseTitle", resourceCulture);
            }
        }
        
        public static string UnableToUpgradeSoftwareDialogDismissButtonLabel {
            get {
                return ResourceManager.GetString("UnableToUpgradeSoftwareDialogDismissButtonLabel", resourceCulture);
            }
        }
        
        public static string UnableToUpgradeSoftwareDialogSubmitButtonLabel {
            get {
                return ResourceManager.GetString("UnableToUpgradeSoftwareDialogSubmitButtonLabel", resourceCulture);
            }
        }
        
        public static string UnableToUpgradeSoftwareDialogTitle {
            get {
                return ResourceManager.GetString("UnableToUpgradeSoftwareDialogTitle", resourceCulture);
            }
        }
        
        public static string UnableToUpgradeSoftwareDuringTransfer {
            get {
                return ResourceManager.GetString("UnableToUpgradeSoftwareDuringTransfer", resourceCulture);
            }
        }
        
        public static string UnableToUpgradeSoftwarerDialogWarning {
            get {
                return ResourceManager.GetString("UnableToUpgradeSoftwarerDialogWarning", resourceCulture);
            }
        }
        
        public static string UnclampingInProgressInstructionMessage {
            get {
                return ResourceManager.GetString("UnclampingInProgressInstructionMessage", resourceCulture);
            }
        }
        
        public static string UnlockedButtonLabel {
            get {
                return ResourceManager.GetString("UnlockedButtonLabel", resourceCulture);
            }
        }
        
        public static string UnrecognizedCartridgeBarcode {
            get {
                return ResourceManager.GetString("UnrecognizedCartridgeBarcode", resourceCulture);
            }
        }
        
        public static string UpdateModuleSoftwareError {
            get {
                return ResourceManager.GetString("UpdateModuleSoftwareError", resourceCulture);
            }
        }
        
        public static string UpdateNowButtonLabel {
            get {
                return ResourceManager.GetString("UpdateNowButtonLabel", resourceCulture);
            }
        }
        
        public static string UpdateSoftwareBrowseButton {
            get {
                return ResourceManager.GetString("UpdateSoftwareBrowseButton", resourceCulture);
            }
        }
        
        public static string UpdateSoftwareBrowseInstructionLabel {
            get {
                return ResourceManager.GetString("UpdateSoftwareBrowseInstructionLabel", resourceCulture);
            }
        }
        
        public static string UpdateSoftwareConnectInstrumentsInstructionLabel {
            get {
                return ResourceManager.GetString("UpdateSoftwareConnectInstrumentsInstructionLabel", resourceCulture);
            }
        }
        
        public static string UpdateSoftwareFilePathLabel {
            get {
                return ResourceManager.GetString("UpdateSoftwareFilePathLabel", resourceCulture);
            }
        }
        
        public static string UpdateSoftwareInstrumentBusyInstructionLabel {
            get {
                return ResourceManager.GetString("UpdateSoftwareInstrumentBusyInstructionLabel", resourceCulture);
            }
        }
        
        public static string UpdateSoftwareSubTitle {
            get {
                return ResourceManager.GetString("UpdateSoftwareSubTitle", resourceCulture);
            }
        }
        
        public static string UpdateSoftwareTitle {
            get {
                return ResourceManager.GetString("UpdateSoftwareTitle", resourceCulture);
            }
        }
        
        public static string UpdateSoftware_CancelReconnectWait {
            get {
                return ResourceManager.GetString("UpdateSoftware_CancelReconnectWait", resourceCulture);
            }
        }
        
        public static string UpdateSoftware_ConnectOrCancel {
            get {
                return ResourceManager.GetString("UpdateSoftware_ConnectOrCancel", resourceCulture);
            }
        }
        
        public static string UpdateSoftware_EOSModuleUpdateCompleteMessage {
            get {
                return ResourceManager.GetString("UpdateSoftware_EOSModuleUpdateCompleteMessage", resourceCulture);
            }
        }
        
        public static string UpdateSoftware_EOSModuleUpdateErrorMessage {
            get {
                return ResourceManager.GetString("UpdateSoftware_EOSModuleUpdateErrorMessage", resourceCulture);
            }
        }
        
        public static string UpdateSoftware_InstrumentsNotConnected {
            get {
                return ResourceManager.GetString("UpdateSoftware_InstrumentsNotConnected", resourceCulture);
            }
        }
        
        public static string UpdateSoftware_ModuleUpdateFailedMessage {
            get {
                return ResourceManager.GetString("UpdateSoftware_ModuleUpdateFailedMessage", resourceCulture);
            }
        }
        
        public static string UpdateSoftware_ProgressMessage {
            get {
                return ResourceManager.GetString("UpdateSoftware_ProgressMessage", resourceCulture);
            }
        }
        
        public static string UpdateSoftware_SystemUpdateCompleteMessage {
            get {
                return ResourceManager.GetString("UpdateSoftware_SystemUpdateCompleteMessage", resourceCulture);
            }
        }
        
        public static string UpdateSoftware_UpdateCancelled {
            get {
                return ResourceManager.GetString("UpdateSoftware_UpdateCancelled", resourceCulture);
            }
        }
        
        public static string UpdatedByReportLabel {
            get {
                return ResourceManager.GetString("UpdatedByReportLabel", resourceCulture);
            }
        }
        
        public static string UpdatedTimeReportLabel {
            get {
                return ResourceManager.GetString("UpdatedTimeReportLabel", resourceCulture);
            }
        }
        
        public static string UpgradeSoftwareButtonLabel {
            get {
                return ResourceManager.GetString("UpgradeSoftwareButtonLabel", resourceCulture);
            }
        }
        
        public static string ValidLevitationDuration {
            get {
                return ResourceManager.GetString("ValidLevitationDuration", resourceCulture);
            }
        }
        
        public static string ViewExperimentSummary {
            get {
                return ResourceManager.GetString("ViewExperimentSummary", resourceCulture);
            }
        }
        
        public static string WrongActivationKey {
            get {
                return ResourceManager.GetString("WrongActivationKey", resourceCulture);
            }
        }
        
        public static string WrongActivationKeyFile {
            get {
                return ResourceManager.GetString("WrongActivationKeyFile", resourceCulture);
            }
        }
        
        public static string WrongLicenseCode {
            get {
                return ResourceManager.GetString("WrongLicenseCode", resourceCulture);
            }
        }
        
        public static string XtalkCorrectionLabel {
            get {
                return ResourceManager.GetString("XtalkCorrectionLabel", resourceCulture);
            }
        }
        
        public static string XtalkCorrectionResult {
            get {
                return ResourceManager.GetString("XtalkCorrectionResult", resourceCulture);
            }
        }
        
        public static string YesButtonLabel {
            get {
                return ResourceManager.GetString("YesButtonLabel", resourceCulture);
            }
        }
    }
}
