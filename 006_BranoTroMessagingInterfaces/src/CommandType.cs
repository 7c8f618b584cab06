using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;


namespace BranoTro.MessagingInterfaces
{
    /// <summary>
    /// Command Groups & mapping to Category : 
    /// 1) INSTRUMENT COMMAND            : 10 - 100  (10XX - Instrument level commands)
    /// 
    /// 2) NI HARDWARE COMMAND           : 100 - 200 (1XXX - NI Command)
    /// 
    /// 3) CAMERA & IMAGE CMD            : 200 - 300 (2XXX - Camera command)
    /// 
    /// 4) XYZ STAGE COMMANDS            : 300 - 400 (3XXX - XYZ Stage Command)
    /// 
    /// 5) TECAN PUMP COMMANDS           : 400 - 500 (4XXX - Tecan Pump command)
    /// 
    /// 6) CLAMP MOTOR COMMANDS          : 500 - 600 (5XXX - Clamp Motor Command)
    /// 
    /// 7) FOCUS MOTOR COMMAND           : 600 - 700 (6XXX - Focus Motor commands)
    /// 
    /// 8) THERMAL COMMAND               : 700 - 800 (7XXX - Thermal/TEC command)
    /// 
    /// 9) RUN PROTOCOL CMD              : 900 - 1000(9XXX - Run Thermal protocol commands)
    /// A) CORE COMMANDS                 : 1000- 1100 (10XXX - Core Commands)
    /// B) CRTG DISPENSER COMMANDS       : 1100- 1200 (11XXX - DispenserCrtg Commands)
    /// C) LED COMMANDS                  : 1200- 1300 (12XXX - Led Delegate Commands)
    /// D) STL LASER COMMANDS            : 1300- 1400 (13XXX - SL Laser Commands)
    /// E) DOOR COMMANDS                 : 1400- 1500 (14XXX - Door Commands)
    /// F) CALIB COMMANDS                : 1500- 1600 (15XXX - Calibration Commands)
    /// G) HOUSE COMMANDS                : 1600- 1700 (16XXX - HouseKeeping commands)
    /// H) IMAGE COMMANDS                : 1700- 1800 (17XXX - Image Commands)
    /// 
    /// I) SAMPLE ORIENTATION            : 1800- 1900 (18XXX - Sample Position Procedure Commands)
    /// J) EXPERIMENT COMMAND            : 1900- 2000 (19XXX - Experiment Commands)
    /// K) FUNCTIONAL C.IMAGE SCAN          : 2000- 2100 (20XXX - functional operation commands)
    /// L) LCD Backlight                 : 2100- 2200 (21XXX - LCD Backlight commands)
    /// M) STATUS LED                    : 2200- 2300 (22XXX - STATUS LED commands)
    /// N) Enclosure Fan                 : 2300- 2400 (23XXX - Enclosure Fan commands)
    /// O) CALIBRATION(CAL) COMMANDS     ：2500- 2700 (25XXX-Calibration Commands)
    /// 
    /// </summary>
    public enum CommandType
    {
        /// <summary>
        /// Zero is the value a default-initialised CommandType field holds, so a message whose code
        /// was never set reads as UNDEFINED rather than as a real command.
        /// </summary>
        UNDEFINED = 0,

        //Instrument Level Commands
        INS_INIT_SYSTEM = 10,
        /// <summary>
        /// In this block a request sits on an even number and its reply is the next odd number,
        /// e.g. INS_INIT_SYSTEM 10 pairs with INS_INIT_SYSTEM_RTN 11. The numbers are the codes
        /// exchanged with the instrument, so an existing value must not be changed or reused; new
        /// pairs go after the last one in use.
        /// </summary>
        INS_INIT_SYSTEM_RTN = 11,
        INS_CHECK_STATUS = 12,
        INS_CHECK_STATUS_RTN = 13,
        INS_CHANGE_STATE = 14,
        INS_CHANGE_STATE_RTN = 15,
        INS_READ_CONFIG = 16,
        INS_READ_CONFIG_RTN = 17,
        INS_WRITE_CONFIG = 18,
        INS_WRITE_CONFIG_RTN = 19,
        INS_CONNECT_SYSTEM = 20,
        INS_CONNECT_SYSTEM_RTN = 21,
        INS_PING_SERVER = 22,
        INS_PING_SERVER_RTN = 23,
        INS_PING_INSTRUMENT = 24,
        INS_PING_INSTRUMENT_RTN = 25,
        INS_SET_INSTRUMENT_USERCONFIG = 26,
        INS_SET_INSTRUMENT_USERCONFIG_RTN = 27,
        INS_SET_WCF_CALLBACK = 28,
        INS_SET_WCF_CALLBACK_RTN = 29,
        INS_GET_WCF_CALLBACK = 30,
        INS_GET_WCF_CALLBACK_RTN = 31,
        INS_UPDATE_SOFTWARE = 32,
        INS_UPDATE_SOFTWARE_RTN = 33,
        INS_GET_EXPERIMENT_LOG = 34,
        INS_GET_EXPERIMENT_LOG_RTN = 35,
        INS_FIND_SERVER = 36,
        INS_FIND_SERVER_RTN = 37,
        INS_DOWNLOAD_LOG_FILE_START = 38,
        INS_DOWNLOAD_LOG_FILE_START_RTN = 39,
        INS_DOWNLOAD_FILE = 40,
        INS_DOWNLOAD_FILE_RTN = 41,
        INS_INSTRUMENT_SHUTDOWN    = 42,
        INS_INSTRUMENT_SHUTDOWN_RTN = 43,
        INS_HOME_SYSTEM = 44,
        INS_HOME_SYSTEM_RTN = 45,
        INS_INSTRUMENT_REBOOT      = 46,
        INS_INSTRUMENT_REBOOT_RTN  = 47,
        INS_USER_INFO_MSG          = 48,
        INS_USER_INFO_MSG_RTN      = 49,
        INS_USER_ERROR_MSG         = 50,
        INS_USER_ERROR_MSG_RTN     = 51,
        INS_USER_WARN_MSG          = 52,
        INS_USER_WARN_MSG_RTN      = 53,
        INS_SEND_LOG_FILES         = 54,
        INS_SEND_LOG_FILES_RTN     = 55,
        INS_SEND_LOG_CANCEL        = 56,
        /// <summary>
        /// Instrument-level codes end here at 57, so new pairs can take 58 up to 99 before they run
        /// into the next group at 100.
        /// </summary>
        INS_SEND_LOG_CANCEL_RTN    = 57,

        //NI CMD
        INS_NI_INIT_DIO = 100,
        /// <summary>
        /// The request/reply pattern continues here: 100 pairs with 101, 102 with 103, and so on.
        /// </summary>
        INS_NI_INIT_DIO_RTN = 101,
        INS_NI_READ_DIO_LINES = 102,
        INS_NI_READ_DIO_LINES_RTN = 103,
        INS_NI_SET_DIO_LINES = 104,
        INS_NI_SET_DIO_LINES_RTN = 105,
        INS_NI_CONFIG_IO_LINES = 106,
        INS_NI_CONFIG_IO_LINES_RTN = 107,        
        /// <summary>
        /// This marks the top of the 100–199 range. Every code in this group must stay below it.
        /// </summary>
        INS_NI_LAST_CMD = 199,
        
