using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BranoTro.CntControl;
using BranoTro.Common;
using BranoTro.Common.OS;
using BranoTro.Common.Strings.Properties;
using BranoTro.Common.UI;
using BranoTro.CtConnector;
using BranoTro.DataModel;
using BranoTro.DataModel.Event;
using BranoTro.ExceptionHandler;
using BranoTro.MessagingInterfaces;
using Prism.Events;
using Unity;
using Xunit;

namespace BranoTro.Tests
{
    /// <summary>
    /// The central side's instrument jobs over the same loopback link: renaming, log download, a refused
    /// software update and reconnecting after the central program restarts.
    /// </summary>
    public partial class InstrumentLinkTests
    {
        [Fact]
        public void RenamedInstrument_KeepsItsNewNameOnBothSides()
        {
            var session = PairedSession();
            var central = _container.Resolve<CentralControl>();
            string original = ProductInfo.GetInstrumentProductInfo().InstrumentName;
            string renamed = "Link renamed " + Guid.NewGuid().ToString("N").Substring(0, 6);
            var configured = new ManualResetEventSlim();
            Action<object> onConfiguration = _ => configured.Set();
            try
            {
                // As the instrument edit screen (BranoTro.UI EditViewModel) saves a new name.
                session.InstrumentProductInfo.InstrumentName = renamed;
                central.UpdateInstrumentUserSettings(session.InstrumentID);

                WaitFor(() => _instrument.InstrumentData.InstrumentName == renamed ? session : null);
                Assert.Equal(renamed, ProductInfo.GetInstrumentProductInfo().InstrumentName);

                // The next settings reply (as the central's start asks for it) brings the new name back.
                _container.Resolve<IEventAggregator>().GetEvent<InstrumentConfigurationReturnEvent>().Subscribe(onConfiguration);
                var settings = new CommandMessage(CommandType.INS_GET_SETTINGS);
                settings.TargetIPAddress = session.IPAddress;
                central.SendToInstrument(settings);
                Assert.True(configured.Wait(Wait), "no settings reply");
                Assert.Equal(renamed, session.InstrumentProductInfo.InstrumentName);
            }
            finally
            {
                _container.Resolve<IEventAggregator>().GetEvent<InstrumentConfigurationReturnEvent>().Unsubscribe(onConfiguration);
                ProductInfo.UpdateInstrumentName(original);
            }
        }

        /// <summary>
        /// The toasts' texts. With no UI thread, replies add toasts on their own threads while the test reads
        /// them, so a read that meets an insert is taken again.
        /// </summary>
        private static List<string> ToastMessages(NotificationsViewModel toasts)
        {
            while (true)
            {
                try
                {
                    return toasts.Toasts.Select(t => t.Message).ToList();
                }
                catch (Exception e) when (e is ArgumentException || e is InvalidOperationException)
                {
                }
            }
        }

