namespace BranoTro.MessagingInterfaces
{
    #region Constants
    /// <summary>
    /// The numeric values cross the wire, so they must stay the same on both sides.
    /// </summary>
    public enum MovementType
    {
        Absolute = 0,
        Relative = 1,

    }
    /// <summary>
    /// Numbered keys for payload values shared by both ends. Members after IPAddress take implicit
    /// values in declaration order, so inserting, removing or reordering a member renumbers every
    /// member after it. Both sides must then be rebuilt together, or they read each key as a
    /// different value. New keys belong at the end only.
    /// </summary>
    public enum ParamsId
    {
        IPAddress = 0,                                      //string
        InstrumentName,                                     //string
        Port0,                                              //string
        Port1,                                              //string
        Line00,                                             //string
        Line01,                                             //string
        Line02,                                             //string
        Line03,                                             //string
        Line04,                                             //string
        Line05,                                             //string
        Line06,                                             //string
        Line07,                                             //string
        Line10,                                             //string
        Line11,                                             //string
        Line12,                                             //string
        Line13,                                             //string
        Image,                                              //string
        /// <summary>
        /// The comment says int even though the name suggests text; the type must match on both
        /// sides.
        /// </summary>
        CmdString,                                          //int
        ListDevices,                                        //List
        DeviceNumber,                                       //int
        Position,                                           //int
        /// <summary>
        /// Carries a MovementType value.
        /// </summary>
        MovementType,                                       //Enum
        InstrumentAxis,                                     //int
        PositionInDeviceCoordinate,                         //int
        ListDevicesPosition,                                //List
        Velocity,                                           //int
        PumpID,                                             //int
        PumpData,                                           //byte[]
        /// <summary>
        /// Expects two strings under this one key.
        /// </summary>
        JsonObject,                                         //2 strings
        /// <summary>
        /// Each of these "2 ints" keys expects a pair of integers under one key.
        /// </summary>
        SetBacklash,                                        //2 ints
        SetPumpPosition,                                    //2 ints
        SetTopSpeed,                                        //2 ints
        SetTopSpeedULPerMin,                                //2 ints
        SetValvePositionBypass,                             //2 ints
        SetValvePositionInput,                              //2 ints
        SetValvePositionOutput,                             //2 ints
        QueryInt,                                           //int
        QueryBool,                                          //bool
        QueryDouble,                                        //double
        QueryString,                                        //string
        Dispense_ul,                                        //int
        Aspirate_ul,                                        //int
        TerminatePumpMove,                                  //int
        NameTecan,                                          //string
        NameTrinamic,                                       //string
        NameMimelia,                                          //string
        NameDover,                                          //string
        NameTec,                                            //string
        NameLCD,                                            //string
        TrinamicCommandID,                                    //int
        TrinamicTypeID,                                       //int
        TrinamicMotorID,                                      //int
        TrinamicCommandValue,                                 //int
        /// <summary>
        /// Keys from here to TmclCCO carry a whole command structure rather than a single value.
        /// </summary>
        TmclROR,                                            //Accepts cmd structure
        TmclROL,                                            //Accepts cmd structure
        TmclMST,                                            //Accepts cmd structure
        TmclMVP,                                            //Accepts cmd structure
        TmclSAP,                                            //Accepts cmd structure
        TmclGAP,                                            //Accepts cmd structure
        TmclSTAP,                                           //Accepts cmd structure
        TmclRSAP,                                           //Accepts cmd structure
        TmclSGP,                                            //Accepts cmd structure
        TmclGGP,                                            //Accepts cmd structure
        TmclSTGP,                                           //Accepts cmd structure
        TmclRSGP,                                           //Accepts cmd structure
        TmclRFS,                                            //Accepts cmd structure
        TmclSIO,                                            //Accepts cmd structure
        TmclGIO,                                            //Accepts cmd structure
        TmclSCO,                                            //Accepts cmd structure
        TmclGCO,                                            //Accepts cmd structure
        TmclCCO,                                            //Accepts cmd structure
        /// <summary>
        /// GUIDs travel as strings, not System.Guid.
        /// </summary>
        ProtocolOperationGUID,                              //string GUID
        ProtocolStepGUID,                                   //string GUID
        ProtocolGUID,                                       //string GUID
        DoverVelocity,                                      //int
        DoverDistance,                                      //int 
        TecTemperature,                                     //int
        Channel,                                            //int
        Channels,                                           //int[]
        TimeStamp,                                          //string
        CameraType,                                         //int
        SystemConfigJson,                                   //string
        CartridgeDefinition,                                //string
        ExperimentData,                                     //string
        InstrumentProtocol,                                 //string
        LxImageJson,                                        //byte[]

        /// <summary>
        /// Members from here to ExposureTime describe one camera image; times are in milliseconds
        /// and sizes in pixels and lines.
        /// </summary>
        CameraImageJson,                                    //byte[] (Overview)
        ImageWidth,                                         //int, in pixels
        ImageHeight,                                        //int, in lines
        CaptureTime,                                        //double, in ms
        PixelByteDepth,                                     //int
        ExposureTime,                                       //double, in ms