        //Camera & Image Commands
        INS_CAMERA_INIT = 200,
        /// <summary>
        /// Replies are 201 and 203. INS_CAMERA_IMAGE_RAWDATA_RTN at 206 has no request before it.
        /// Because of that, the start-grab pair begins on the odd number 207, so from here down the
        /// request is odd and the reply even.
        /// </summary>
        INS_CAMERA_INIT_RTN = 201,
        INS_CAMERA_CLOSE = 202,
        INS_CAMERA_CLOSE_RTN = 203,
        INS_CAMERA_READ_ATTRIBUTES = 204,
        INS_CAMERA_READ_ATTRIBUTES_RTN = 205,
        INS_CAMERA_IMAGE_RAWDATA_RTN = 206,
        INS_CAMERA_START_GRAB_IMAGE = 207,
        INS_CAMERA_START_GRAB_IMAGE_RTN = 208,
        INS_CAMERA_STOP_GRAB_IMAGE = 209,
        INS_CAMERA_STOP_GRAB_IMAGE_RTN = 210,
        INS_CAMERA_GRAB_ONE_IMAGE = 211,
        INS_CAMERA_GRAB_ONE_IMAGE_RTN = 212,
        INS_CAMERA_SET_IMAGE_SETTINGS = 213,
        INS_CAMERA_SET_IMAGE_SETTINGS_RTN = 214,
        INS_CAMERA_GET_IMAGE_SETTINGS = 215,
        INS_CAMERA_GET_IMAGE_SETTINGS_RTN = 216,
        /// <summary>
        /// Upper bound of the 200–299 camera range.
        /// </summary>
        INS_CAMERA_LAST_CMD = 299,

        //XYZ Stage Commands
        INS_XYZSTAGE_INITIALIZE                     = 300,
        /// <summary>
        /// The stage, pump, clamp, focus and thermal blocks each start their first request at a
        /// round hundred, with the reply one above it: 300/301, 400/401, 500/501, 600/601 and
        /// 700/701.
        /// </summary>
        INS_XYZSTAGE_INITIALIZE_RTN                 = 301,
        INS_XYZSTAGE_CLOSE                          = 302,
        INS_XYZSTAGE_CLOSE_RTN                      = 303,
        INS_XYZSTAGE_SEND_CMD                       = 304,
        INS_XYZSTAGE_SEND_CMD_RTN                   = 305,
        INS_XYZSTAGE_HOMEALL                        = 306,
        INS_XYZSTAGE_HOMEALL_RTN                    = 307,
        INS_XYZSTAGE_HOME_ONE_DEVICE                = 308,
        INS_XYZSTAGE_HOME_ONE_DEVICE_RTN            = 309,
        INS_XYZSTAGE_STOPALL                        = 310,
        INS_XYZSTAGE_STOPALL_RTN                    = 311,
        INS_XYZSTAGE_GET_LIST_DEVICES               = 312,
        INS_XYZSTAGE_GET_LIST_DEVICES_RTN           = 313,
        INS_XYZSTAGE_MOVEMENT                       = 314,
        INS_XYZSTAGE_MOVEMENT_RTN                   = 315,
        INS_XYZSTAGE_GET_LIST_POSITION              = 316,
        INS_XYZSTAGE_GET_LIST_POSITION_RTN          = 317,
        INS_XYZSTAGE_MOVE_TO_MAX                    = 318,
        INS_XYZSTAGE_MOVE_TO_MAX_RTN                = 319,
        INS_XYZSTAGE_MOVE_TO_MIN                    = 320,
        INS_XYZSTAGE_MOVE_TO_MIN_RTN                = 321,
        INS_XYZSTAGE_SET_VELOCITY                   = 322,
        INS_XYZSTAGE_SET_VELOCITY_RTN               = 323,
        INS_XYZSTAGE_POINT3D_MOVEMENT               = 324,
        INS_XYZSTAGE_POINT3D_MOVEMENT_RTN           = 325,
        /// <summary>
        /// Upper bound of the 300–399 stage range.
        /// </summary>
        INS_XYZSTAGE_LAST_CMD                       = 399,

        //Tecan Pump Commands
        INS_TECAN_PUMP_OPEN_COM                     = 400,
        INS_TECAN_PUMP_OPEN_COM_RTN                 = 401,
        INS_TECAN_PUMP_CLOSE_COM                    = 402,
        INS_TECAN_PUMP_CLOSE_COM_RTN                = 403,
        INS_TECAN_INIT_PUMP                         = 404,
        INS_TECAN_INIT_PUMP_RTN                     = 405,
        INS_TECAN_READ_PUMP_DATA                    = 406,
        INS_TECAN_READ_PUMP_DATA_RTN                = 407,
        INS_TECAN_SET_PUMP_DATA                     = 408,
        INS_TECAN_SET_PUMP_DATA_RTN                 = 409,
        INS_TECAN_TERMINATE_ALL                     = 410,
        INS_TECAN_TERMINATE_ALL_RTN                 = 411,
        INS_TECAN_ASPIRATE_OUTLET                   = 412,
        INS_TECAN_ASPIRATE_OUTLET_RTN               = 413,
        /// <summary>
        /// Upper bound of the 400–499 pump range.
        /// </summary>
        INS_TECAN_PUMP_LAST_CMD                     = 499,

        //Clamp Motor Commands
        INS_CLAMPMOTOR_OPEN_COM                     = 500,
        INS_CLAMPMOTOR_OPEN_COM_RTN                 = 501,
        INS_CLAMPMOTOR_CLOSE_COM                    = 502,
        INS_CLAMPMOTOR_CLOSE_COM_RTN                = 503,
        INS_CLAMPMOTOR_EXECUTE_COMMAND              = 504,
        INS_CLAMPMOTOR_EXECUTE_COMMAND_RTN          = 505,
        INS_CLAMPMOTOR_OPEN_CLAMP                   = 506,
        INS_CLAMPMOTOR_OPEN_CLAMP_RTN               = 507,
        INS_CLAMPMOTOR_CLOSE_CLAMP                  = 508,
        INS_CLAMPMOTOR_CLOSE_CLAMP_RTN              = 509,
        INS_CLAMPMOTOR_IS_CLAMPED                   = 510,
        INS_CLAMPMOTOR_IS_CLAMPED_RTN               = 511,
        /// <summary>
        /// Upper bound of the 500–599 clamp range.
        /// </summary>
        INS_CLAMPMOTOR_LAST_CMD                     = 599,

        //Focus Motor Commands
        INS_FOCUS_OPEN_COM                          = 600,
        INS_FOCUS_OPEN_COM_RTN                      = 601,
        INS_FOCUS_CLOSE_COM                         = 602,
        INS_FOCUS_CLOSE_COM_RTN                     = 603,
        INS_FOCUS_HOME                              = 604,
        INS_FOCUS_HOME_RTN                          = 605,
        INS_FOCUS_MOVE_MOTOR                        = 606,
        INS_FOCUS_MOVE_MOTOR_RTN                    = 607,
        INS_FOCUS_ENABLE_MOTOR                      = 608,
        INS_FOCUS_ENABLE_MOTOR_RTN                  = 609,
        INS_FOCUS_DISABLE_MOTOR                     = 610,
        INS_FOCUS_DISABLE_MOTOR_RTN                 = 611,
        /// <summary>
        /// Upper bound of the 600–699 focus range.
        /// </summary>
        INS_FOCUS_LAST_CMD                          = 699,
        
