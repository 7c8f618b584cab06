/*
 * Hosts this object as a net.tcp WCF service that instruments call into, and sends commands out to
 * instruments. Initializer starts a timer that keeps retrying to open the service host until one
 * is open, then resolves CentralControl and registers this object with it. Calls from instruments
 * go to the controller's InsertCommand. Outgoing commands open a new channel per call to the
 * target's CentralToInstrument endpoint, send, and close it. Both sides use Streamed transfer and
 * no security.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.ServiceModel;
using System.Threading;
using BranoTro.CntControl;
using BranoTro.Common;
using log4net;
using BranoTro.MessagingInterfaces;
using Unity;


namespace BranoTro.CtConnector
{
  /// <summary>
  /// Passing a ready-made instance to ServiceHost requires InstanceContextMode.Single, so this one
  /// object serves every incoming call, one call at a time.
  /// </summary>
  [ServiceBehaviorAttribute(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode =  ConcurrencyMode.Single)]
  public class CntConnectorWrapper : IFromInstrumentToCentral, ICntConnector
  {
    private ILog LCLog = LogManager.GetLogger("Service");
    private List<ServiceHost> _serverHosts = new List<ServiceHost>();
    private string _IpAddress;
    private object _lockObj = new object();
    private object _mainQueuelocker = new object();
    private object _lockCallBackObj = new object();
    private System.Threading.AutoResetEvent _queueMainEvt = new System.Threading.AutoResetEvent(false);
    private System.Threading.AutoResetEvent _stopper;
    private CentralControl _centralController;
    System.Threading.Timer _connectionTimer;

    public string IPAddress
    {
      get
      {
        return _IpAddress;
      }
    }
    public void Initializer(string serverIpAddress, int port)
    {
      // The timer fires at once and then every 10000 ms. Open failures are swallowed so the next
      // tick retries, and Change(-1, -1) stops the timer once a host is in the list.
      _connectionTimer = new Timer((o) =>
      {
        try
        {
          OpenWCFServers(serverIpAddress, port);
          if (_serverHosts.Any()) _connectionTimer.Change(-1, -1);
        }
        catch { }
      }, null, 0, 10000);  

      _stopper = new System.Threading.AutoResetEvent(false);

      _centralController = UnityIoC.AppContainer.Resolve<CentralControl>();
      _centralController.SetupConnector(this);
    }
    /// <summary>
    /// OpenWCFServers passes false, so reopening the hosts does not signal the controller's
    /// Stopper.
    /// </summary>
    public void CloseAll(bool stopThread = true)
    {
      foreach (var x in _serverHosts)
      {
        x.Close();
      }
      _serverHosts.Clear();

      if (_centralController != null && stopThread)
        _centralController.Stopper.Set();
    }
    private void OpenWCFServers(string serverIpAddress, int port)
    {
      // Shares the list lock with itself only, so two timer ticks cannot build hosts at the same
      // time.
      lock (_serverHosts)
      {
        CloseAll(false);
        if (Utility.GetAllLocalIPv4(NetworkInterfaceType.Ethernet).Contains(serverIpAddress) || Utility.GetAllLocalIPv4(NetworkInterfaceType.Loopback).Contains(serverIpAddress))
        {
          _IpAddress = serverIpAddress;
        }
        else
        {
          _IpAddress = Utility.GetIP4Address(null, null);
        }
        string svrpath = "net.tcp://" + _IpAddress + string.Format(":{0}", port);
        var serverHost = new ServiceHost(this, new Uri(svrpath)); // host this instance, the singleton the App registers
        var smb = new System.ServiceModel.Description.ServiceMetadataBehavior();
        smb.HttpGetEnabled = false;
        serverHost.Description.Behaviors.Add(smb);

        NetTcpBinding netTcp = new NetTcpBinding();
        netTcp.Security.Mode = SecurityMode.None;
        // Streamed on both ends of the link (BranoTro.RmConnector too): under Mono a buffered (session) channel's open can stall
        // for good, the listener leaving a new connection's preamble unanswered.
        netTcp.TransferMode = TransferMode.Streamed;
        netTcp.MaxReceivedMessageSize = 2147483647;
        netTcp.MaxBufferSize = Int32.MaxValue;
        netTcp.ReaderQuotas = System.Xml.XmlDictionaryReaderQuotas.Max; // the instrument's connect reply (its config JSON) exceeds the default array quota

        serverHost.AddServiceEndpoint(typeof(IFromInstrumentToCentral), netTcp, "InstrumentToCentral");

        // If Open throws, the host is never added, the list stays empty, and the timer tries
        // again.
        serverHost.Open();

        _serverHosts.Add(serverHost);

        // CloseAll cleared the list first, so this logs only the host just opened.
        foreach (var x in _serverHosts)
        {
          LCLog.Debug("CPC serverHost ip address: " + x.BaseAddresses[0].ToString());
        }
      }
    }

    /// <summary>
    /// Resolves the controller again on each call. The bool returned is whatever InsertCommand
    /// reports.
    /// </summary>
    public bool CallbackToCentralPC(CommandType cmdID, byte[] payloadData)
    {
      _centralController = UnityIoC.AppContainer.Resolve<CentralControl>();
      return _centralController.InsertCommand(cmdID, payloadData);

    }
    public bool SendToInstrumentCommand(CommandMessage theCmd)
    {
      LCLog.Debug(theCmd.CommandName ?? "");
      return RunCommand(theCmd);
    }
    private bool RunCommand(CommandMessage theData)
    {
      bool returnResult = true;
      try
      {
        // A missing target returns false before any channel is built.
        if (string.IsNullOrWhiteSpace(theData.TargetIPAddress))
        {
          LCLog.Error("RunCommand error: target instrument ipaddress not set.");
          return false;
        }

        theData.SourceIPAddress = _IpAddress;


        string ep = "net.tcp://" + theData.TargetIPAddress + string.Format(":{0}/CentralToInstrument", _centralController.SystemData.CentralPCConfig.InstrumentPort);

        NetTcpBinding cliNetTcp = new NetTcpBinding();
        cliNetTcp.Security.Mode = SecurityMode.None;
        cliNetTcp.TransferMode = TransferMode.Streamed; // as the instrument's service; see OpenWCFServers


        using (var factory = new ChannelFactory<IFromCentralToInstrument>(cliNetTcp, new EndpointAddress(ep)))
        {
          var client = factory.CreateChannel();
          try
          {
            byte[] serializeData = theData.GetSerializeBytes();
            // Any failure in serializing or sending is logged at debug level and turns the result
            // false. The outer catch handles failures building the factory.
            client.RunAction((CommandType)theData.CommandID, serializeData);

          }
          catch (Exception ex)
          {
            LCLog.Debug("The instrument service has not been started. Please check with the client apps: " + ex.Message, ex);
            returnResult = false;
          }
          finally
          {
            // The channel is closed even when the send fails, before the factory is disposed.
            CloseChannel((ICommunicationObject)client);
          }
        }
      }
      catch (Exception ex)
      {
        LCLog.Error(string.Format("RunCommand {0} error: {1}", theData.CommandID, ex.Message), ex);
        returnResult = false;
      }


      return returnResult;
    }
    private void WriteLogMessage(string msg)
    {
      LCLog.Debug(msg);
    }
    /// <summary>
    /// Tries a graceful Close first. If Close throws, the channel is aborted so its resources are
    /// still released.
    /// </summary>
    private void CloseChannel(ICommunicationObject channel)
    {
      try
      {
        channel.Close();
      }
      catch (CommunicationException ex)
      {
        LCLog.Debug("CloseChannel error: " + ex.Message, ex);
        channel.Abort();
      }
      catch (TimeoutException ex)
      {
        LCLog.Debug("CloseChannel error: " + ex.Message, ex);
        channel.Abort();
      }
      catch (Exception ex)
      {
        LCLog.Debug("CloseChannel error: " + ex.Message, ex);
        channel.Abort();
      }
    }
  }
  
}
