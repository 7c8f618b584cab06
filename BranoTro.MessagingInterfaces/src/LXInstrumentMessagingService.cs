/*
 * Gives names to the integer values that two ends exchange: MovementType lists movement modes, and
 * ParamsId numbers the keys under which payload values are stored. In ParamsId only members
 * without an initializer advance the count, and each takes the value of the member declared just
 * before it plus one. Aliases copy an existing member's value by name and add no new key. So a
 * key's value depends on every counting member above it, and any map, switch or comparison on
 * ParamsId sees all aliases of one value as the same key. Nothing here holds state or runs code.
 */
namespace BranoTro.MessagingInterfaces
{
    #region Constants
    /// <summary>
    /// The numeric values cross the wire, so they must stay the same on both sides.
    /// </summary>
    public enum MovementType
    {
        /// <summary>
        /// Pinned to 0, so default(MovementType), an unassigned MovementType field and a cast of 0
        /// all mean Absolute.
        /// </summary>
        Absolute = 0,
        /// <summary>
        /// ABSOLUTE is another name for 0 rather than a new mode. ToString on 0 may return either
        /// spelling, and one switch cannot list both as case labels, because duplicate case values
        /// do not compile.
        /// </summary>
        ABSOLUTE = Absolute,
        /// <summary>
        /// Every member here has an explicit value, so reordering these lines changes no number.
        /// </summary>
        Relative = 1,
        // Jog units the calibration app sends; the stage treats anything but Absolute as relative
        STEPS = 2,
        /// <summary>
        /// A member added after this line without an initializer would take 4. The trailing comma
        /// adds no member.
        /// </summary>
        MILIMETERS = 3,

    }
    /// <summary>
    /// Numbered keys for payload values shared by both ends. Members after IPAddress take implicit
    /// values in declaration order, so inserting, removing or reordering a member renumbers every
    /// member after it. Both sides must then be rebuilt together, or they read each key as a
    /// different value. New keys belong at the end only.
    /// </summary>
    public enum ParamsId
    {
        /// <summary>
        /// IPAddress is the only ParamsId member given a literal number. Every other value is
        /// either counted on from this 0 or copied from another member by name.
        /// </summary>
        IPAddress = 0,                                      //string
        /// <summary>
        /// InstrumentName takes 0 + 1 = 1. Its two aliases copy that 1. An implicit member adds one
        /// to whatever was declared just before it, so Port0 gets 1 + 1 = 2 even with two alias
        /// lines in between.
        /// </summary>
        InstrumentName,                                     //string
        INSTRUMENT_NAME = InstrumentName,
        PARAM_KEY_INST_NAME = InstrumentName,
        Port0,                                              //string
        NI_PORT1_DATA = Port0,
        NIReadPort0 = Port0,
        Port1,                                              //string
        NI_PORT2_DATA = Port1,
        NIReadPort1 = Port1,
        /// <summary>
        /// Line00 through Line07 take 4 to 11. Their NI_LINE_n aliases count 0 to 7 and their
        /// NIPort_0_n aliases repeat the digits, but all three names of a line are one key.
        /// </summary>
        Line00,                                             //string
        NI_LINE_0 = Line00,
        NIPort_0_0 = Line00,
        Line01,                                             //string
        NI_LINE_1 = Line01,
        NIPort_0_1 = Line01,
        Line02,                                             //string
        NI_LINE_2 = Line02,
        NIPort_0_2 = Line02,
        Line03,                                             //string
        NI_LINE_3 = Line03,
        NIPort_0_3 = Line03,
        Line04,                                             //string
        NI_LINE_4 = Line04,
        NIPort_0_4 = Line04,
        Line05,                                             //string
        NI_LINE_5 = Line05,
        NIPort_0_5 = Line05,
        Line06,                                             //string
        NI_LINE_6 = Line06,
        NIPort_0_6 = Line06,
        Line07,                                             //string
        NI_LINE_7 = Line07,
        NIPort_0_7 = Line07,
        /// <summary>
        /// Line10 takes 12. NI_LINE_n goes on at 8 while NIPort_1_n starts again at 0, yet each
        /// aliases the Line member above it, so NI_LINE_8 and NIPort_1_0 are both 12.
        /// </summary>
        Line10,                                             //string
        NI_LINE_8 = Line10,
        NIPort_1_0 = Line10,
        Line11,                                             //string
        NI_LINE_9 = Line11,
        NIPort_1_1 = Line11,
        Line12,                                             //string
        NI_LINE_10 = Line12,
        NIPort_1_2 = Line12,
        Line13,                                             //string
        NI_LINE_11 = Line13,
        NIPort_1_3 = Line13,
        /// <summary>
        /// Image takes 16. The lines below give it further names, and all of them are 16 except
        /// ParamImage.
        /// </summary>
        Image,                                              //string
        CAL_IMAGE = Image,
        ImageByteData = Image,
        /// <summary>
        /// ParamImage copies LxImageJson, declared much further down, rather than Image. C#
        /// resolves the forward reference, so ParamImage is 85 and moves whenever LxImageJson does.
        /// CmdString is still counted from ParamFrame1, so this line shifts nothing after it.
        /// </summary>
        ParamImage = LxImageJson,
        PARAMS_IMAGE_DATA = Image,
        PARAM_IMAGE = Image,
        ParamFrame1 = Image,
        /// <summary>
        /// The comment says int even though the name suggests text; the type must match on both
        /// sides.
        /// </summary>
        CmdString,                                          //int
        /// <summary>
        /// CmdString is 17, and XYZSTAGE_COMMAND and PortCommand are the same constant. A receiver
        /// cannot tell which name a sender used.
        /// </summary>
        XYZSTAGE_COMMAND = CmdString,
        PortCommand = CmdString,
        ListDevices,                                        //List
        XYZSTAGE_LIST_DEVICES = ListDevices,
        PARAM_CHANNELS = ListDevices,
        /// <summary>
        /// DeviceNumber is 19. PARAM_DEVICE_ID further down is a different key, because it copies
        /// ApplicationType (172).
        /// </summary>
        DeviceNumber,                                       //int
        DEVICE_ID = DeviceNumber,
        MimeliaDeviceNumber = DeviceNumber,
        PARAM_CHANNEL = DeviceNumber,
        /// <summary>
        /// Position is 20 and has nine aliases. A dictionary keyed by ParamsId holds one entry for
        /// all of them, so storing StartPosition and then DestinationDistance leaves only the
        /// second value.
        /// </summary>
        Position,                                           //int
        FocusPosition = Position,
        PARAM_FOCUS_POSITION = Position,
        MovementTargetPosition = Position,
        POSITION = Position,
        PARAM_POSITION = Position,
        INS_AXIS_POSITION = Position,
        MovementValue = Position,
        DestinationDistance = Position,
        StartPosition = Position,
        /// <summary>
        /// Carries a MovementType value.
        /// </summary>
        MovementType,                                       //Enum
        /// <summary>
        /// Inside ParamsId the simple name MovementType resolves to the member above, not to the
        /// MovementType enum type, so MOVEMENT_TYPE is the key 21.
        /// </summary>
        MOVEMENT_TYPE = MovementType,
        /// <summary>
        /// InstrumentAxis is 22. Axis and AXIS differ only in case and are both aliases of it.
        /// </summary>
        InstrumentAxis,                                     //int
        AXIS = InstrumentAxis,
        Axis = InstrumentAxis,
        /// <summary>
        /// PositionInDeviceCoordinate takes 23 and has no aliases. ListDevicesPosition (24) and
        /// Velocity (25) follow it.
        /// </summary>
        PositionInDeviceCoordinate,                         //int
        ListDevicesPosition,                                //List
        PARAM_STAGE_POSITION = ListDevicesPosition,
        STAGE_POSITION = ListDevicesPosition,
        XYZSTAGE_LIST_POSITION = ListDevicesPosition,
        Velocity,                                           //int
        MovementSpeed = Velocity,
        Speed = Velocity,
        XYZSTAGE_DEVICE_VELOCITY = Velocity,
        PumpID,                                             //int
        PUMP_ID = PumpID,
        PumpId = PumpID,
        /// <summary>
        /// PumpIndex_26's suffix matches PumpID's computed value, 26, but the suffix is only part
        /// of the name. If a counting member above is added or removed, PumpID moves while the
        /// alias keeps its suffix.
        /// </summary>
        PumpIndex_26 = PumpID,
        /// <summary>
        /// PumpData is 27, and JsonObject below is 28.
        /// </summary>
        PumpData,                                           //byte[]
        PUMP_JSON_DATA = PumpData,
        PARAM_TECAN_PUMP_SETTINGS = PumpData,
        /// <summary>
        /// Expects two strings under this one key.
        /// </summary>
        JsonObject,                                         //2 strings
        cameraCaptureSetting = JsonObject,
        CAMERACONFIG = JsonObject,
        PARAM_CAM_ATTRIBUTE = JsonObject,
        PARAMS_VALUE = JsonObject,
        CameraData = JsonObject,
        /// <summary>
        /// Each of these "2 ints" keys expects a pair of integers under one key.
        /// </summary>
        SetBacklash,                                        //2 ints
        /// <summary>
        /// SetBacklash through SetValvePositionOutput take 29 to 35. Each alias copies the member
        /// directly above it.
        /// </summary>
        PUMP_BACKLASH = SetBacklash,
        SetPumpPosition,                                    //2 ints
        PUMP_POSITION = SetPumpPosition,
        SetTopSpeed,                                        //2 ints
        PUMP_SPEED_ASPIRATE = SetTopSpeed,
        PUMP_TOP_SPEED = SetTopSpeed,
        SetTopSpeedULPerMin,                                //2 ints
        PUMP_TOP_SPEED_ULPERMIN = SetTopSpeedULPerMin,
        SetValvePositionBypass,                             //2 ints
        PUMP_VALVE_BYPASS = SetValvePositionBypass,
        SetValvePositionInput,                              //2 ints
        PumpInlet = SetValvePositionInput,
        PUMP_VALVE_INPUT = SetValvePositionInput,
        SetValvePositionOutput,                             //2 ints
        PUMP_VALVE_OUTPUT = SetValvePositionOutput,
        /// <summary>
        /// QueryInt, QueryBool, QueryDouble and QueryString run 36 to 39.
        /// </summary>
        QueryInt,                                           //int
        QueryBool,                                          //bool
        QueryDouble,                                        //double
        QueryString,                                        //string
        PUMP_QUERY = QueryString,
        /// <summary>
        /// Dispense_ul is 40, Aspirate_ul 41 and TerminatePumpMove 42.
        /// </summary>
        Dispense_ul,                                        //int
        PUMP_DISPENSE_UL = Dispense_ul,
        Aspirate_ul,                                        //int
        PUMP_ASPIRATE_UL = Aspirate_ul,
        TerminatePumpMove,                                  //int
        PUMP_TERMINATE_MOVE_ALL = TerminatePumpMove,
        /// <summary>
        /// NameTecan through NameLCD take 43 to 48. Module_Pump, ClampPort, XYZSTAGE and
        /// Focus_COMPort copy these, so they name the same keys rather than separate settings.
        /// </summary>
        NameTecan,                                          //string
        Module_Pump = NameTecan,
        NameTrinamic,                                       //string
        ClampPort = NameTrinamic,
        NameMimelia,                                          //string
        XYZSTAGE = NameMimelia,
        NameDover,                                          //string
        Focus_COMPort = NameDover,
        NameTec,                                            //string
        NameLCD,                                            //string
        /// <summary>
        /// TrinamicCommandID, TrinamicTypeID, TrinamicMotorID and TrinamicCommandValue take 49 to
        /// 52.
        /// </summary>
        TrinamicCommandID,                                    //int
        ClampModuleCommandIdParameter = TrinamicCommandID,
        ParamCommand = TrinamicCommandID,
        TrinamicTypeID,                                       //int
        ClampModuleTypeParameter = TrinamicTypeID,
        ParamType = TrinamicTypeID,
        TrinamicMotorID,                                      //int
        ClampModuleMotorParameter = TrinamicMotorID,
        ParamMotor = TrinamicMotorID,
        TrinamicCommandValue,                                 //int
        ClampModuleValue = TrinamicCommandValue,
        /// <summary>
        /// SetVal1 is 52 here. SetVal further down copies LCDBrightnessPercentage (121), so the two
        /// similar names are different keys.
        /// </summary>
        SetVal1 = TrinamicCommandValue,
        ParamValue = TrinamicCommandValue,
        /// <summary>
        /// Keys from here to TmclCCO carry a whole command structure rather than a single value.
        /// </summary>
        TmclROR,                                            //Accepts cmd structure
        /// <summary>
        /// TmclROR is 53, and each Tmcl member after it adds one, up to TmclCCO at 70. Each
        /// ClampModule alias copies the Tmcl member just above it.
        /// </summary>
        ClampModuleRotateRightCommand = TmclROR,
        TmclROL,                                            //Accepts cmd structure
        ClampModuleRotateLeftCommand = TmclROL,
        TmclMST,                                            //Accepts cmd structure
        ClampModuleStopMotorCommand = TmclMST,
        TmclMVP,                                            //Accepts cmd structure
        ClampModuleMoveToPositionCommand = TmclMVP,
        TmclSAP,                                            //Accepts cmd structure
        ClampModuleSetAxisParameterCommand = TmclSAP,
        TmclGAP,                                            //Accepts cmd structure
        ClampModuleGetAxisParameterCommand = TmclGAP,
        TmclSTAP,                                           //Accepts cmd structure
        ClampModuleStoreAxisParameterCommand = TmclSTAP,
        TmclRSAP,                                           //Accepts cmd structure
        ClampModuleRestoreAxisParameterCommand = TmclRSAP,
        TmclSGP,                                            //Accepts cmd structure
        ClampModuleSetGlobalParameterCommand = TmclSGP,
        TmclGGP,                                            //Accepts cmd structure
        ClampModuleGetGlobalParameterCommand = TmclGGP,
        TmclSTGP,                                           //Accepts cmd structure
        ClampModuleStoreGlobalParameterCommand = TmclSTGP,
        TmclRSGP,                                           //Accepts cmd structure
        ClampModuleRestoreGlobalParameterCommand = TmclRSGP,
        TmclRFS,                                            //Accepts cmd structure
        /// <summary>
        /// TmclSIO through TmclCCO, like TmclRFS (65), have no aliases and take 66 to 70.
        /// </summary>
        TmclSIO,                                            //Accepts cmd structure
        TmclGIO,                                            //Accepts cmd structure
        TmclSCO,                                            //Accepts cmd structure
        TmclGCO,                                            //Accepts cmd structure
        TmclCCO,                                            //Accepts cmd structure
        /// <summary>
        /// GUIDs travel as strings, not System.Guid.
        /// </summary>
        ProtocolOperationGUID,                              //string GUID
        OperationGuid = ProtocolOperationGUID,
        OPERATION_ID = ProtocolOperationGUID,
        CURRENT_OPERATION_GUID = ProtocolOperationGUID,
        /// <summary>
        /// The suffixes _71, _72 and _73 on these aliases equal the computed values of
        /// ProtocolOperationGUID, ProtocolStepGUID and ProtocolGUID. Like PumpIndex_26, they match
        /// only while the count above stays the same.
        /// </summary>
        ProtocolOperationID_71 = ProtocolOperationGUID,
        ProtocolStepGUID,                                   //string GUID
        StepGuid = ProtocolStepGUID,
        ProtocolStepId = ProtocolStepGUID,
        PROTOCOL_STEP_ID = ProtocolStepGUID,
        ProtocolStepID_72 = ProtocolStepGUID,
        ProtocolGUID,                                       //string GUID
        ProtocolGuid = ProtocolGUID,
        CURRENT_PROTOCOL_GUID = ProtocolGUID,
        ProtocolID_73 = ProtocolGUID,
        /// <summary>
        /// DoverVelocity is 74 and DoverDistance 75. Neither has an alias.
        /// </summary>
        DoverVelocity,                                      //int
        DoverDistance,                                      //int 
        /// <summary>
        /// TecTemperature is 76 with nine aliases. Names such as TEC_SETTEMPERATURE and
        /// PARAM_ACTUAL_TEMP are therefore one key.
        /// </summary>
        TecTemperature,                                     //int
        ARG_TEMPERATURE = TecTemperature,
        CurrentTemp = TecTemperature,
        PARAM_CURRENT_TEMPERATURE = TecTemperature,
        PARAM_ACTUAL_TEMP = TecTemperature,
        MCTemperature = TecTemperature,
        MagneticCoreTemp = TecTemperature,
        PARAM_TEMPERATURE = TecTemperature,
        Temperature = TecTemperature,
        TEC_SETTEMPERATURE = TecTemperature,
        /// <summary>
        /// Channel (77) and Channels (78) differ by one letter but are separate keys.
        /// </summary>
        Channel,                                            //int
        ChannelNum = Channel,
        SAMPLE_CHANNEL = Channel,
        Channels,                                           //int[]
        ChannelsToLoad = Channels,
        SAMPLE_CHANNELS = Channels,
        /// <summary>
        /// TimeStamp is 79 and CameraType 80.
        /// </summary>
        TimeStamp,                                          //string
        CameraType,                                         //int
        /// <summary>
        /// SystemConfigJson is 81, and all eight aliases below are the same key.
        /// </summary>
        SystemConfigJson,                                   //string
        ConfigFile = SystemConfigJson,
        Config = SystemConfigJson,
        SYSTEM_CONFIG = SystemConfigJson,
        SYSTEM_CONFIGURATION = SystemConfigJson,
        SystemConfig = SystemConfigJson,
        InstrumentConfig = SystemConfigJson,
        ParamsConfig = SystemConfigJson,
        UPDATE_DATA_CONFIG = SystemConfigJson,
        /// <summary>
        /// CartridgeDefinition is 82, and each alias spelling below copies it.
        /// </summary>
        CartridgeDefinition,                                //string
        ARG_CARTIDGE_CONFIG = CartridgeDefinition,
        CatridgeDefinition = CartridgeDefinition,
        PARAM_CARTRIDGE = CartridgeDefinition,
        ExperimentData,                                     //string
        EXPERIMENT_DATA = ExperimentData,
        Experiment = ExperimentData,
        /// <summary>
        /// experiment and Experiment differ only in case. C# keeps them as two names, both 83, and
        /// the ExperimentJSON_83 suffix below matches that value.
        /// </summary>
        experiment = ExperimentData,
        PARAM_EXPERIMENT = ExperimentData,
        ExperimentJSON_83 = ExperimentData,
        /// <summary>
        /// InstrumentProtocol is 84. LxImageJson is 85, the value ParamImage also resolves to.
        /// </summary>
        InstrumentProtocol,                                 //string
        LxImageJson,                                        //byte[]
        CurrentImage = LxImageJson,
        PARAM_IMAGE_META_DATA = LxImageJson,