        //Thermal Commands
        INS_TEC_OPEN_COM                            = 700,
        INS_TEC_OPEN_COM_RTN                        = 701,
        INS_TEC_CLOSE_COM                           = 702,
        INS_TEC_CLOSE_COM_RTN                       = 703,
        INS_TEC_INIT_SYSTEM                         = 704,
        INS_TEC_INIT_SYSTEM_RTN                     = 705,
        INS_TEC_RESET_SYSTEM                        = 706,
        INS_TEC_RESET_SYSTEM_RTN                    = 707,
        INS_TEC_SET_TEMPERATURE                     = 708,
        INS_TEC_SET_TEMPERATURE_RTN                 = 709,
        INS_TEC_WRITE_CONFIG_PARAM                  = 710,
        INS_TEC_WRITE_CONFIG_PARAM_RTN              = 711,
        INS_TEC_READ_PARAMETERS                     = 712,
        INS_TEC_READ_PARAMETERS_RTN                 = 713,
        INS_TEC_SET_OUTPUT_STAGE                    = 714,
        INS_TEC_SET_OUTPUT_STAGE_RTN                = 715,
        INS_TEC_TEMP                                = 716,
        INS_TEC_TEMP_RTN                            = 717,
        INS_TEC_DISABLE_CONTROL                     = 718,
        INS_TEC_DISABLE_CONTROL_RTN                 = 719,
        /// <summary>
        /// Upper bound of the 700–799 thermal range. No group uses codes 800 to 899.
        /// </summary>
        INS_TEC_LAST_CMD                            = 799,
       
        //Protocol Commands  #New for 1.1.16
        INS_PROTOCOL_OPERATION_NEXT                        = 900,
        /// <summary>
        /// Protocol step notifications use the same even-request, odd-reply pairing as the device
        /// blocks, from 900/901 up to 916/917.
        /// </summary>
        INS_PROTOCOL_OPERATION_NEXT_RTN                    = 901,
        INS_PROTOCOL_OPERATION_BACK                        = 902,
        INS_PROTOCOL_OPERATION_BACK_RTN                    = 903,
        INS_PROTOCOL_OPERATION_GOTO                        = 904,
        INS_PROTOCOL_OPERATION_GOTO_RTN                    = 905,
        INS_PROTOCOL_STEP_RESET                            = 906,
        INS_PROTOCOL_STEP_RESET_RTN                        = 907,
        INS_PROTOCOL_CANCEL                                = 908,
        INS_PROTOCOL_CANCEL_RTN                            = 909,
        INS_PROTOCOL_TRANSMIT_PARAMETER                    = 910,
        INS_PROTOCOL_TRANSMIT_PARAMETER_RTN                = 911,
        INS_PROTOCOL_ACTIVE_STEP_DURATION_UPDATED          = 912,
        INS_PROTOCOL_ACTIVE_STEP_DURATION_UPDATED_RTN      = 913,
        INS_PROTOCOL_THERMAL_REGULATION_ENDED              = 914,
        INS_PROTOCOL_THERMAL_REGULATION_ENDED_RTN          = 915,
        INS_PROTOCOL_UPDATE_STEP_DISPLAY_INFORMATION       = 916,
        INS_PROTOCOL_UPDATE_STEP_DISPLAY_INFORMATION_RTN   = 917,        
        /// <summary>
        /// Upper bound of the 900–999 protocol range.
        /// </summary>
        INS_PROTOCOL_LAST_CMD                              = 999,

        //Core Commands
        INS_CORE_COMMAND_START                      = 1000,
        INS_CORE_INITIALIZE                         = 1001,
        INS_CORE_INITIALIZE_RTN                     = 1002,
        INS_CORE_CLAMP                              = 1003,
        INS_CORE_CLAMP_RTN                          = 1004,
        INS_CORE_UNCLAMP                            = 1005,
        INS_CORE_UNCLAMP_RTN                        = 1006,
        INS_CORE_GET_FIDUCIALS_POSITIONS            = 1007,
        INS_CORE_GET_FIDUCIALS_POSITIONS_RTN        = 1008,
        INS_CORE_GET_DETECTED_FIDUCIALS_POSITIONS   = 1009,
        INS_CORE_GET_DETECTED_FIDUCIALS_POSITIONS_RTN = 1010,
        INS_CORE_SET_DETECTED_FIDUCIALS_POSITIONS   = 1011,
        INS_CORE_SET_DETECTED_FIDUCIALS_POSITIONS_RTN = 1012,
        INS_CORE_GET_MOP                            = 1013,
        INS_CORE_GET_MOP_RTN                        = 1014,
        INS_CORE_GET_COREINFO                       = 1015,
        INS_CORE_GET_COREINFO_RTN                   = 1016,
        INS_CORE_SETSN                              = 1017,
        INS_CORE_SETSN_RTN                          = 1018,
        INS_CORE_TEMPERATURE_STATUS                 = 1019,
        INS_CORE_TEMPERATURE_STATUS_RTN             = 1020,
        INS_CORE_START_POLL_TEMP                    = 1021,
        INS_CORE_START_POLL_TEMP_RTN                = 1022,
        INS_CORE_STOP_POLL_TEMP                     = 1023,
        INS_CORE_STOP_POLL_TEMP_RTN                 = 1024,
        INS_CORE_RUN_THERMAL_PROTOCOL               = 1025,
        INS_CORE_RUN_THERMAL_PROTOCOL_RTN           = 1026,
        INS_CORE_STOP_THERMAL_PROTOCOL              = 1027,
        INS_CORE_STOP_THERMAL_PROTOCOL_RTN          = 1028,
        INS_CORE_RUN_THERMAL_PROTOCOL_COMPLETION    = 1029,
        INS_CORE_RUN_THERMAL_PROTOCOL_COMPLETION_RTN = 1030,
        INS_CORE_QUERY_AMBIENT_TEMPERATURE          = 1031,
        INS_CORE_QUERY_AMBIENT_TEMPERATURE_RTN      = 1032,
        INS_CORE_RUN_THERMAL_PROTOCOL_STEP_COMPLETION=1033,
        /// <summary>
        /// Keeps the odd-request, even-reply pattern: 1033 pairs with 1034.
        /// </summary>
        INS_CORE_RUN_THERMAL_PROTOCOL_STEP_COMPLETION_RTN =1034,
        INS_CORE_RESET_THERMAL_CONTROL              = 1035,
        INS_CORE_RESET_THERMAL_CONTROL_RTN          = 1036,
        /// <summary>
        /// Upper bound of the 1000–1099 core range.
        /// </summary>
        INS_CORE_LAST_CMD                           = 1099,

