/*
 * Routes digital I/O command messages for the NI 6001 board to a driver and answers each with a
 * response message. The constructor registers the new object as the one process-wide instance and
 * picks the simulated or hardware driver from SystemConfig. It then fills the base class's
 * command_dictionary so that each request type maps to a handler. Every handler reads its
 * parameters from the request's CommandParams, calls the driver, and returns a new response whose
 * StatusCode follows the driver's boolean results.
 */
using System;
using BranoTro.Common;
using BrineTo.DataModel;
using Unity;
using BranoTro.MessagingInterfaces;

namespace BranoTro.DAQmx
{
    public class DigitalIOControl : BaseCommandProcessor
    {
        private INIDriver _NIDriver;
        /// <summary>
        /// Holds the first constructed instance. A second construction throws, so MyControl always
        /// returns that first object.
        /// </summary>
        private static DigitalIOControl _control = null;
        public INIDriver NI6001Driver { 
            get {
                return _NIDriver; 
            }
        }
        
        public static DigitalIOControl MyControl { 
            get { 
                return _control; 
            } 
        }

        private object _mainTasklocker = new object();

        public DigitalIOControl(IInstrumentControl theCtl, InstrumentData instrumentData) : base("NI Control", theCtl, instrumentData)
        {
            if (_control != null)
                throw new Exception("Digital IO: only singleton is allowed");
            _control = this;

            // The driver is chosen once, here, so changing IsSimulated later does not swap it.
            if (InstrumentControl.SystemConfig.NI6001.IsSimulated)
                _NIDriver = new SimulatedNI6001Driver(this);
            else
                _NIDriver = new NI6001Driver(this);

            // Runs last so that the handlers are registered only after _NIDriver exists, since
            // every handler calls into it.
            CreateDelegates();
        }

        ~DigitalIOControl()
        {
        }

        public override void CreateDelegates()
        {
            command_dictionary.Add(CommandType.NI_DO_INIT_REQ, new COMMAND_HANDLER(Initialize_DIO));
            command_dictionary.Add(CommandType.NI_DI_READ_REQ, new COMMAND_HANDLER(ReadDIOLines));
            command_dictionary.Add(CommandType.NI_DO_SETL_REQ, new COMMAND_HANDLER(SetDIOLines));
            command_dictionary.Add(CommandType.NI_CONFIG_REQ, new COMMAND_HANDLER(ConfigDIOLines));
        }

        private CommandMessage Initialize_DIO(CommandMessage cmd)
        {
            CommandMessage response;
            bool success = false;
            StatusCode retCode = StatusCode.Error;

            success = _NIDriver.Initialize();

            // The default line layout is applied only when the driver reports connected but not
            // yet initialized after Initialize. If Initialize has already marked the driver
            // initialized, success is Initialize's result alone.
            if (success && _NIDriver.IsConnected && !_NIDriver.IsInitialized)
                success = _NIDriver.ConfigDefaultDIOLines();

            retCode = success ? StatusCode.OK : StatusCode.Error;
            response = new CommandMessage(CommandType.NI_DO_INIT_RSP, retCode);
            return response;
        }
        private CommandMessage ReadDIOLines(CommandMessage cmd)
        {
            CommandMessage response;
            StatusCode retCode = StatusCode.Error;
            byte[] dataArray = new byte[2];

            try
            {
                // The single & evaluates both reads, so port 1 is still read when port 0 fails. OK
                // needs both reads to succeed. Array elements the driver did not write stay 0.
                if ((_NIDriver.ReadDIOLinesByPort(0, out dataArray[0])) &
                    (_NIDriver.ReadDIOLinesByPort(1, out dataArray[1])))
                    retCode = StatusCode.OK;
            }
            catch (Exception ex)
            {
                LCLog.Error($"ReadDIOLines error: {ex.Message}", ex);
                retCode = StatusCode.Error;
            }

            // Both port values are added even on Error, so the reply always carries both keys.
            response = new CommandMessage(CommandType.NI_DI_READ_RSP, retCode);
            response.CommandParams.Add(ApiConstants.apiKeys[ParamsId.NI_PORT1_DATA], dataArray[0].ToString());
            response.CommandParams.Add(ApiConstants.apiKeys[ParamsId.NI_PORT2_DATA], dataArray[1].ToString());

            return response;
        }

        private CommandMessage SetDIOLines(CommandMessage cmd)
        {
            CommandMessage response;
            bool success = true;
            StatusCode retCode = StatusCode.Error;

            for (ParamsId paramName = ParamsId.NI_LINE_0; paramName <= ParamsId.NI_LINE_11; paramName++)
            {
                bool lineState;
                string key = ApiConstants.apiKeys[paramName];
                if (cmd.CommandParams.ContainsKey(key) && Boolean.TryParse(cmd.CommandParams[key], out lineState))
                    success &= _NIDriver.SetSingleLineDIO(paramName, lineState);
            }

            if (success)
                retCode = StatusCode.OK;

            response = new CommandMessage(CommandType.NI_DO_SETL_RSP, retCode);
            return response;
        }

        private CommandMessage ConfigDIOLines(CommandMessage cmd)
        {
            CommandMessage response;
            StatusCode retCode = StatusCode.Error;

            bool[] config = new bool[12];

            // index runs alongside paramName, so config[0] belongs to NI_LINE_0 and config[11] to
            // NI_LINE_11.
            int index = 0;
            for (ParamsId paramName = ParamsId.NI_LINE_0; paramName <= ParamsId.NI_LINE_11; paramName++)
            {
                bool lineState;
                string key = ApiConstants.apiKeys[paramName];
                // Each line keeps its own entry; a line that is absent or does not parse stays
                // false, meaning input.
                if (cmd.CommandParams.ContainsKey(key) && Boolean.TryParse(cmd.CommandParams[key], out lineState))
                {
                    config[index] = lineState;
                }
                index++;
            }

            // Exceptions from the driver are not caught here. The simulated driver rethrows its
            // configuration failures as BranoTroException.
            if (_NIDriver.ConfigDIOLines(config))
                retCode = StatusCode.OK;

            response = new CommandMessage(CommandType.NI_CONFIG_RSP, retCode);
            return response;
        }
    }
}