        /// <summary>
        /// Members from here to ExposureTime describe one camera image; times are in milliseconds
        /// and sizes in pixels and lines.
        /// </summary>
        CameraImageJson,                                    //byte[] (Overview)
        /// <summary>
        /// CameraImageJson is 86. ImageWidth 87, ImageHeight 88, CaptureTime 89, PixelByteDepth 90
        /// and ExposureTime 91 follow it.
        /// </summary>
        PARAMS_CAMERA_IMAGE = CameraImageJson,
        PARAM_CAMERA_IMAGE = CameraImageJson,
        ImageWidth,                                         //int, in pixels
        ImageHeight,                                        //int, in lines
        CaptureTime,                                        //double, in ms
        PixelByteDepth,                                     //int
        ExposureTime,                                       //double, in ms
        /// <summary>
        /// These aliases copy ExposureTime (91). exposureTime near the end differs only in case,
        /// but it is a separate counting member with another number, and CAL_GOLDEN_EXPOSURE_TIME
        /// is a separate key as well.
        /// </summary>
        CAL_EXPOSURE_TIME = ExposureTime,
        EXP_TIME = ExposureTime,
        INS_CAMERA_EXPOSURE = ExposureTime,
        // The central reads the auto-parameter reply's exposure as its value (CentralControl.UpdateCalParameters).
        PARAM_CAL_AUTO_PARAM_VALUE = ExposureTime,