        //CrtgDispenser Commands
        INS_CRTG_COMMAND_START                      =1100,
        INS_CRTG_INITIALIZE                         = 1101,
        INS_CRTG_INITIALIZE_RTN                     = 1102,
        INS_CRTG_STATE                              = 1103,
        INS_CRTG_STATE_RTN                          = 1104,
        INS_CRTG_GET_LOAD_PARAMS_PER_PUMP           = 1105,
        INS_CRTG_GET_LOAD_PARAMS_PER_PUMP_RTN       = 1106,
        INS_CRTG_GET_FLOW_PARAMS_PER_PUMP           = 1107,
        INS_CRTG_GET_FLOW_PARAMS_PER_PUMP_RTN       = 1108,
        INS_CRTG_GET_COLLECTION_PARAMS_PER_PUMP     = 1109,
        INS_CRTG_GET_COLLECTION_PARAMS_PER_PUMP_RTN = 1110,
        INS_CRTG_GET_ADVANCE_SPEED                  = 1111,
        INS_CRTG_GET_ADVANCE_SPEED_RTN              = 1112,        
        /// <summary>
        /// Upper bound of the 1100–1199 range.
        /// </summary>
        INS_CRTG_LAST_CMD                           =1199,

        //LED Commands
        INS_LTSC_COMMAND_START                      =1200,
        INS_LTSC_INITIALIZE                         = 1201,
        INS_LTSC_INITIALIZE_RTN                     = 1202,
        INS_LTSC_CLOSE                              = 1203,
        INS_LTSC_CLOSE_RTN                          = 1204,
        INS_LTSC_TURN_ON                            = 1205,
        INS_LTSC_TURN_ON_RTN                        = 1206,
        INS_LTSC_TURN_ALL_OFF                       = 1207,
        INS_LTSC_TURN_ALL_OFF_RTN                   = 1208,        
        INS_LTSC_LAST_CMD                           =1299,

        //Stl Laser Commands
        INS_STLED_COMMAND_START                     = 1300,
        /// <summary>
        /// This range holds only its START and LAST markers and has no commands yet.
        /// </summary>
        INS_STLED_LAST_CMD                          = 1399,

        //Door Commands
        INS_DOOR_COMMAND_START                      = 1400,
        INS_DOOR_INITIALIZE                         = 1401,
        INS_DOOR_INITIALIZE_RTN                     = 1402,
        INS_DOOR_STATE                              = 1403,
        INS_DOOR_STATE_RTN                          = 1404,
        INS_DOOR_LAST_CMD                           = 1499,
 
        //Calibration Commands
        INS_CALIB_COMMAND_START                     = 1500,
        /// <summary>
        /// Like 1300–1399, this range holds only its markers. The calibration commands actually in
        /// use are in the 2500 block further down.
        /// </summary>
        INS_CALIB_LAST_CMD                          = 1599,
        
        //HouseKeeping
        INS_HOUSE_COMMAND_START                     = 1600,
        INS_HOUSE_INITIALIZE                        = 1601,
        INS_HOUSE_INITIALIZE_RTN                    = 1602,
        INS_HOUSE_HOME                              = 1603,
        INS_HOUSE_HOME_RTN                          = 1604,
        INS_HOUSE_IS_DOOR_OPEN                      = 1605,
        INS_HOUSE_IS_DOOR_OPEN_RTN                  = 1606,
        INS_HOUSE_SETCOLOR                          = 1607,
        INS_HOUSE_SETCOLOR_RTN                      = 1608,
        INS_HOUSE_TURN_ON_FAN                      = 1609,
        INS_HOUSE_TURN_ON_FAN_RTN                  = 1610,
        INS_HOUSE_TURN_OFF_FAN                      = 1611,
        INS_HOUSE_TURN_OFF_FAN_RTN                  = 1612,
        INS_HOUSE_LAST_CMD                          = 1699,

        // IMAGE COMMANDS
        INS_IMG_COMMAND_START                       = 1700,
        INS_IMG_INITIALIZE                          = 1701,
        INS_IMG_INITIALIZE_RTN                      = 1702,
        INS_IMG_HOME                                = 1703,
        INS_IMG_HOME_RTN                            = 1704,
        INS_IMG_ABORT                               = 1705,
        INS_IMG_ABORT_RTN                           = 1706,
        INS_IMG_INITIALIZE_RUN                      = 1707,
        INS_IMG_INITIALIZE_RUN_RTN                  = 1708,
        INS_IMG_MOVE_TO_READY_POSITION              = 1709,
        INS_IMG_MOVE_TO_READY_POSITION_RTN          = 1710,
        INS_IMG_SET_EXPOSURE                        = 1711,
        INS_IMG_SET_EXPOSURE_RTN                    = 1712,
        INS_IMG_PRE_SCAN_SEP_CHANNEL                = 1713,
        INS_IMG_PRE_SCAN_SEP_CHANNEL_RTN            = 1714,
        INS_IMG_SCAN_SEP_CHANNEL                    = 1715,
        INS_IMG_SCAN_SEP_CHANNEL_RTN                = 1716,
        INS_IMG_UPDATE                              = 1717,
        INS_IMG_UPDATE_RTN                          = 1718,
        INS_IMG_RESET                               = 1719,
        INS_IMG_RESET_RTN                           = 1720,
        INS_IMG_IS_SCAN_SEP_CHANNEL_COMPLETED       = 1721,
        INS_IMG_IS_SCAN_SEP_CHANNEL_COMPLETED_RTN   = 1722,
        INS_IMG_SAMPLE_FLOW_SCAN_SEP_CHANNEL        = 1723,
        INS_IMG_SAMPLE_FLOW_SCAN_SEP_CHANNEL_RTN    = 1724,
        INS_IMG_HOME_XYZ_STAGE                      = 1725,
        INS_IMG_HOME_XYZ_STAGE_RTN                  = 1726,
        INS_IMG_COMPLETE_IMAGE_ANALYSIS             = 1727,
        INS_IMG_COMPLETE_IMAGE_ANALYSIS_RTN         = 1728,
        INS_IMG_MOVE_STAGE_TO_POSITION              = 1729,
        /// <summary>
        /// This is the reply for INS_IMG_MOVE_STAGE_TO_POSITION (1729). Its name has a double
        /// underscore, so the reply name cannot be built by just adding "_RTN" to the request name.
        /// </summary>
        INS_IMG_MOVE_STAGE_TO__POSITION_RTN         = 1730,
        INS_IMG_RESUME_SCAN_SEP_CHANNEL             = 1731,
        INS_IMG_RESUME_SCAN_SEP_CHANNEL_RTN         = 1732,
        INS_IMG_3D_SCAN_SEP_CHANNEL                 = 1733,
        INS_IMG_3D_SCAN_SEP_CHANNEL_RTN             = 1734,
        /// <summary>
        /// Upper bound of the 1700–1799 image range.
        /// </summary>
        INS_IMG_LAST_CMD                            = 1799,

