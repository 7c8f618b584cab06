/*
 * Connects an instrument controller to a central PC over WCF net.tcp, in both directions.
 * Initializer resolves the controller from the Unity container, hands it this object, then hosts
 * this same instance as the service that receives central-to-instrument calls on the instrument
 * port (default 9001). Outgoing messages build a new channel factory per call to the central's
 * InstrumentToCentral endpoint (default port 9000). Callback sends share one lock with
 * UpdateIPAddress, so a host restart never overlaps a send. Initializer has to run before the
 * other members, because they use the controller and the host it sets up.
 */
using log4net;
using System;
using System.ServiceModel;
using BranoTro.MessagingInterfaces;
using System.ServiceModel.Channels;
using BranoTro.Common;
using BranoTro.InsControl;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using System.Threading;
using Unity;

namespace BranoTro.RmConnector
{
    /// <summary>
    /// Passing an existing object to ServiceHost requires InstanceContextMode.Single. Reentrant
    /// lets this service make outgoing calls while an incoming call is still running.
    /// </summary>
    [ServiceBehavior(ConcurrencyMode = ConcurrencyMode.Reentrant, InstanceContextMode = InstanceContextMode.Single)]
    public class RmConnectorWrapper : IFromCentralToInstrument, IRmConnector
    {
        private InstrumentControl _instrumentController;
        private ServiceHost _serverHost;

        private string _IpAddress;
        private AutoResetEvent _stopper;
        /// <summary>
        /// Counts consecutive EndpointNotFoundException failures against the configured central PC
        /// address. A successful callback send resets it to 0, and it is only changed while
        /// _lockCallBackObj is held.
        /// </summary>
        private int _failedMessageCount;

        //log4net logger definition
        private ILog LCLog = LogManager.GetLogger("Service");
        /// <summary>
        /// Serializes callback sends with server host restarts in UpdateIPAddress.
        /// </summary>
        private object _lockCallBackObj = new object();
        /// <summary>
        /// Signalled in the finally block of SendCallbackCommand, so every call sets it, including
        /// early returns and failures.
        /// </summary>
        private AutoResetEvent _queueMainEvt = new AutoResetEvent(false);



        public RmConnectorWrapper()
        {
        }

        /// <summary>
        /// The controller must be resolved before OpenWCFServer, because the listening port is read
        /// from its SystemConfig.
        /// </summary>
        public void Initializer(string ipAddress)
        {
            _IpAddress = ipAddress;

            _stopper = new AutoResetEvent(false);
            _instrumentController = (InstrumentControl) UnityIoC.AppContainer.Resolve(typeof(InstrumentControl));

            _instrumentController.SetupConnector(this);

            OpenWCFServer();

        }

        /// <summary>
        /// Stops listening for central calls first, then shuts down the controller.
        /// </summary>
        public void CloseAll()
        {
            _serverHost.Close();
            _instrumentController.CloseAll();

        }

        #region RmConnector Interface

        /// <summary>
        /// Resolves the controller from the container again on each call and queues the command
        /// there. The returned value is whatever InsertCommand reports.
        /// </summary>
        public bool RunAction(CommandType cmdID, byte[] payloadData)
        {
            _instrumentController = (InstrumentControl)UnityIoC.AppContainer.Resolve(typeof(InstrumentControl));
            RunActionsLog((int)cmdID, string.Format("{0} received", cmdID), true);
            return _instrumentController.InsertCommand(cmdID, payloadData);
        }