        /// <summary>
        /// TimeZone is 92, Time 93 and Date 94.
        /// </summary>
        TimeZone,                                           //string
        PARAM_TIMEZONE = TimeZone,
        Time,                                               //string
        SystemTime = Time,
        PARAM_TIME = Time,
        syncTime = Time,
        TIME = Time,
        /// <summary>
        /// offloadDate copies Time (93), not Date (94).
        /// </summary>
        offloadDate = Time,
        Date,                                               //string
        SystemDate = Date,
        PARAM_DATE = Date,
        syncDate = Date,

        /// <summary>
        /// SplitLineValue is 95. SplitLineValues further down is a separate key, 177.
        /// </summary>
        SplitLineValue,                                     //int
        SAMPLE_SPLIT_LINE_VALUE = SplitLineValue,
        SplitValue = SplitLineValue,
        TllinePosition = SplitLineValue,
        /// <summary>
        /// StepID is 96, and PARAM_T_SETTING copies it. PARAM_LAST_T_SETTING near the end is a
        /// separate key.
        /// </summary>
        StepID,                                             //int
        STEP_ID = StepID,
        TempControlStepID = StepID,
        PARAM_T_SETTING = StepID,
        /// <summary>
        /// InstrumentState is 97, ModuleType 98, ModuleWCFValue 99, and the two output-stage keys
        /// are 100 and 101.
        /// </summary>
        InstrumentState,                                    //string
        PARAM_STATE_MESSAGE = InstrumentState,
        ModuleType,                                         //string
        WCFModule = ModuleType,
        ModuleWCFValue,                                     //string
        WCFCallbackStatus = ModuleWCFValue,
        TemperatureCH1OutputStage,                          //double
        TemperatureCH2OutputStage,                          //double