        // SAMPLE PROCEDURE COMMANDS
        INS_SPP_COMMAND_START                       = 1800,
        INS_SPP_INITIALIZE                          = 1801,
        INS_SPP_INITIALIZE_RTN                      = 1802,
        INS_SPP_HOME                                = 1803,
        INS_SPP_HOME_RTN                            = 1804,
        INS_SPP_UPDATE                              = 1805,
        INS_SPP_UPDATE_RTN                          = 1806,
        INS_SPP_CLAMP_CATRIDGE                      = 1807,
        INS_SPP_CLAMP_CATRIDGE_RTN                  = 1808,
        INS_SPP_UNCLAMP_CATRIDGE                    = 1809,
        INS_SPP_UNCLAMP_CATRIDGE_RTN                = 1810,
        INS_SPP_LOAD_SAMPLES                        = 1811,
        INS_SPP_LOAD_SAMPLES_RTN                    = 1812,
        INS_SPP_GET_SAMPLE_STEP_DURATION            = 1813,
        INS_SPP_GET_SAMPLE_STEP_DURATION_RTN        = 1814,
        INS_SPP_LEVITATION                          = 1815,
        INS_SPP_LEVITATION_RTN                      = 1816,
        INS_SPP_ADVANCE_SAMPLES                     = 1817,
        INS_SPP_ADVANCE_SAMPLES_RTN                 = 1818,
        INS_SPP_FLOW_SAMPLES                        = 1819,
        INS_SPP_FLOW_SAMPLES_RTN                    = 1820,
        INS_SPP_ABORT                               = 1821,
        INS_SPP_ABORT_RTN                           = 1822,
        INS_SPP_IS_CARTRIDGE_PRESENT                = 1823,
        INS_SPP_IS_CARTRIDGE_PRESENT_RTN            = 1824,
        INS_SPP_IS_CARTRIDGE_CLAMPED                = 1825,
        INS_SPP_IS_CARTRIDGE_CLAMPED_RTN            = 1826,
        INS_SPP_IS_BUSY                             = 1827,
        INS_SPP_IS_BUSY_RTN                         = 1828,
        INS_SPP_TEST_EXCEPTION                      = 1829,
        INS_SPP_TEST_EXCEPTION_RTN                  = 1830,
        INS_SPP_TEST_ERROR                          = 1831,
        INS_SPP_TEST_ERROR_RTN                      = 1832,
        INS_SPP_FLOW_INDIVIDUAL_SAMPLE              = 1833,
        INS_SPP_FLOW_INDIVIDUAL_SAMPLE_RTN          = 1834,
        INS_SPP_HOMEPUMP                            = 1835,
        INS_SPP_HOMEPUMP_RTN                        = 1836,
        INS_SPP_GET_SAMPLE_STEP_DESCRIPTION          = 1837,
        INS_SPP_GET_SAMPLE_STEP_DESCRIPTION_RTN      = 1838,
        /// <summary>
        /// The pairs marked obsolete keep their numbers reserved. Later codes keep their positions
        /// only because these stay where they are.
        /// </summary>
        INS_SPP_START_THERMAL_CONTROL_PROTOCOL = 1839,      //obsolete
        INS_SPP_START_THERMAL_CONTROL_PROTOCOL_RTN = 1840,      //obsolete
        INS_SPP_GET_WAIT_TEMPERATURE_DURATION = 1841,
        INS_SPP_GET_WAIT_TEMPERATURE_DURATION_RTN = 1842,
        /// <summary>
        /// Obsolete, but 1843/1844 remain taken. The number must not be given to a new command.
        /// </summary>
        INS_SPP_WAIT_TEMPERATURE_OBSOLETE                          = 1843,      //obsolete
        INS_SPP_WAIT_TEMPERATURE_OBSOLETE_RTN                      = 1844,      //obsolete
        INS_SPP_RUN_POST_HEATING                    = 1845,
        INS_SPP_RUN_POST_HEATING_RTN                = 1846,
        INS_SPP_IS_TEMPERATURE_REACHED              = 1847,
        INS_SPP_IS_TEMPERATURE_REACHED_RTN          = 1848,
        INS_SPP_IS_TEMPERATURE_REACHED_WITH_DEVIATION       = 1849,
        INS_SPP_IS_TEMPERATURE_REACHED_WITH_DEVIATION_RTN   = 1850,
        INS_SPP_GET_WAIT_TEMPERATURE_MAX_DURATION   = 1851,
        INS_SPP_GET_WAIT_TEMPERATURE_MAX_DURATION_RTN = 1852,
        INS_SPP_STOP_THERMAL_PROTOCOL               = 1853,
        INS_SPP_STOP_THERMAL_PROTOCOL_RTN           = 1854,
         INS_SPP_GET_CONDITIONING_DURATION       = 1855,
         INS_SPP_GET_CONDITIONING_DURATION_RTN   = 1856,
        /// <summary>
        /// Obsolete pair. It stays in place so that 1859 onward keep their values.
        /// </summary>
        INS_SPP_START_CONDITIONING_PROTOCOL = 1857,      //obsolete
        INS_SPP_START_CONDITIONING_PROTOCOL_RTN = 1858,      //obsolete        
        INS_SPP_IS_TEMPERATURE_WAIT_COMPLETED       = 1859,
        INS_SPP_IS_TEMPERATURE_WAIT_COMPLETED_RTN   = 1860,
        INS_SPP_IS_STOP_POSTRUN_REQUIRED            = 1861,
        INS_SPP_IS_STOP_POSTRUN_REQUIRED_RTN        = 1862,
        INS_SPP_GET_PRE_COLLECTION_TEMPERATURE_DURATION = 1863,
        INS_SPP_GET_PRE_COLLECTION_TEMPERATURE_DURATION_RTN = 1864,
        /// <summary>
        /// Obsolete pair, kept so the range stays contiguous up to 1866.
        /// </summary>
        INS_SPP_START_PRE_COLLECTION_PROTOCOL              = 1865,      //obsolete
        INS_SPP_START_PRE_COLLECTION_PROTOCOL_RTN          = 1866,      //obsolete
        /// <summary>
        /// Upper bound of the 1800–1899 sample procedure range.
        /// </summary>
        INS_SPP_LAST_CMD                            = 1899,

        //Experiment Commands
        INS_EXPERIMENT_START                        = 1900,
        /// <summary>
        /// The experiment block has no START marker. It goes back to even requests and odd replies,
        /// starting with 1900/1901.
        /// </summary>
        INS_EXPERIMENT_START_RTN                    = 1901,
        INS_EXPERIMENT_STATUS                       = 1902,
        INS_EXPERIMENT_STATUS_RTN                   = 1903,
        INS_EXPERIMENT_CANCEL                       = 1904,
        INS_EXPERIMENT_CANCEL_RTN                   = 1905,
        INS_EXPERIMENT_UPDATE                       = 1906,
        INS_EXPERIMENT_UPDATE_RTN                   = 1907,
        INS_EXPERIMENT_ERRORED                      = 1908,
        INS_EXPERIMENT_ERRORED_RTN                  = 1909,
        INS_EXPERIMENT_COMPLETED                    = 1910,
        INS_EXPERIMENT_COMPLETED_RTN                = 1911,
        INS_EXPERIMENT_CLEAR                        = 1912,
        INS_EXPERIMENT_CLEAR_RTN                    = 1913,
        INS_EXPERIMENT_CANCELLED                    = 1914,
        INS_EXPERIMENT_CANCELLED_RTN                = 1915,
        INS_EXPERIMENT_ABORTED                      = 1916,
        INS_EXPERIMENT_ABORTED_RTN                  = 1917,
        INS_EXPERIMENT_IMG_SCANNED                  = 1918,
        INS_EXPERIMENT_IMG_SCANNED_RTN              = 1919,
        INS_EXPERIMENT_SET_SPLITLINE                = 1920,
        INS_EXPERIMENT_SET_SPLITLINE_RTN            = 1921,
        INS_EXPERIMENT_SAMPLE_LEVITATION_DURATION_UPDATED     = 1922,
        INS_EXPERIMENT_SAMPLE_LEVITATION_DURATION_UPDATED_RTN = 1923,
        INS_EXPERIMENT_SYNC_TIME                    = 1924,
        INS_EXPERIMENT_SYNC_TIME_RTN                = 1925,
        INS_EXPERIMENT_SET_TRANSFERTIME             = 1926,
        INS_EXPERIMENT_SET_TRANSFERTIME_RTN         = 1927,
        INS_EXPERIMENT_NEXT_SCAN_TIME               = 1928,
        INS_EXPERIMENT_NEXT_SCAN_TIME_RTN           = 1929,
        INS_EXPERIMENT_USER_ATTENTION               = 1930,
        INS_EXPERIMENT_USER_ATTENTION_RTN           = 1931,
        /// <summary>
        /// Upper bound of the 1900–1999 experiment range.
        /// </summary>
        INS_EXPERIMENT_LAST_CMD                     = 1999,

