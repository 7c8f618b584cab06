/*
 * Sends calibration commands to the active instrument and reads settings from an XML configuration
 * file. The constructor loads the file first, then resolves the central controller and looks up
 * the session instrument, so the grabbing interval and the instrument entry are set before any
 * call. Each init, home, clamp, unclamp and autofocus call re-resolves the instrument matching the
 * controller's active ID, shows an error toast and stops if none matches, and otherwise builds a
 * CommandMessage addressed to that instrument's IP address and passes it to SendToInstrument. Page
 * parameters are re-read from the same file on every request.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Xml;
using System.Threading;

using Prism.Commands;
using Prism.Services.Dialogs;
using Prism.Events;

using Unity;

using log4net;

using BranoTro.DataModel;
using BranoTro.CntControl;
using BranoTro.Common;
using BranoTro.Common.OS;
using BranoTro.Common.UI;

using SolmetoCal.DataModel.Repositories;

using BrineTo.DataModel;

namespace SolmetoCal.Controls
{
    public class CalManager : ICalManager
    {
        ILog LCLog = LogManager.GetLogger("Application");
        /// <summary>
        /// Parent of the base directory; the trailing separator is trimmed first because GetParent
        /// of "C:\app\bin\" returns "C:\app\bin" itself, while the trimmed "C:\app\bin" gives
        /// "C:\app".
        /// </summary>
        private string ApplicationPath => Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).FullName;
        private CentralControl _centralController;
        /// <summary>
        /// Full path chosen by LoadConfigFile; LoadPageParameters reloads this same file on each
        /// call.
        /// </summary>
        private string _moduleFileName;
        private string _configFileName = gartatro.Filename;
        /// <summary>
        /// Stays 1000 ms when the file lacks the grabbingElapsedMilliseconds parameter or cannot be
        /// read or parsed.
        /// </summary>
        private int _grabbingElapsedMilliseconds = 1000;
        /// <summary>
        /// Instrument entry for the controller's active ID, replaced by InitSessionData; null when
        /// no entry matches.
        /// </summary>
        private SessionInsData _sessionInsData;
        private readonly IDialogService _dialogService;

        // *** accessor ***
        public CentralSystemData SystemData => UnityIoC.AppContainer.Resolve<CentralSystemData>();
        public SessionInsData SessionInsData => _sessionInsData;
        public IEventAggregator EventAggregator { get; }
        public int GrabbingElapsedMilliseconds => _grabbingElapsedMilliseconds;

        public CalManager()
        {
            // Runs first and its false result is ignored, so a missing or unreadable file leaves
            // the defaults in place.
            LoadConfigFile();

            _centralController = UnityIoC.AppContainer.Resolve<CentralControl>();

            // Must come after resolving the controller, since InitSessionData reads its
            // ActiveInstrumentID.
            InitSessionData();

            EventAggregator = UnityIoC.AppContainer.Resolve<IEventAggregator>();
            _dialogService = UnityIoC.AppContainer.Resolve<IDialogService>();
        }

        public Dictionary<string, string> LoadPageParameters(string pgName)
        {
            Dictionary<string, string> paramsDicts = new Dictionary<string, string>();

            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(_moduleFileName);

                // Selects the item whose name attribute equals pgName under the PageParameters
                // configuration; with no match the node is null, the loop throws, and the catch
                // returns the empty dictionary.
                XmlNode currentNode_Work = doc.DocumentElement.SelectSingleNode("//configuration[@name='PageParameters']/item[@name='" + pgName + "']");

                foreach (XmlNode node in currentNode_Work.ChildNodes)
                {
                    if (node.NodeType == XmlNodeType.Element)
                    {
                        paramsDicts.Add(node.Attributes["name"].Value, node.InnerText);
                    }
                }
            }
            catch (Exception ex)
            {
                LCLog.Error("LoadConfigFile : error occured while reading configure file. " + ex.Message);
                return paramsDicts;
            }

            return paramsDicts;
        }
    
        public void OnInitCalSystem(CalibrateType cType)
        {
            // Refreshes the instrument entry so a change of active instrument since the last call
            // is picked up.
            InitSessionData();

            var cmdMsg = new BranoTro.MessagingInterfaces.CommandMessage(BranoTro.MessagingInterfaces.CommandType.InitCalSys);
            // InitSessionData leaves _sessionInsData null when no entry matches the active ID, and
            // the command is then not sent.
            if (_sessionInsData == null)
            {
                LCLog.Error("OnInitCalSystem : no instrument matches the active instrument ID.");
                ToastNotifications.ShowErrorToast("Init System: no instrument matches the active instrument ID", false);
                return;
            }
            cmdMsg.TargetIPAddress = _sessionInsData.IPAddress;
            
            // The enum is sent by its name, e.g. CalibrateType.RobotAll becomes "RobotAll".
            cmdMsg.CommandParams.Add(BranoTro.MessagingInterfaces.ApiConstants.apiKeys[BranoTro.MessagingInterfaces.ParamsId.CalibrateType], string.Format("{0}", cType));

            _centralController.SendToInstrument(cmdMsg);
        }

        public void OnHomeAllCalSystem(CalibrateType cType)
        {
            bool result = true;
            string error = "";

            InitSessionData();
            if (_sessionInsData == null)
            {
                ToastNotifications.ShowErrorToast("Home System: no instrument matches the active instrument ID", false);
                return;
            }
            // Only RobotAll has a precondition, refused while the clamp is simulated; every other
            // type is sent unchecked.
            switch (cType)
            { 
                case CalibrateType.RobotAll:
                    if (SessionInsData.IsClampSimulated)
                    {
                        error = "Clamp module must be NOT run under simulation mode";
                        result = false;
                    }
                    break;
            }
            if (!result)
            {
                ToastNotifications.ShowErrorToast($"Home System: {error}", false);
                return;
            }

            var cmdMsg = new BranoTro.MessagingInterfaces.CommandMessage(BranoTro.MessagingInterfaces.CommandType.CalSysHome);
            cmdMsg.TargetIPAddress = _sessionInsData.IPAddress;

            cmdMsg.CommandParams.Add(BranoTro.MessagingInterfaces.ApiConstants.apiKeys[BranoTro.MessagingInterfaces.ParamsId.CalibrateType], string.Format("{0}", cType));

            _centralController.SendToInstrument(cmdMsg);
        }

        public void OnUnclamp()
        {
            InitSessionData();
            if (_sessionInsData == null)
            {
                ToastNotifications.ShowErrorToast("Unclamp: no instrument matches the active instrument ID", false);
                return;
            }
            // Clamping and unclamping are refused outright under clamp simulation, whereas homing
            // checks it only for RobotAll.
            if (SessionInsData.IsClampSimulated) {
                ToastNotifications.ShowErrorToast("Clamp module must not perform unclamp or clamp run under simulation mode", false);
                return;
            }

            var cmdMsg = new BranoTro.MessagingInterfaces.CommandMessage(BranoTro.MessagingInterfaces.CommandType.CalSysClampUnclamp);
            cmdMsg.TargetIPAddress = _sessionInsData.IPAddress;

            _centralController.SendToInstrument(cmdMsg);
        }

        public void OnClamp()
        {
            InitSessionData();
            if (_sessionInsData == null)
            {
                ToastNotifications.ShowErrorToast("Clamp: no instrument matches the active instrument ID", false);
                return;
            }
            if (SessionInsData.IsClampSimulated)
            {
                ToastNotifications.ShowErrorToast("Clamp module must not perform unclamp or clamp run under simulation mode", false);
                return;
            }

            var cmdMsg = new BranoTro.MessagingInterfaces.CommandMessage(BranoTro.MessagingInterfaces.CommandType.CalSysClampClamp);
            cmdMsg.TargetIPAddress = _sessionInsData.IPAddress;

            _centralController.SendToInstrument(cmdMsg);
        }

        public void OnAutoFocusCalSystem(AutoFocusParameters parameter)
        {
            InitSessionData();
            if (_sessionInsData == null)
            {
                ToastNotifications.ShowErrorToast("Auto Focus: no instrument matches the active instrument ID", false);
                return;
            }

            var cmdMsg = new BranoTro.MessagingInterfaces.CommandMessage(BranoTro.MessagingInterfaces.CommandType.CalSysAutoFocus);
            cmdMsg.TargetIPAddress = _sessionInsData.IPAddress;

            // Autofocus settings travel as one JSON string under the CAL_DATA key the instrument's autofocus reads.
            cmdMsg.CommandParams.Add(BranoTro.MessagingInterfaces.ApiConstants.apiKeys[BranoTro.MessagingInterfaces.ParamsId.CAL_DATA], parameter.ToJson());

            _centralController.SendToInstrument(cmdMsg);
        }

        public void OnDelayTurnOffLight(int timeDelay_ms)
        {
            LCLog.Debug($"OnDelayTurnOffLight, delay {timeDelay_ms} ms.");
            // Blocks the calling thread for the whole delay; Thread.Sleep treats -1 as an infinite
            // wait and throws ArgumentOutOfRangeException for other negative values.
            Thread.Sleep(timeDelay_ms);
            TurnOffLight();
        }

        private bool LoadConfigFile()
        {
            bool ret = false;

            try
            {
                XmlDocument doc = new XmlDocument();

                // try current path first then application path
                _moduleFileName = BranoTroEnvironment.GetApplicationFilePath(BranoTroPath.CurrentDir, _configFileName);
                // Falls back to the application directory when the file is absent from the current
                // directory.
                if (!File.Exists(_moduleFileName)) _moduleFileName = BranoTroEnvironment.GetApplicationFilePath(BranoTroPath.AppDir, _configFileName);
                doc.Load(_moduleFileName);


                XmlNode node;

                node = doc.DocumentElement.SelectSingleNode("//configuration[@name='SystemParameters']/item[@name='Software']/parameter[@name='grabbingElapsedMilliseconds']");
                // Trimmed and parsed with invariant culture, e.g. " 250 " gives 250;
                // whitespace-only or non-numeric text throws FormatException, caught below,
                // leaving the previous value.
                if (node != null && node.InnerText.Length > 0) _grabbingElapsedMilliseconds = int.Parse(node.InnerText.Trim(), System.Globalization.CultureInfo.InvariantCulture);
                
                ret = true;
            }
            catch (Exception ex)
            {
                LCLog.Error("LoadConfigFile : error occured while reading configure file. " + ex.Message);
                ret = false;
            }

            return ret;
        }

        private void InitSessionData()
        {
            // The first entry whose InstrumentID equals the active ID wins if several match; no
            // match gives null.
            _sessionInsData = SystemData.ListInsData.FirstOrDefault(x => x.InstrumentID == _centralController.ActiveInstrumentID);
        }

        private void TurnOffLight()
        {
            LCLog.Debug("TurnOffLight");
            var cmdMsg = new BranoTro.MessagingInterfaces.CommandMessage(BranoTro.MessagingInterfaces.CommandType.SwitchOffAllLight);
            // Uses the entry cached by the last InitSessionData call rather than a fresh lookup,
            // and sends nothing when it is null.
            if (SessionInsData == null) return;
            cmdMsg.TargetIPAddress = SessionInsData.IPAddress;
            _centralController.SendToInstrument(cmdMsg);
        }
    }
}