        /// <summary>
        /// Carries a double, not a message; ErrorMsg is the key for text.
        /// </summary>
        Error,                                              //double
        /// <summary>
        /// ErrorText, InstrumentError and PARAM_MESSAGE copy Error (102). They are not ErrorMsg
        /// (141) or Message (168).
        /// </summary>
        ErrorText = Error,
        InstrumentError = Error,
        PARAM_MESSAGE = Error,
        /// <summary>
        /// SampleStepType is 103. SampleStep near the end is a different key.
        /// </summary>
        SampleStepType,                                     //string
        ARG_SAMPLE_STEP = SampleStepType,
        /// <summary>
        /// SoftwareVersion is 104, and PARAM_CAL_CONTENT_MESSAGE copies it. MD5Hash follows at 105.
        /// </summary>
        SoftwareVersion,                                    //string
        ClientVersion = SoftwareVersion,
        PARAM_CAL_CONTENT_MESSAGE = SoftwareVersion,

        MD5Hash,                                            //string
        CheckSum = MD5Hash,
        PARAM_MD5 = MD5Hash,

        /// <summary>
        /// Members from here onwards have no type noted, so the payload type is whatever both sides
        /// agree on.
        /// </summary>
        CalibrateType,
        /// <summary>
        /// CalibrateType is 106 and LightSourceType 107.
        /// </summary>
        CALIBRATE_TYPE = CalibrateType,
        CalType = CalibrateType,
        PARAM_CALIBRATION_TYPE = CalibrateType,
        LightSourceType,
        CAL_LIGHT = LightSourceType,
        LIGHT = LightSourceType,
        Light = LightSourceType,
        /// <summary>
        /// Light and light differ only in case. Both copy LightSourceType (107).
        /// </summary>
        light = LightSourceType,
        LightName = LightSourceType,
        /// <summary>
        /// NameStatusLED is 108 and StatusLEDChangeColor 109.
        /// </summary>
        NameStatusLED,
        StatusLEDChangeColor,
        /// <summary>
        /// StatusLEDRed, StatusLEDGreen and StatusLEDBlue take 110 to 112, StatusLEDDisplayValue
        /// 113 and StatusLEDPattern 114. Each alias group copies the member above it.
        /// </summary>
        StatusLEDRed,
        CALI_LED_RED = StatusLEDRed,
        STATUS_LED_RED_VALUE = StatusLEDRed,
        redColorNUI = StatusLEDRed,
        StatusLEDGreen,
        CALI_LED_GREEN = StatusLEDGreen,
        STATUS_LED_GREEN_VALUE = StatusLEDGreen,
        greenColorNUI = StatusLEDGreen,
        StatusLEDBlue,
        CALI_LED_BLUE = StatusLEDBlue,
        STATUS_LED_BLUE_VALUE = StatusLEDBlue,
        blueColorNUI = StatusLEDBlue,
        StatusLEDDisplayValue,
        CALI_LED_VALUE = StatusLEDDisplayValue,
        STATUS_LED_DISPLAY_PERCENTAGE = StatusLEDDisplayValue,
        StatusLEDPattern,

        /// <summary>
        /// The member name is spelled "Positiion"; renaming it does not change its number, but it
        /// changes the name used in code on both sides.
        /// </summary>
        Point3DPositiion,                                   //byte[]
        /// <summary>
        /// These two initializers refer to Point3DPositiion (115) by name, so renaming that member
        /// means changing them too.
        /// </summary>
        POINT_POSITION = Point3DPositiion,
        Point = Point3DPositiion,
        /// <summary>
        /// ClampSimulateState is 116 and StatusLEDType 117.
        /// </summary>
        ClampSimulateState,                                 //bool
        StatusLEDType,                                       //string
        CALI_LEDSTATUS_TYPE = StatusLEDType,
        STATUS_LED_COLOR_TYPE = StatusLEDType,