        //Functional C.Imaging & Scan Op Commands
        INS_FUNCTIONAL_OP_INITIALIZE                            = 2000,
        /// <summary>
        /// This block has no START marker either. It starts with even requests and odd replies at
        /// 2000/2001.
        /// </summary>
        INS_FUNCTIONAL_OP_INITIALIZE_RTN                        = 2001,
        INS_FUNCTIONAL_OP_UPDATE                                = 2002,
        INS_FUNCTIONAL_OP_UPDATE_RTN                            = 2003,
        INS_FUNCTIONAL_OP_HOME                                  = 2004,
        INS_FUNCTIONAL_OP_HOME_RTN                              = 2005,
        INS_FUNCTIONAL_OP_SHUTDOWN_INSTRUMENT                   = 2006,
        INS_FUNCTIONAL_OP_SHUTDOWN_INSTRUMENT_RTN               = 2007,
        INS_FUNCTIONAL_OP_ABORT                                 = 2008,
        INS_FUNCTIONAL_OP_ABORT_RTN                             = 2009,
        INS_FUNCTIONAL_OP_CHECK_DOOR_OPEN                       = 2010,
        INS_FUNCTIONAL_OP_CHECK_DOOR_OPEN_RTN                   = 2011,
        INS_FUNCTIONAL_OP_CHECK_CLAMP_APPLIED                   = 2012,
        INS_FUNCTIONAL_OP_CHECK_CLAMP_APPLIED_RTN               = 2013,
        INS_FUNCTIONAL_OP_CHECK_CARTRIDGE_PRESENT               = 2014,
        INS_FUNCTIONAL_OP_CHECK_CARTRIDGE_PRESENT_RTN           = 2015,
        /// <summary>
        /// No reply code follows 2016. As a result, from 2017 on this block's requests are odd and
        /// its replies even, e.g. INS_FUNCTIONAL_OP_HOMEPUMP_APPLYCLAMP 2017 pairs with
        /// INS_FUNCTIONAL_OP_HOMEPUMP_APPLYCLAMP_RTN 2018.
        /// </summary>
        INS_FUNCTIONAL_OP_GET_SAMPLE_STEP_DURATION              = 2016,
        INS_FUNCTIONAL_OP_HOMEPUMP_APPLYCLAMP                   = 2017,
        INS_FUNCTIONAL_OP_HOMEPUMP_APPLYCLAMP_RTN               = 2018,
        INS_FUNCTIONAL_OP_HOMESTAGE_RELEASECLAMP                = 2019,
        INS_FUNCTIONAL_OP_HOMESTAGE_RELEASECLAMP_RTN            = 2020,
        INS_FUNCTIONAL_OP_LOADSAMPLES                           = 2021,
        INS_FUNCTIONAL_OP_LOADSAMPLES_RTN                       = 2022,
        INS_FUNCTIONAL_OP_ADVANCE_SAMPLES                       = 2023,
        INS_FUNCTIONAL_OP_ADVANCE_SAMPLES_RTN                   = 2024,
        INS_FUNCTIONAL_OP_INIT_LEVITATION                       = 2025,
        INS_FUNCTIONAL_OP_INIT_LEVITATION_RTN                   = 2026,
        INS_FUNCTIONAL_OP_QUICK_IMAGE_SCAN                      = 2027,
        INS_FUNCTIONAL_OP_QUICK_IMAGE_SCAN_RTN                  = 2028,
        INS_FUNCTIONAL_OP_SCAN_START                            = 2029,
        INS_FUNCTIONAL_OP_SCAN_START_RTN                        = 2030,
        INS_FUNCTIONAL_OP_SCAN_STOP                             = 2031,
        INS_FUNCTIONAL_OP_SCAN_STOP_RTN                         = 2032,
        INS_FUNCTIONAL_OP_SCAN_RESTART                          = 2033,
        INS_FUNCTIONAL_OP_SCAN_RESTART_RTN                      = 2034,
        INS_FUNCTIONAL_OP_FLOW_SAMPLES_START                    = 2035,
        INS_FUNCTIONAL_OP_FLOW_SAMPLES_START_RTN                = 2036,
        INS_FUNCTIONAL_OP_INITIALIZE_RUN                        = 2037,
        INS_FUNCTIONAL_OP_INITIALIZE_RUN_RTN                    = 2038,
        INS_FUNCTIONAL_OP_TEST_PASS                             = 2039,
        INS_FUNCTIONAL_OP_TEST_PASS_RTN                         = 2040,
        INS_FUNCTIONAL_OP_TEST_FAIL                             = 2041,
        INS_FUNCTIONAL_OP_TEST_FAIL_RTN                         = 2042,
        INS_FUNCTIONAL_OP_TEST_MULTIPLE                         = 2043,
        INS_FUNCTIONAL_OP_TEST_MULTIPLE_RTN                     = 2044,
        INS_FUNCTIONAL_OP_TEST_EXCEPTION                        = 2045,
        INS_FUNCTIONAL_OP_TEST_EXCEPTION_RTN                    = 2046,
        INS_FUNCTIONAL_OP_PRESCAN                               = 2047,
        INS_FUNCTIONAL_OP_PRESCAN_RTN                           = 2048,
        INS_FUNCTIONAL_OP_CHECK_SCAN_COMPLETE                   = 2049,
        /// <summary>
        /// This is the reply paired with INS_FUNCTIONAL_OP_CHECK_SCAN_COMPLETE (2049), even though
        /// the two names differ.
        /// </summary>
        INS_FUNCTIONAL_OP_CHECK_SCAN_RUNNING_RTN                = 2050,
        INS_FUNCTIONAL_OP_FLOW_AND_IMAGE_INDIVIDUAL_SAMPLE      = 2051,
        INS_FUNCTIONAL_OP_FLOW_AND_IMAGE_INDIVIDUAL_SAMPLE_RTN  = 2052,
        INS_FUNCTIONAL_OP_GET_SAMPLE_STEP_DESCRIPTION           = 2053,
        INS_FUNCTIONAL_OP_GET_SAMPLE_STEP_DESCRIPTION_RTN       = 2054,
        INS_FUNCTIONAL_OP_GET_WAITING_TEMPERATURE_STEP_DURATION = 2055,
        INS_FUNCTIONAL_OP_GET_WAITING_TEMPERATURE_STEP_DURATION_RTN = 2056,
        /// <summary>
        /// Obsolete pair. It stays in place so that 2059 onward keep their values.
        /// </summary>
        INS_FUNCTIONAL_OP_WAIT_FOR_TEMPERATURE_OBSOLETE           = 2057,      //obsolete
        INS_FUNCTIONAL_OP_WAIT_FOR_TEMPERATURE_OBSOLETE_RTN       = 2058,      //obsolete
        INS_FUNCTIONAL_OP_IS_TEMPERATURE_REACHED                = 2059,
        INS_FUNCTIONAL_OP_IS_TEMPERATURE_REACHED_RTN            = 2060,
        INS_FUNCTIONAL_OP_IS_TEMPERATURE_REACHED_WITH_DEVIATION = 2061,
        INS_FUNCTIONAL_OP_IS_TEMPERATURE_REACHED_WITH_DEVIATION_RTN = 2062,
        INS_FUNCTIONAL_OP_COMPLETE_IMAGE_ANALYSIS               = 2063,
        INS_FUNCTIONAL_OP_COMPLETE_IMAGE_ANALYSIS_RTN           = 2064,
        INS_FUNCTIONAL_OP_MOVE_STAGE_TO_POSITION                = 2065,
        INS_FUNCTIONAL_OP_MOVE_STAGE_TO_POSITION_RTN            = 2066,
        INS_FUNCTIONAL_OP_DETETCT_CORE_FIDUCIAL                 = 2067,
        INS_FUNCTIONAL_OP_DETETCT_CORE_FIDUCIAL_RTN             = 2068,
        INS_FUNCTIONAL_OP_DETETCT_CORE_MAGNET                   = 2069,
        INS_FUNCTIONAL_OP_DETETCT_CORE_MAGNET_RTN               = 2070,
        INS_FUNCTIONAL_OP_CHECK_CORE_OPERATION_COMPLETE         = 2071,
        INS_FUNCTIONAL_OP_CHECK_CORE_OPERATION_COMPLETE_RTN     = 2072,
        INS_FUNCTIONAL_OP_START_POSTRUN_HEATING                 = 2073,
        INS_FUNCTIONAL_OP_START_POSTRUN_HEATING_RTN             = 2074,
        INS_FUNCTIONAL_OP_STOP_THERMAL_PROTOCOL                 = 2075,
        INS_FUNCTIONAL_OP_STOP_THERMAL_PROTOCOL_RTN             = 2076,
        INS_FUNCTIONAL_OP_GET_WAITING_TEMPERATURE_STEP_MAX_DURATION = 2077,
        /// <summary>
        /// This is the reply for 2077. Its name has a double underscore, so it cannot be found by
        /// adding "_RTN" to the request name.
        /// </summary>
        INS_FUNCTIONAL_OP_GET_WAITING_TEMPERATURE_STEP__MAX_DURATION_RTN = 2078,
        INS_FUNCTIONAL_OP_GET_CONDITIONING_STEP_DURATION            = 2079,
        INS_FUNCTIONAL_OP_GET_CONDITIONING_STEP_DURATION_RTN        = 2080,
         /// <summary>
         /// Four obsolete codes, 2081 to 2084, are kept so that the pairs after them do not shift.
         /// </summary>
         INS_FUNCTIONAL_OP_START_THERMAL_PROTOCOL                    = 2081,      //obsolete
         INS_FUNCTIONAL_OP_START_THERMAL_PROTOCOL_RTN                = 2082,      //obsolete
         INS_FUNCTIONAL_OP_START_CONDITIONING_PROTOCOL               = 2083,      //obsolete
         INS_FUNCTIONAL_OP_START_CONDITIONING_PROTOCOL_RTN           = 2084,      //obsolete
        INS_FUNCTIONAL_OP_IS_TEMPERATURE_WAIT_COMPLETED         = 2085,
        INS_FUNCTIONAL_OP_IS_TEMPERATURE_WAIT_COMPLETED_RTN     = 2086,
        INS_FUNCTIONAL_OP_IS_STOP_POSTRUN_REQUIRED              = 2087,
        INS_FUNCTIONAL_OP_IS_STOP_POSTRUN_REQUIRED_RTN          = 2088,
        INS_FUNCTIONAL_OP_GET_PRE_COLLECTION_TEMPERATURE_STEP_DURATION      = 2089,
        INS_FUNCTIONAL_OP_GET_PRE_COLLECTION_TEMPERATURE_STEP_DURATION_RTN  = 2090,
        /// <summary>
        /// Obsolete pair, kept so that the resume-scan and 3D-scan codes stay at 2093 to 2096.
        /// </summary>
        INS_FUNCTIONAL_OP_START_PRE_COLLECTION_TEMPERATURE_PROTOCOL             = 2091,      //obsolete
        INS_FUNCTIONAL_OP_START_PRE_COLLECTION_TEMPERATURE_PROTOCOL_RTN         = 2092,      //obsolete
        INS_FUNCTIONAL_OP_RESUMESCAN                            = 2093,
        INS_FUNCTIONAL_OP_RESUMESCAN_RTN                        = 2094,        
        INS_FUNCTIONAL_OP_3DSCAN                                = 2095,
        INS_FUNCTIONAL_OP_3DSCAN_RTN                            = 2096,
        /// <summary>
        /// Upper bound of the 2000–2099 range. Only 2097 and 2098 are still free.
        /// </summary>
        INS_FUNCTIONAL_OP_LAST_CMD                              = 2099,