        [Fact]
        public void InstrumentLogs_ArriveOnTheCentralSide()
        {
            var session = PairedSession();
            string logFolder = Path.Combine(BranoTroEnvironment.GetApplicationPath(BranoTroPath.InstrumentLogFileDir), "LinkTest");
            string logName = "link-" + Guid.NewGuid().ToString("N") + ".log";
            string target = Path.Combine(Path.GetTempPath(), "InstrumentLinkTests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(logFolder);
            File.WriteAllText(Path.Combine(logFolder, logName), "instrument log line");
            var toasts = new NotificationsViewModel();
            try
            {
                // As the instrument tile's log download (BranoTro.UI InstrumentViewModel) sends it.
                var request = new CommandMessage(CommandType.DownloadLogFiles);
                request.CommandParams[ApiConstants.apiKeys[ParamsId.FullPathDownload]] = target;
                session.DownloadFolder = target;
                request.TargetIPAddress = session.IPAddress;
                session.RequestFileDownload = true;
                _container.Resolve<CentralControl>().SendToInstrument(request);

                string completed = string.Format(BranoTroStrings.DownloadLogsCompleted, session.InstrumentProductInfo.InstrumentName, target);
                Assert.True(SpinWait.SpinUntil(() => ToastMessages(toasts).Contains(completed), TimeSpan.FromSeconds(60)),
                            string.Join(" | ", ToastMessages(toasts)));
                Assert.Equal("instrument log line", File.ReadAllText(Path.Combine(target, "LinkTest", logName)));
                Assert.False(session.RequestFileDownload);
            }
            finally
            {
                toasts.Destroy();
                Directory.Delete(logFolder, true);
                if (Directory.Exists(target))
                {
                    Directory.Delete(target, true);
                }
            }
        }

        [Fact]
        public void RefusedSoftwareUpdate_ShowsTheInstrumentsText()
        {
            var session = PairedSession();
            var toasts = new NotificationsViewModel();
            try
            {
                // As CentralControl.UpdateInstrument sends it once the update file is on the instrument's
                // share (a Windows share); here no file arrived, so the instrument refuses.
                var update = new CommandMessage(CommandType.INS_UPDATE_SOFTWARE);
                update.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_MD5]] = "0";
                update.TargetIPAddress = session.IPAddress;
                _container.Resolve<CentralControl>().SendToInstrument(update);

                string refusal = string.Format(BranoTroStrings.UpdateSoftware_EOSModuleUpdateErrorMessage,
                                               BranoTroException.GetSolmetoError(SolmetoErrorCodes.UpdateFailed).ErrorCode + ": " + BranoTroException.GetSolmetoError(SolmetoErrorCodes.UpdateFailed).DisplayMessage);
                Assert.True(SpinWait.SpinUntil(() => toasts.Toasts.ToList().Any(t => t.Message == refusal && t.Severity == ToastSeverity.Error), Wait),
                            string.Join(" | ", toasts.Toasts.ToList().Select(t => t.Message)));
            }
            finally
            {
                toasts.Destroy();
            }
        }

        [Fact]
        public void PairedInstrument_ReconnectsAfterTheCentralRestarts()
        {
            var session = PairedSession();
            // The pairing told the instrument which program and version connected.
            Assert.Equal(BranoTroApplicationType.CentralPC, _instrument.InstrumentData.ConnectedApplication);
            Assert.Equal(_container.Resolve<CentralControl>().ServerSoftwareVersion, _instrument.CentralPCSoftwareVersion);

            // The central program closes (the pairing is kept in instruments.cnf) and starts again on its ports.
            var oldConfig = _central.CentralPCConfig;
            _centralConnector.CloseAll();
            _container.RegisterSingleton<CentralSystemData>();
            _container.RegisterSingleton<CentralControl>();
            _container.RegisterSingleton<BranoTro.CntControl.ExperimentLogController>();
            _container.RegisterSingleton<CntConnectorWrapper>();
            var restarted = _container.Resolve<CentralSystemData>();
            Assert.NotSame(_central, restarted);
            restarted.CentralPCConfig.HostIP = oldConfig.HostIP;
            restarted.CentralPCConfig.HostPort = oldConfig.HostPort;
            restarted.CentralPCConfig.InstrumentPort = oldConfig.InstrumentPort;
            restarted.CentralPCConfig.AutoDisconnectTimeoutSec = oldConfig.AutoDisconnectTimeoutSec;
            var connector = _container.Resolve<CntConnectorWrapper>();
            try
            {
                connector.Initializer(oldConfig.HostIP, oldConfig.HostPort);
                // As the central's shell does at start.
                _container.Resolve<CentralControl>().ReadInstrumentConfigurationFile();
                var known = restarted.GetInstrumentByIPAddress(_instrument.LocalIPAddress);
                Assert.True(known.InstrumentPaired && !known.IsConnected);

                // The instrument's next ping (30 s apart once connected) brings the reconnection.
                Assert.True(SpinWait.SpinUntil(() => known.IsConnected, TimeSpan.FromSeconds(60)), "the paired instrument did not reconnect");
            }
            finally
            {
                connector.CloseAll();
            }
        }
    }
}