        /// <summary>
        /// ProductInfoJson is 118, NumberOfChannels 119 and CartridgeScanIntervals 120.
        /// </summary>
        ProductInfoJson,                                     //string
        InstrumentProductInfo = ProductInfoJson,
        ProductInfo = ProductInfoJson,
        PARAM_PRODUCT_MESSAGE = ProductInfoJson,
        NumberOfChannels,                                    //int
        SAMPLE_COUNT = NumberOfChannels,
        CartridgeScanIntervals,                              //List<int>
        CARTRIDGE_SCAN_INTERVALS = CartridgeScanIntervals,
        PARAM_SCAN_INTERVALS = CartridgeScanIntervals,
        LCDBrightnessPercentage,                             //int
        CALI_LCD_BRIGHTNESS_PERCENT = LCDBrightnessPercentage,
        LCD_BRIGHTNESS = LCDBrightnessPercentage,
        /// <summary>
        /// SetVal copies LCDBrightnessPercentage (121), not SetVal1 (52).
        /// </summary>
        SetVal = LCDBrightnessPercentage,
        PARAM_LCD_SCREEN_BRIGHT_PERCENT_VAL = LCDBrightnessPercentage,
        /// <summary>
        /// LCDIsResponsive is 122, and TEST_BUTTON_PRESSED is the same key.
        /// </summary>
        LCDIsResponsive,                                     //bool
        TEST_BUTTON_PRESSED = LCDIsResponsive,

        /// <summary>
        /// ScanInterval is 123, ScanDuration 124 and BrightFieldOnly 125. ScanInterval is a
        /// different key from Interval (238) and from PollingPeriod (195).
        /// </summary>
        ScanInterval,
        IMAGE_CAPTURE_INTERVAL_IN_MINS = ScanInterval,
        ScanDuration,
        BrightFieldOnly,
        CONDUCT_BRIGHTFIELD_IMAGE_ONLY = BrightFieldOnly,
        FlowSampleBrightFieldImageOnly = BrightFieldOnly,

        /// <summary>
        /// ScanType is 126, DisplayColorType 127, ExperimentLog 128 and Samples 129.
        /// </summary>
        ScanType,
        SCAN_TYPE = ScanType,
        DisplayColorType,
        STATUS_LED_DISPLAY_COLOR = DisplayColorType,
        ExperimentLog,
        Samples,

        /// <summary>
        /// DetectedFiducial is 130 and DetectedFiducialList 131. MoveXYZ 132, RunTemperature 133,
        /// CalibrateParameter 134 and AutoFocusParameter 135 follow.
        /// </summary>
        DetectedFiducial,
        PARAM_DETECTED_FIDUCIAL = DetectedFiducial,
        DETECTED = DetectedFiducial,
        DetectedFiducialList,
        PARAM_FIDUCIAL_MAGNET_LIST = DetectedFiducialList,
        MoveXYZ,
        RunTemperature,
        CalibrateParameter,
        CAL_PARAMS = CalibrateParameter,
        CalParam = CalibrateParameter,
        CalibrationParameter = CalibrateParameter,
        AutoFocusParameter,
        AutofocusParameters = AutoFocusParameter,
        AutoFocusOptions = AutoFocusParameter,
        CAL_AUTO_FOCUS_INFO = AutoFocusParameter,
        AutoFocusData = AutoFocusParameter,

        /// <summary>
        /// Check_XYZ_Position_For_Safety is 136. EnableSafety near the end copies AXIS_SWITCH
        /// instead and is a separate key.
        /// </summary>
        Check_XYZ_Position_For_Safety,
        MovementCheck = Check_XYZ_Position_For_Safety,
        XYZ_ORIGIN_SAFETYCHECK_STATUS = Check_XYZ_Position_For_Safety,

        /// <summary>
        /// DetectedMagnet (137) and DetectedMagnets (138) differ by one letter. ViewMagnet 139,
        /// Operation 140 and ErrorMsg 141 follow, and ViewMagnetBottom further down is a separate
        /// key.
        /// </summary>
        DetectedMagnet,
        CAL_MAGNET_LOCATION = DetectedMagnet,
        PARAM_DETECTED_MAGNET = DetectedMagnet,
        DetectedMagnets,
        CAL_DISPLAY_DETECTED_MAGNETS = DetectedMagnets,
        ViewMagnet,
        IsMagnetOffsetViewOnly = ViewMagnet,
        PARAM_IS_VIEW_POSITION = ViewMagnet,
        Operation,
        ErrorMsg,
        CAL_ERROR_MESSAGE = ErrorMsg,
        ErrorMessage = ErrorMsg,

        /// <summary>
        /// EMCImageResult through EMCTECResult take 142 to 147, each with one EMC_CHECK alias.
        /// </summary>
        EMCImageResult,
        EMC_CHECK_IMAGE_PATTERN = EMCImageResult,
        EMCClampResult,
        EMC_CHECK_CLAMP_CYCLED = EMCClampResult,
        EMCStatusLEDResult,
        EMC_CHECK_SLED_MOVED = EMCStatusLEDResult,
        EMCSensorResult,
        EMC_CHECK_SENSOR_IMAGE_CHECK = EMCSensorResult,
        EMCPumpResult,
        EMC_CHECK_PUMP_RESET = EMCPumpResult,
        EMCTECResult,
        EMC_CHECK_TEC_RESET = EMCTECResult,

        /// <summary>
        /// DoorState is 148 and CartridgeState 149.
        /// </summary>
        DoorState,
        DOOR_CURRENT_STATE = DoorState,
        PARAM_DOOR_STATE = DoorState,

        CartridgeState,
        CARTR_CURRENT_STATE = CartridgeState,
        PARAM_CARTRIDGE_STATE = CartridgeState,

        /// <summary>
        /// FileList is 150, FilePath 151, FileName 152, FileContents 153 and TargetPath 154.
        /// </summary>
        FileList,
        LogListing = FileList,
        FilePath,
        path = FilePath,
        MetaPath = FilePath,
        FileName,
        PARAM_FILE_NAME = FileName,
        FileContents,
        FileBytes = FileContents,
        PARAM_FILE_RAWDATA = FileContents,
        TargetPath,
        PARAM_DESTINATION_FOLDER = TargetPath,
        FullPathDownload = TargetPath,
        HomePumps,
        /// <summary>
        /// HomeClamp and HomePumpAndCloseClampId copy HomePumps (155), so all three are one key.
        /// </summary>
        HomeClamp = HomePumps,
        HomePumpAndCloseClampId = HomePumps,
        /// <summary>
        /// FileBytesTotal is 156, TestType 157 and ExperimentType 158.
        /// </summary>
        FileBytesTotal,
        FileSize = FileBytesTotal,
        PARAM_DOWNLOAD_LOG_ESTIMATED_SIZE = FileBytesTotal,
        TestType,
        CAL_TEST_ACTION = TestType,
        FunctionTestType = TestType,
        PARAM_FUNC_TEST_TYPE = TestType,
        ExperimentType,
        PARAM_EXP_TYPE = ExperimentType,
	/// <summary>
	/// The indent differs from the other members but does not change the value; the member still
	/// follows FileBytesTotal.
	/// </summary>
	BackupSystemConfig,
        /// <summary>
        /// SaveConfig and OVERWRITE_PERSISTENT_SW_VALUES copy BackupSystemConfig. It is counted
        /// from the member declared just before it, PARAM_EXP_TYPE, so it is 158 + 1 = 159.
        /// </summary>
        SaveConfig = BackupSystemConfig,
        OVERWRITE_PERSISTENT_SW_VALUES = BackupSystemConfig,
        /// <summary>
        /// BackupSystemConfigReason is 160 and Volume 161.
        /// </summary>
        BackupSystemConfigReason,
        OVERWRITE_PERSISTENT_SW_REASON = BackupSystemConfigReason,
        Volume,
        FlowVolume = Volume,
        PARAM_VOLUME_UL = Volume,