        //LCD Backlight Commands
        INS_LCD_BACKLIGHT_OPEN_COM                              = 2100,
        /// <summary>
        /// The LCD block has no START marker. Its requests are even and its replies odd, starting
        /// at 2100/2101.
        /// </summary>
        INS_LCD_BACKLIGHT_OPEN_COM_RTN                          = 2101,
        INS_LCD_BACKLIGHT_CLOSE_COM                             = 2102,
        INS_LCD_BACKLIGHT_CLOSE_COM_RTN                         = 2103,
        INS_LCD_BACKLIGHT_DIM                                   = 2104,
        INS_LCD_BACKLIGHT_DIM_RTN                               = 2105,
        INS_LCD_BACKLIGHT_BRIGHTEN                              = 2106,
        INS_LCD_BACKLIGHT_BRIGHTEN_RTN                          = 2107,
        INS_LCD_BACKLIGHT_SET_BRIGHTNESS                        = 2108,
        INS_LCD_BACKLIGHT_SET_BRIGHTNESS_RTN                    = 2109,
        INS_LCD_BACKLIGHT_GET_BRIGHTNESS                        = 2110,
        INS_LCD_BACKLIGHT_GET_BRIGHTNESS_RTN                    = 2111,
        INS_LCD_RESPONSIVENESS                                  = 2112,
        INS_LCD_RESPONSIVENESS_RTN                              = 2113,
        /// <summary>
        /// Upper bound of the 2100–2199 range.
        /// </summary>
        INS_LCD_LAST_CMD                                        = 2199,

        // Status LED Commands
        INS_STATUSLED_COMMAND_START                             = 2200,
        INS_STATUSLED_OPEN_COM                                  = 2201,
        /// <summary>
        /// The reply names here spell STATUS_LED with an underscore, while the request names use
        /// STATUSLED. Matching a reply by name has to allow for this difference.
        /// </summary>
        INS_STATUS_LED_OPEN_COM_RTN                             = 2202,
        INS_STATUSLED_CLOSE_COM                                 = 2203,
        INS_STATUS_LED_CLOSE_COM_RTN                            = 2204,
        INS_STATUSLED_SETRGBVALUE                               = 2205,
        INS_STATUSLED_SETRGBVALUE_RTN                           = 2206,
        INS_STATUSLED_SETLEDCOLOR_BYTYPE                        = 2207,
        INS_STATUSLED_SETLEDCOLOR_BYTYPE_RTN                    = 2208,
        /// <summary>
        /// Upper bound of the 2200–2299 range.
        /// </summary>
        INS_STATUSLED_LAST_CMD                                  = 2299,