        TimeZone,                                           //string
        Time,                                               //string
        Date,                                               //string

        SplitLineValue,                                     //int
        StepID,                                             //int
        InstrumentState,                                    //string
        ModuleType,                                         //string
        ModuleWCFValue,                                     //string
        TemperatureCH1OutputStage,                          //double
        TemperatureCH2OutputStage,                          //double

        /// <summary>
        /// Carries a double, not a message; ErrorMsg is the key for text.
        /// </summary>
        Error,                                              //double
        SampleStepType,                                     //string
        SoftwareVersion,                                    //string

        MD5Hash,                                            //string

        /// <summary>
        /// Members from here onwards have no type noted, so the payload type is whatever both sides
        /// agree on.
        /// </summary>
        CalibrateType,
        LightSourceType,
        NameStatusLED,
        StatusLEDChangeColor,
        StatusLEDRed,
        StatusLEDGreen,
        StatusLEDBlue,
        StatusLEDDisplayValue,
        StatusLEDPattern,

        /// <summary>
        /// The member name is spelled "Positiion"; renaming it does not change its number, but it
        /// changes the name used in code on both sides.
        /// </summary>
        Point3DPositiion,                                   //byte[]
        ClampSimulateState,                                 //bool
        StatusLEDType,                                       //string

        ProductInfoJson,                                     //string
        NumberOfChannels,                                    //int
        CartridgeScanIntervals,                              //List<int>
        LCDBrightnessPercentage,                             //int
        LCDIsResponsive,                                     //bool

        ScanInterval,
        ScanDuration,
        BrightFieldOnly,

        ScanType,
        DisplayColorType,
        ExperimentLog,
        Samples,

        DetectedFiducial,
        DetectedFiducialList,
        MoveXYZ,
        RunTemperature,
        CalibrateParameter,
        AutoFocusParameter,

        Check_XYZ_Position_For_Safety,

        DetectedMagnet,
        DetectedMagnets,
        ViewMagnet,
        Operation,
        ErrorMsg,

        EMCImageResult,
        EMCClampResult,
        EMCStatusLEDResult,
        EMCSensorResult,
        EMCPumpResult,
        EMCTECResult,

        DoorState,

        CartridgeState,

        FileList,
        FilePath,
        FileName,
        FileContents,
        TargetPath,
        HomePumps,
        FileBytesTotal,
        TestType,
        ExperimentType,
	/// <summary>
	/// The indent differs from the other members but does not change the value; the member still
	/// follows FileBytesTotal.
	/// </summary>
	BackupSystemConfig,
        BackupSystemConfigReason,
        Volume,

        TestTime,
        PumpOutlet,
        RampDownTime,
        CallStack,
        Simulated,
        SystemOriginCalibrationJig,
        Message,
        LastScanIndex,

        CheckOriginPosition,

        SendFiles,

        ApplicationType,
        ExperimentGUID,
        VarianceJson,
        LaplacianJson,
        ShortDateTimeFormat,
        SplitLineValues,
        IndividualSplitLines,
        NextScanInMin,
        /// <summary>
        /// These lower-case names stay as they are, because code on both sides refers to them by
        /// name.
        /// </summary>
        xCount,
        zCount,
        xIncrement,
        zIncrement,
        matchingScore,
        deviationMM,
        MaxExpFactor,

        DetectedMagnetCartridge,
        DetectedMagnetCartridges,
        ImagingModeName,
        PumpSettleTime,

        Area,
        XSize,
        YSize,
        Scaler,

        PollingPeriod,

        TECControlDevice,
        TECControlDeviceList,
        TecParamId,
        TecParamValue,
        TecParamInstance,
        TecParamIds,
        TecParamValues,
        ViewMagnetBottom,
        IsCompleted,
        DelayInSecs,

        EMCMainTemp,
        EMCACTemp,
        EMCMainSpeed,
        EMCACSpeed,
        EMCTempTimeout,
        EMCMaxMainTemp,
        EMCMaxACTemp,
        EMCTempThreshold,
        EMCTECMode,
        ExecutedThermalProtocol,

        FlowModulation,
        AmbientTemperature,
        ProtocolTemperature,
        ProtocolType,
        CustomTemperatureProtocol,
        ReportStepCompletionStatus,
        ExecutedThermalStep,
        LoadModulation,
        ResumeLastPostRunOnly,
        SaveImages,
        TimeToReach,
        DisplayTemperature,
        Title,
        UseSystemPostRun,
        ExecutedThermalSteps,

        IndividualSampleCollection,
        CoolingDuration,
        NameFTDI,
        InstrumentStateDisplayTemperature,
        InstrumentStateDisplayTitle,
        DeviationDetected,
        NumberOfImages,
        Interval,
        /// <summary>
        /// New keys go after this member so that the numbers of existing keys stay the same.
        /// </summary>
        ZPositions,

    }
    #endregion
}