        /// <summary>
        /// TestTime is 162, PumpOutlet 163, RampDownTime 164, CallStack 165, Simulated 166 and
        /// SystemOriginCalibrationJig 167.
        /// </summary>
        TestTime,
        FlowTime = TestTime,
        PumpOutlet,
        PUMP_OUTLET = PumpOutlet,
        RampDownTime,
        RampDownTimeLimit = RampDownTime,
        CallStack,
        InstrumentErrorDetails = CallStack,
        Simulated,
        IsSimulated = Simulated,
        /// <summary>
        /// IsSimulated and isSimulated differ only in case. Both copy Simulated (166).
        /// </summary>
        isSimulated = Simulated,
        PARAM_IS_SIMULATE = Simulated,
        SystemOriginCalibrationJig,
        UsingOriginJig = SystemOriginCalibrationJig,
        /// <summary>
        /// Message is 168 with nine aliases. Toast, info, warning, status and result message names
        /// therefore share one slot in any map keyed by ParamsId.
        /// </summary>
        Message,
        EVENT_TEXT = Message,
        StatusBarMessage = Message,
        PARAM_TOAST_MESSAGE = Message,
        PARAM_INFO_MESSAGE = Message,
        PARAM_WARNING_TOAST = Message,
        PARAM_STATUS_MESSAGE = Message,
        /// <summary>
        /// ParamLast is just another name for 168. Members keep counting after it, so it is not the
        /// highest key.
        /// </summary>
        ParamLast = Message,
        ACCESS_REQUIRED = Message,
        PARAM_RESULT_MESSAGE = Message,
        /// <summary>
        /// LastScanIndex is 169, CheckOriginPosition 170 and SendFiles 171.
        /// </summary>
        LastScanIndex,

        CheckOriginPosition,
        CheckInstrumentOrigin = CheckOriginPosition,

        SendFiles,

        ApplicationType,
        ConnectedAppType = ApplicationType,
        ClientType = ApplicationType,
        /// <summary>
        /// ApplicationType is 172, and PARAM_DEVICE_ID copies it. DEVICE_ID is a different key,
        /// DeviceNumber's 19.
        /// </summary>
        PARAM_DEVICE_ID = ApplicationType,
        /// <summary>
        /// ExperimentGUID is 173, a separate key from ExperimentData (83) and from ProtocolGUID
        /// (73).
        /// </summary>
        ExperimentGUID,
        ExperimentUId = ExperimentGUID,
        experimentId = ExperimentGUID,
        UID = ExperimentGUID,
        /// <summary>
        /// VarianceJson is 174 and LaplacianJson 175.
        /// </summary>
        VarianceJson,
        PARAM_AUTOFOCUS_SCORES = VarianceJson,
        LaplacianJson,
        PARAM_AUTOFOCUS_IMAGE_SCORES = LaplacianJson,
        ShortDateTimeFormat,
        DateFormat = ShortDateTimeFormat,
        /// <summary>
        /// PARAM_BDM_LAST_DETECTED_LOCATION copies ShortDateTimeFormat (176).
        /// </summary>
        PARAM_BDM_LAST_DETECTED_LOCATION = ShortDateTimeFormat,
        /// <summary>
        /// SplitLineValues is 177, IndividualSplitLines 178 and NextScanInMin 179.
        /// </summary>
        SplitLineValues,
        SplitValueList = SplitLineValues,
        USER_SPLITLINE_VALUES = SplitLineValues,
        TllinePositionList = SplitLineValues,
        IndividualSplitLines,
        INDIVIDUAL_SPLITLINE_VALUES = IndividualSplitLines,
        TllinePositionIndividualFlag = IndividualSplitLines,
        NextScanInMin,
        PARAM_MINUTES_TO_SCAN = NextScanInMin,
        ParamReport = NextScanInMin,
        /// <summary>
        /// These lower-case names stay as they are, because code on both sides refers to them by
        /// name.
        /// </summary>
        xCount,
        /// <summary>
        /// xCount is 180, zCount 181, xIncrement 182, zIncrement 183, matchingScore 184,
        /// deviationMM 185 and MaxExpFactor 186. Each alias copies the member above it.
        /// </summary>
        RowCount = xCount,
        zCount,
        ColumnCount = zCount,
        xIncrement,
        XDelta = xIncrement,
        zIncrement,
        ZDelta = zIncrement,
        matchingScore,
        deviationMM,
        MaxExpFactor,
        FlowSampleImageMaxExposureFactor = MaxExpFactor,
        SAMPLE_STAIN_CHANNEL_IMAGE_MAX_EXPOSURE = MaxExpFactor,

        /// <summary>
        /// DetectedMagnetCartridge is 187, DetectedMagnetCartridges 188, ImagingModeName 189 and
        /// PumpSettleTime 190.
        /// </summary>
        DetectedMagnetCartridge,
        PARAM_CARTRIDGE_DETECTION = DetectedMagnetCartridge,
        DetectedMagnetCartridges,
        CAL_MAGNET_CARTRIDGE_POSITIONS = DetectedMagnetCartridges,
        PARAM_CARTRIDGE_DETECTION_LIST = DetectedMagnetCartridges,
        ImagingModeName,
        IMAGING_MODE = ImagingModeName,
        PumpSettleTime,
        SettlingTime = PumpSettleTime,

        /// <summary>
        /// Area, XSize, YSize and Scaler take 191 to 194, and PollingPeriod is 195. None of them
        /// has an alias.
        /// </summary>
        Area,
        XSize,
        YSize,
        Scaler,

        PollingPeriod,