        // Enclosure Fan Commands
        INS_ENFAN_COMMAND_START                                 = 2300,
        INS_ENFAN_INITIALIZE                                    = 2301,
        INS_ENFAN_INITIALIZE_RTN                                = 2302,
        INS_ENFAN_CLOSE                                         = 2303,
        INS_ENFAN_CLOSE_RTN                                     = 2304,
        INS_ENFAN_TURN_ON                                       = 2305,
        INS_ENFAN_TURN_ON_RTN                                   = 2306,
        INS_ENFAN_TURN_OFF                                      = 2307,
        INS_ENFAN_TURN_OFF_RTN                                  = 2308,
        /// <summary>
        /// Upper bound of the 2300–2399 range. No group uses codes 2400 to 2499.
        /// </summary>
        INS_ENFAN_LAST_CMD                                      = 2399,

        //CALIBRATION(CAL) COMMANDS
        INS_CAL_SYSTEM_INITIALIZE                               = 2500,
        /// <summary>
        /// The calibration block spans two hundreds, 2500 to 2699. It has no START marker, so
        /// requests are even and replies odd, starting at 2500/2501.
        /// </summary>
        INS_CAL_SYSTEM_INITIALIZE_RTN                           = 2501,
        INS_CAL_SYSTEM_HOME                                     = 2502,
        INS_CAL_SYSTEM_HOME_RTN                                 = 2503,
        INS_CAL_LOAD_PARAMETERS                                 = 2504,
        INS_CAL_LOAD_PARAMETERS_RTN                             = 2505,
        INS_CAL_UPDATE_PARAMETERS                               = 2506,
        INS_CAL_UPDATE_PARAMETERS_RTN                           = 2507,
        INS_CAL_AUTO_FOCUS                                      = 2508,
        INS_CAL_AUTO_FOCUS_RTN                                  = 2509,
        INS_CAL_AUTO_FOCUS_SCORES                               = 2510,
        INS_CAL_AUTO_FOCUS_SCORES_RTN                           = 2511,
        INS_CAL_FOCUS_TEST                                      = 2512,
        INS_CAL_FOCUS_TEST_RTN                                  = 2513,
        INS_CAL_AUTO_CORE_DETECTION                             = 2514,
        INS_CAL_AUTO_CORE_DETECTION_RTN                         = 2515,        
        INS_CAL_DETECTED_CORE_FIDUCIAL                          = 2516,
        INS_CAL_DETECTED_CORE_FIDUCIAL_RTN                      = 2517,
        INS_CAL_AUTO_FIDUCIAL_DETECTION                         = 2518,
        INS_CAL_AUTO_FIDUCIAL_DETECTION_RTN                     = 2519,
        INS_CAL_CALC_UNIFORMITY                                 = 2520,
        INS_CAL_CALC_UNIFORMITY_RTN                             = 2521,
        INS_CAL_SAVE_AS_FLATFIELD                               = 2522,
        INS_CAL_SAVE_AS_FLATFIELD_RTN                           = 2523,
        INS_CAL_AUTO_PARAMETERS                                 = 2524, 
        INS_CAL_AUTO_PARAMETERS_RTN                             = 2525,
        INS_CAL_AUTO_MAGNET_DETECTION                           = 2526,
        INS_CAL_AUTO_MAGNET_DETECTION_RTN                       = 2527,
        INS_CAL_MAGNET_CHECK                                    = 2528,
        INS_CAL_MAGNET_CHECK_RTN                                = 2529,
        INS_CAL_CORE_OPERATION_COMPLETE                         = 2530,
        INS_CAL_CORE_OPERATION_COMPLETE_RTN                     = 2531,
        INS_CAL_CORE_MAGNET_CARTRIDGE_DETECTION                 = 2532,
        INS_CAL_CORE_MAGNET_CARTRIDGE_DETECTION_RTN             = 2533,
        INS_CAL_CALC_BACKGROUND_UNIFORMITY                      = 2534,
        INS_CAL_CALC_BACKGROUND_UNIFORMITY_RTN                  = 2535,
        INS_CAL_START_EMC_WORKFLOW                              = 2536,
        INS_CAL_START_EMC_WORKFLOW_RTN                          = 2537,
        INS_CAL_STOP_EMC_WORKFLOW                               = 2538,
        INS_CAL_STOP_EMC_WORKFLOW_RTN                           = 2539,
        INS_CAL_START_TEC_EMC                                   = 2540,
        INS_CAL_START_TEC_EMC_RTN                               = 2541,
        INS_CAL_STOP_TEC_EMC                                    = 2542,
        INS_CAL_STOP_TEC_EMC_RTN                                = 2543,
        INS_CAL_EMC_REACH_TEMP                                  = 2544,
        INS_CAL_EMC_REACH_TEMP_RTN                              = 2545,
        INS_CAL_EMC_COMPLETED                                   = 2546,
        INS_CAL_EMC_COMPLETED_RTN                               = 2547,
        INS_CAL_TEST                                            = 2548,
        INS_CAL_TEST_RTN                                        = 2549,
        INS_CAL_TEST_COMPLETED                                  = 2550,
        INS_CAL_TEST_COMPLETED_RTN                              = 2551,
        INS_CAL_FOCUS_STACK_IMAGE_RAWDATA                       = 2552,
        INS_CAL_FOCUS_STACK_IMAGE_RAWDATA_RTN                   = 2553,
        INS_CAL_FID_JIG_STACK_IMAGE_RAWDATA                     = 2554,
        INS_CAL_FID_JIG_STACK_IMAGE_RAWDATA_RTN                 = 2555,
        INS_CAL_DOOR_MONITOR_START                              = 2556,
        INS_CAL_DOOR_MONITOR_START_RTN                          = 2557,
        INS_CAL_DOOR_MONITOR_STOP                               = 2558,
        INS_CAL_DOOR_MONITOR_STOP_RTN                           = 2559,
        INS_CAL_AUTO_FIDUCIAL_JIG_DETECTION                     = 2560,
        INS_CAL_AUTO_FIDUCIAL_JIG_DETECTION_RTN                 = 2561,
        INS_CAL_DOOR_MONITOR_CHANGE_INQUIRY                     = 2562,
        INS_CAL_DOOR_MONITOR_CHANGE_INQUIRY_RTN                 = 2563,
        INS_CAL_TEST_CYCLE_INQUIRY                              = 2564,
        INS_CAL_TEST_CYCLE_INQUIRY_RTN                          = 2565,
        /// <summary>
        /// Upper bound of the calibration range. Codes 2566 to 2698 are free for new pairs.
        /// </summary>
        INS_CAL_LAST_CMD                                        = 2699,

        //*****For Controller usage***************
        //*****From 10000 - 10050 
        //******************************************
        /// <summary>
        /// Instrument Status Update
        /// </summary>
        CNT_STATUS_UPDATE                           = 10000,
    }
}