        public bool SendCallbackCommand(CommandMessage cmd)
        {
            bool b_return = true;

            lock (_lockCallBackObj)
            {
                try
                {
                    RunActionsLog(cmd.CommandID, cmd.CommandName ?? "", true);

                    // A non-blank TargetIPAddress on the message overrides the controller's
                    // central PC address. Only when both are blank does the send fail at the next
                    // check.
                    string target_ip = _instrumentController.CentralPCIpAddress;
                    if (!string.IsNullOrWhiteSpace(cmd.TargetIPAddress)) target_ip = cmd.TargetIPAddress;

                    if (string.IsNullOrWhiteSpace(target_ip))
                    {
                        RunActionsLog(cmd.CommandID, string.Format("RunCommand error: central pc ipaddress not set."), false);
                        return false;
                    }


                    cmd.SourceIPAddress = _instrumentController.LocalIPAddress;

                    int port = _instrumentController.SystemConfig?.Network?.CentralPCPort ?? 9000;
                    string endpoint = "net.tcp://" + target_ip + string.Format(":{0}/InstrumentToCentral", port);

                    NetTcpBinding binding = new NetTcpBinding();
                    // Callbacks allow 10 seconds to open a channel, while connection requests
                    // allow only 5.
                    binding.OpenTimeout = new TimeSpan(0, 0, 10);
                    binding.Security.Mode = SecurityMode.None;
                    binding.TransferMode = TransferMode.Streamed; // as the central's service; see OpenWCFServer
                    using (ChannelFactory<IFromInstrumentToCentral> cf = new ChannelFactory<IFromInstrumentToCentral>(binding, new EndpointAddress(endpoint)))
                    {
                        IFromInstrumentToCentral proxy = cf.CreateChannel();

                        try
                        {
                            var dataByte = cmd.GetSerializeBytes();
                            proxy.CallbackToCentralPC((CommandType)cmd.CommandID, dataByte);
                            _failedMessageCount = 0;
                        }
                        catch (EndpointNotFoundException ex)
                        {
                            // Only failures against the configured central address are counted; a
                            // failing per-message override returns false and leaves the counter
                            // alone. Trace: failures 1 and 2 log the try number, and failure 3
                            // disconnects the central PC. The counter is not reset on disconnect,
                            // so failures 4, 5 and so on disconnect again until a success clears
                            // it.
                            if (target_ip == _instrumentController.CentralPCIpAddress)
                            {
                                if (++_failedMessageCount >= 3)
                                {
                                    _instrumentController.DisconnectCentralPC();
                                    RunActionsLog(cmd.CommandID, "The central pc service has timed out and is has been disconnected " + ex.Message, false, true);
                                }
                                else
                                {
                                    RunActionsLog(cmd.CommandID, $"The central pc service has timed out on try #{_failedMessageCount}: {ex.Message}", false, true);
                                }
                            }

                            b_return = false;
                        }
                        catch (Exception ex)
                        {
                            // Any other exception, such as a timeout or fault, returns false
                            // without touching the failure counter.
                            RunActionsLog(cmd.CommandID, "The central pc service has not been started. Please check with the central apps " + ex.Message, false);
                            b_return = false;
                        }
                        finally
                        {
                            //Either method call or Close() could throw an exception
                            CloseChannel((ICommunicationObject)proxy);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Catches failures outside the inner call, such as building the endpoint
                    // address or the channel factory.
                    LCLog.Error(string.Format("{0} InsertCallbackCommand error: {1}", cmd.CommandID, e.Message), e);
                    b_return = false;

                }
                finally
                {
                    _queueMainEvt.Set();
                }
            }

            return b_return;
        }

        /// <summary>
        /// Unlike SendCallbackCommand, this takes no lock, keeps no failure count and needs an
        /// explicit TargetIPAddress. It returns true only when the remote call completes. With
        /// logMessages false, only the outer catch still logs.
        /// </summary>
        public bool SendConnectionRequestCommand(CommandMessage cmd, bool logMessages = true)
        {
            bool bres = false;
            try
            {
                string target_ip = cmd.TargetIPAddress;

                if (string.IsNullOrWhiteSpace(target_ip))
                {
                    LCLog.Error($"SendConnectionRequestCommand error: central pc ipaddress not set.");
                    return false;
                }

                cmd.SourceIPAddress = _instrumentController.LocalIPAddress;
                if (logMessages)
                    RunActionsLog(cmd.CommandID, cmd.CommandName + " " + cmd.SourceIPAddress + " -> " + target_ip, true);

                int port = _instrumentController.SystemConfig?.Network?.CentralPCPort ?? 9000;
                string endpoint = "net.tcp://" + target_ip + string.Format(":{0}/InstrumentToCentral", port);

                NetTcpBinding binding = new NetTcpBinding();
                binding.OpenTimeout = new TimeSpan(0, 0, 5);
                binding.Security.Mode = SecurityMode.None;
                binding.TransferMode = TransferMode.Streamed; // as the central's service; see OpenWCFServer
                using (ChannelFactory<IFromInstrumentToCentral> cf = new ChannelFactory<IFromInstrumentToCentral>(binding, new EndpointAddress(endpoint)))
                {
                    IFromInstrumentToCentral proxy = cf.CreateChannel();

                    try
                    {
                        var dataByte = cmd.GetSerializeBytes();
                        proxy.CallbackToCentralPC((CommandType)cmd.CommandID, dataByte);

                        bres = true;
                    }
                    catch (Exception ex)
                    {
                        if (logMessages)
                            RunActionsLog(cmd.CommandID, "The central pc service not found on ip address " + target_ip + ". Please check with the central apps: " + ex.Message, false);
                    }
                    finally
                    {
                        //Either method call or Close() could throw an exception
                        CloseChannel((ICommunicationObject)proxy);
                    }
                }
            }
            catch (Exception e)
            {
                LCLog.Error(string.Format("{0} SendConnectionRequestCommand error: {1}", cmd.CommandID, e.Message));
            }

            return bres;

        }



        #endregion


        /// <summary>
        /// Restarts the host only when the address actually changes. The old host is closed before
        /// the new one opens on the same port, and the lock waits for any callback send in progress
        /// to finish.
        /// </summary>
        public void UpdateIPAddress(string ipaddress)
        {
            if (_IpAddress != ipaddress)
            {
                lock (_lockCallBackObj)
                {
                    if (_serverHost != null) _serverHost.Close();
                    _IpAddress = ipaddress;
                    OpenWCFServer();
                }
            }

        }

        /// <summary>
        /// Incoming commands from the central PC are handed straight to the controller.
        /// </summary>
        public void RunCommand(CommandMessage theData)
        {
            _instrumentController.RunActions(theData);
        }

        private void OpenWCFServer()
        {
            // A blank address is replaced with the result of Utility.GetIP4Address and stored, so
            // later UpdateIPAddress comparisons use that stored value.
            if (string.IsNullOrWhiteSpace(_IpAddress))
            {
                _IpAddress = Utility.GetIP4Address(null, null);
            }

            string endPoint_callback = "net.tcp://" + _IpAddress + string.Format(":{0}", _instrumentController.SystemConfig?.Network?.InstrumentPort ?? 9001);

            _serverHost = new ServiceHost(this, new Uri(endPoint_callback)); // host this instance, the singleton the App registers

            ServiceMetadataBehavior behavior = new System.ServiceModel.Description.ServiceMetadataBehavior();
            // Adds metadata behaviour with HTTP GET disabled; the only endpoint is net.tcp.
            behavior.HttpGetEnabled = false;
            _serverHost.Description.Behaviors.Add(behavior);


            NetTcpBinding bindingServer = new NetTcpBinding();
            bindingServer.Security.Mode = SecurityMode.None;
            // Streamed on both ends of the link (BranoTro.CtConnector too): under Mono a buffered (session) channel's open can stall
            // for good, the listener leaving a new connection's preamble unanswered.
            bindingServer.TransferMode = TransferMode.Streamed;
            // Both limits are raised to int.MaxValue so large inbound messages are not rejected by
            // the binding's size limits.
            bindingServer.MaxReceivedMessageSize = int.MaxValue;
            bindingServer.MaxBufferSize = int.MaxValue;
            bindingServer.ReaderQuotas = System.Xml.XmlDictionaryReaderQuotas.Max; // experiment and config JSON exceed the default array quota
            _serverHost.AddServiceEndpoint(typeof(IFromCentralToInstrument), bindingServer, "CentralToInstrument");

            _serverHost.Open();

            LCLog.Debug("Instrument serverHost ip address: " + _serverHost.BaseAddresses[0].ToString());
        }


        /// <summary>
        /// Close shuts the channel gracefully; if Close throws, Abort tears it down without
        /// throwing, so the caller's result is not replaced by a close error.
        /// </summary>
        private void CloseChannel(ICommunicationObject channel)
        {
            if (channel == null)
            {
                return;
            }

            try
            {
                channel.Close();
            }
            catch
            {
                channel.Abort();
            }
        }

        /// <summary>
        /// Since &amp;&amp; binds tighter than ||, a message is logged when force_log is set or the
        /// command is not one of the three ping types. Loggable messages go to Debug when is_debug
        /// is true and to Warn otherwise. For example, a PING success with is_debug true is
        /// dropped, but a PING endpoint failure passes force_log true and still appears as a
        /// warning.
        /// </summary>
        void RunActionsLog(int command_id, string msg, bool is_debug, bool force_log = false)
        {
            bool shouldLog = force_log
                               || command_id != (int)CommandType.PING
                               && command_id != (int)CommandType.PING_RETURN
                               && command_id != (int)CommandType.PingInstrument;

            bool debug_log = is_debug && shouldLog;
            bool warn_log = !is_debug && shouldLog;

            if (debug_log)
            {
                LCLog.Debug(msg);
            }
            if (warn_log)
            {
                LCLog.Warn(msg);
            }

        }
    }
}