        /// <summary>
        /// TECControlDevice is 196 and TECControlDeviceList 197. TecParamId through TecParamValues
        /// take 198 to 202.
        /// </summary>
        TECControlDevice,
        TEMPERATUREDEVICE = TECControlDevice,
        TemperatureDevice = TECControlDevice,
        TECControlDeviceList,
        TEMPERATUREDEVICES = TECControlDeviceList,
        TemperatureDevicesInfo = TECControlDeviceList,
        TecParamId,
        PARAM = TecParamId,
        TemperatureParam = TecParamId,
        TecParamValue,
        PARAMVAL = TecParamValue,
        TemperatureParamValue = TecParamValue,
        /// <summary>
        /// PARAM_TEC_PARAM copies TecParamValue (199), not TecParamId (198), which PARAM names.
        /// </summary>
        PARAM_TEC_PARAM = TecParamValue,
        TecParamInstance,
        INSTANCE = TecParamInstance,
        TemperatureDeviceInstance = TecParamInstance,
        TecParamIds,
        PARAMLIST = TecParamIds,
        TemperatureParams = TecParamIds,
        TecParamValues,
        PARAMLISTVAL = TecParamValues,
        PARAM_TEC_PARAM_LIST = TecParamValues,
        /// <summary>
        /// ViewMagnetBottom is 203, IsCompleted 204 and DelayInSecs 205. PARAM_TEC_STATUS is
        /// IsCompleted's key.
        /// </summary>
        ViewMagnetBottom,
        IsCompleted,
        Completed = IsCompleted,
        PARAM_TEC_STATUS = IsCompleted,
        DelayInSecs,
        DELAY_IN_SEC = DelayInSecs,

        /// <summary>
        /// EMCMainTemp through ExecutedThermalProtocol take 206 to 215.
        /// </summary>
        EMCMainTemp,
        MainTempSP = EMCMainTemp,
        EMCACTemp,
        AmbientTempSP = EMCACTemp,
        EMCMainSpeed,
        MainSpeedSP = EMCMainSpeed,
        EMCACSpeed,
        AmbientSpeedSP = EMCACSpeed,
        EMCTempTimeout,
        CAL_TEC_TEMP_TIMEOUT = EMCTempTimeout,
        /// <summary>
        /// Timeout copies EMCTempTimeout (210). PARAM_TIMEOUT near the end is a separate key.
        /// </summary>
        Timeout = EMCTempTimeout,
        EMCMaxMainTemp,
        CAL_TEC_MAX_MAIN_TEMP = EMCMaxMainTemp,
        EMCMaxACTemp,
        CAL_TEC_MAX_AC_TEMP = EMCMaxACTemp,
        EMCTempThreshold,
        CAL_TEC_TEMP_THRESHOLD = EMCTempThreshold,
        EMCTECMode,
        CAL_TEC_MODE = EMCTECMode,
        EMCMode = EMCTECMode,
        ExecutedThermalProtocol,
        MagCoreExecutedProtocol = ExecutedThermalProtocol,
        RET_EXECUTED_PROTOCOL = ExecutedThermalProtocol,
        PARAM_COMPLETED_TEC_PROTOCOL = ExecutedThermalProtocol,

        /// <summary>
        /// FlowModulation is 216, and the counting members after it run in order up to
        /// ExecutedThermalSteps at 230.
        /// </summary>
        FlowModulation,
        ARG_FLOW_SAMPLES_MODULATION = FlowModulation,
        FLOW_MODULATION = FlowModulation,
        SampleFlowModulation = FlowModulation,
        AmbientTemperature,
        EnclosureTemp = AmbientTemperature,
        PARAM_AMBIENT_TEMPERATURE = AmbientTemperature,
        ProtocolTemperature,
        TargetTemperature = ProtocolTemperature,
        ProtocolType,
        TEMPERATURE_TYPE = ProtocolType,
        TemperatureProtocolType = ProtocolType,
        TemperatureProtocolTypeApiKey = ProtocolType,
        MCProtocolType = ProtocolType,
        CustomTemperatureProtocol,
        CustomProtocol = CustomTemperatureProtocol,
        MagCoreProtocol = CustomTemperatureProtocol,
        TemperatureProtocolStringApiKey = CustomTemperatureProtocol,
        ReportStepCompletionStatus,
        TemperatureProtocolRunStepWiseApiKey = ReportStepCompletionStatus,
        MagCoreIsThermalStepReturn = ReportStepCompletionStatus,
        ExecutedThermalStep,
        MCThermalStep = ExecutedThermalStep,
        PARAM_CUR_THERMAL_STEP = ExecutedThermalStep,
        /// <summary>
        /// LoadModulation is 223, and SampleModulation copies it. SampleFlowModulation copies
        /// FlowModulation (216) instead.
        /// </summary>
        LoadModulation,
        ARG_LOAD_SAMPLES_MODULATION = LoadModulation,
        SampleModulation = LoadModulation,
        ResumeLastPostRunOnly,
        EnableResumePostRunHeating = ResumeLastPostRunOnly,
        SaveImages,
        CAL_SAVE_IMAGE = SaveImages,
        TimeToReach,
        TIME_TO_REACH = TimeToReach,
        DisplayTemperature,
        Title,
        TempControlStepTitle = Title,
        PARAM_TITLE = Title,
        UseSystemPostRun,
        SchedulingPostRun = UseSystemPostRun,
        ExecutedThermalSteps,
        MCThermalSteps = ExecutedThermalSteps,
        PARAM_COMPLETED_THERMAL_STEPS = ExecutedThermalSteps,

        /// <summary>
        /// IndividualSampleCollection is 231, CoolingDuration 232 and NameFTDI 233. The next
        /// members run 234 to 238, ending at Interval.
        /// </summary>
        IndividualSampleCollection,
        INDIVIDUAL_CHANNEL_SAMPLE_COLLECTION = IndividualSampleCollection,
        TllinePositionIndividualCollectionFlag = IndividualSampleCollection,
        CoolingDuration,
        NameFTDI,
        FTDI = NameFTDI,
        InstrumentStateDisplayTemperature,
        InstrumentStateDisplayTitle,
        DeviationDetected,
        ARG_TEMPERATURE_DEVIATION = DeviationDetected,
        DEVIATION = DeviationDetected,
        HAS_DEVIATION = DeviationDetected,
        NumberOfImages,
        PARAM_NUM_SCANNING_REPEATS = NumberOfImages,
        Interval,
        FlowSampleImageCaptureInterval = Interval,
        /// <summary>
        /// Interval is 238, and FlowSampleImageCaptureInterval and MagCorePollInterval both copy
        /// it.
        /// </summary>
        MagCorePollInterval = Interval,
        /// <summary>
        /// New keys go after this member so that the numbers of existing keys stay the same.
        /// </summary>
        ZPositions,
        /// <summary>
        /// ZPositions is 239. ZSTACK_GROUP_SIZE and ZSTACK_SPACING near the end are separate keys.
        /// </summary>
        ZSTACK_SPECIAL_POSITIONS = ZPositions,
        // Keys the callers use that have no counterpart above; their wire key is the name itself
        ARG_EJECT,
        ARG_FLOW_SAMPLES_STARTUP_JUMP,
        ARG_KIT_LIST,
        ARG_SAMPLE_ID,
        AXIS_SWITCH,
        /// <summary>
        /// EnableSafety copies AXIS_SWITCH (244). Where a key is written out by name, ToString on
        /// 244 may give either spelling.
        /// </summary>
        EnableSafety = AXIS_SWITCH,
        CAL_BAD_YELLOW_LOCATION,
        CAL_CARTRIDGE_LOCATION_FROM_MAGNETS,
        CAL_COMMAND_BYTE,
        CAL_CORE_LOCATION_ON_DECK,
        CAL_CYCLE_NOTIFICATION_COUNT,
        CAL_DATA,
        CAL_DOOR_MONITOR_NOTIFICATION_COUNT,
        CAL_FIDUCIAL_DIAMETER,
        CAL_FIDUCIAL_NUMBER_OF_COLUMNS,
        CAL_FIDUCIAL_NUMBER_OF_ROWS,
        CAL_FIDUCIAL_PITCH,
        CAL_FILTER_THRESHOLD,
        /// <summary>
        /// CAL_FOCUS_POS is its own key, not Position (20), which FocusPosition and
        /// PARAM_FOCUS_POSITION name.
        /// </summary>
        CAL_FOCUS_POS,
        CAL_GET_DEPTH_WISE_PEAKS,
        CAL_GOLDEN_EXPOSURE_TIME,
        CAL_INCLUDE_BACKGROUND,
        CAL_JIG_DATA,
        CAL_NORMALIZED_FOCUS_SCORES,
        CAL_PROTOCOL,
        CAL_SCAN_REFERENCE_DIM_OFFSET,
        CAL_SCAN_REFERENCE_OFFSET,
        CAL_TEC_MIN_AC_TEMP,
        CAL_TEC_MIN_MAIN_TEMP,
        CAL_TEST_CARTRIDGE,
        CAL_TEST_GROUP,
        CAL_TEST_RESOLUTION,
        CAL_TEST_SEQUENCE,
        CAL_TEST_STAGE,
        CAL_UNIFORMITY_SPATIAL_STDDEV,
        CAL_UNORMALIZED_FOCUS_SCORES,
        CELL_ROI_WIDTH,
        CELL_SIZE,
        CELL_THRE_SCALE,
        COLOR,
        CalibrateModule,
        ConstantTemperatureElapsedTime,
        CoreNotchPairID,
        DetailedResults,
        EXP_SUBTRACT_BACKGROUND,
        ExternalUse,
        FluxCalculation,
        GotoNext,
        /// <summary>
        /// NextEvent and RESET_NEXT_EVENT_FLAG copy GotoNext, so all three are one key.
        /// </summary>
        NextEvent = GotoNext,
        RESET_NEXT_EVENT_FLAG = GotoNext,
        INITIAL_CARTRIDGE_INDEX,
        INS_DEBUG_MODE,
        INS_TEST_ID,
        INS_TEST_MODE,
        IS_DEVICE,
        ImageTime,
        InitInd,
        IsCoreInstalled,
        IsNormalSwipe,
        IsPersistThemAll,
        IsSaveToRecipes,
        MgClampActive,
        MgCoreCmd2DOF,
        OVERRIDE_EXPOSURE,
        ObjectKey,
        PARAMS_GRAB_ATTEMPTS,
        PARAM_3D_SCAN_DEFINITIONS,
        PARAM_ALLOW_SLEEP,
        /// <summary>
        /// PARAM_CAL_AUTO_PARAM_ENUM is a new counting key. PARAM_CAL_AUTO_PARAM_VALUE copies
        /// ExposureTime (91).
        /// </summary>
        PARAM_CAL_AUTO_PARAM_ENUM,
        PARAM_CENTRIFUGATION_TIME_IMAGING,
        PARAM_CYCLE_NUMBER,
        PARAM_CYCLE_OR_LENGTH,
        PARAM_DETECTED_SP,
        PARAM_ELEVATE_TEMPERATURE,
        PARAM_EXPERIMENT_SAMPLE_STATUS,
        PARAM_LAST_CURRENT_MESSAGE,
        PARAM_LAST_T_SETTING,
        PARAM_LEVITATION_TIMING_IMAGING,
        PARAM_MAX_FLOW_RATE,
        PARAM_MIN_FLOW_RATE,
        PARAM_MOVE_TO_ZERO,
        PARAM_PRE_SCAN,
        PARAM_PROTOCOL_STEP_DURATION_VALUE,
        /// <summary>
        /// PARAM_SAMPLE_ID and ARG_SAMPLE_ID are separate keys with different numbers.
        /// </summary>
        PARAM_SAMPLE_ID,
        PARAM_SCANNING_RANGE,
        PARAM_SCAN_PERIOD,
        PARAM_SCAN_STOP_TIME_OFFSET,
        PARAM_START_TIME,
        PARAM_TEMP_Dwell,
        PARAM_TEMP_EQ,
        PARAM_TEMP_MPulse,
        PARAM_TEMP_Pulse,
        PARAM_TEMP_ReachCHDwell,
        PARAM_TEMP_ReachMDwell,
        PARAM_TIMEOUT,
        PARAM_XY_STAGE_OFFSET,
        Param_Float1,
        Payload,
        PixelShift,
        PostRunHeatingIsHeatingOn,
        PostRunHeatingIsStopHeatingImmediate,
        PrimeVolume,
        Records,
        RunTempVariable,
        SAMPLE_FLOW_STEP,
        SAMPLE_SEPARATION,
        SampleInfoJson,
        SampleStep,
        SaveFocusStackImages,
        SaveScoresImages,
        SelectActive,
        SkipStartTemperatureProtocol,
        SolmetoCalUsername,
        Status,
        String_2,
        String_3,
        SyringePositionVariable,
        TEC_READOUTPUTPOWER,
        TempOriolesFileName,
        To_database,
        ToleranceTemperature,
        ValidateCustomProtocol,
        /// <summary>
        /// IsPostRunFromSystem copies ValidateCustomProtocol. It is a different key from
        /// UseSystemPostRun (229).
        /// </summary>
        IsPostRunFromSystem = ValidateCustomProtocol,
        VerifyState,
        WellAction,
        YFOffset,
        ZSTACK_GROUP_SIZE,
        ZSTACK_SPACING,
        analysisMode,
        canSerial,
        definition,
        /// <summary>
        /// exposureTime differs from ExposureTime only in case. C# treats it as a new counting
        /// member with its own number, so Enum.Parse with ignoreCase set may match either name.
        /// </summary>
        exposureTime,
        /// <summary>
        /// strThermal is the last counting member. A member added after it without an initializer
        /// takes its value plus one.
        /// </summary>
        strThermal,

    }
    #endregion
}
