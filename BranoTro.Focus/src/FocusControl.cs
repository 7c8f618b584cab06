/*
 * Routes focus-stage commands to handlers that drive one IFocus motor and answer each with a
 * matching completion message whose status is COMPLETED_OK on success or API_OTHER otherwise. The
 * constructor picks a SimulatedFocus or a DmcmMotor from the system configuration, gives it the
 * focus module data and only then registers the handlers, so every handler sees a configured
 * motor. The open command initializes the motor if needed and records the outcome in
 * IsConnectionOK, which starts out false.
 */
using System;
using System.Linq;
using System.Timers;
using System.Globalization;

using BranoTro.MessagingInterfaces;
using BrineTo.DataModel;

using PMDLibrary;
using log4net;
using BranoTro.ExceptionHandler;

namespace BranoTro.Focus
{
    public class FocusControl : BaseCommandProcessor
    {
		//=========================  MEMBER VARIABLES  =========================//
		IFocus _focusMotor = null;
		public IFocus FocusMotor { get { return _focusMotor; } }

		public bool IsConnectionOK { get; set; }

		//===========================  CONSTRUCTORS  ==============================//
		public FocusControl(IInstrumentControl theCtl, InstrumentData instrumentData)
			: base("Focus Motor Control", theCtl, instrumentData)
        {
			if (InstrumentControl.SystemConfig.Focus.IsSimulated)
			{
				_focusMotor = new SimulatedFocus(this);
			}
			else
			{
				_focusMotor = new DmcmMotor(this);
			}
			// Module data is applied to whichever implementation was chosen, before any command
			// can reach it.
			_focusMotor.SetModuleData(theCtl.SystemConfig.Focus);

			CreateDelegates();
			IsConnectionOK = false;
		}

		public override void CreateDelegates()
		{
			command_dictionary.Add(CommandType.CT_OPEN_FS, OnDoverOpen);
			command_dictionary.Add(CommandType.CT_CLOSE_FS, OnDoverClose);
            command_dictionary.Add(CommandType.CT_HOME_FS, OnDoverHome);
			command_dictionary.Add(CommandType.CT_MOVE_FS, OnDoverMove);

            command_dictionary.Add(CommandType.CT_ENABLE_FS_MOTOR, OnDoverEnable);
			command_dictionary.Add(CommandType.CT_DISABLE_FS_MOTOR, OnDoverDisable);
		}

		private CommandMessage OnDoverOpen(CommandMessage cmd)
        {
			// The port name passed in is the motor's own current COMPort, so opening reuses
			// whatever port the motor already holds.
			bool wasSuccessful = DoverOpenCOMPort(_focusMotor.COMPort);
			return new CommandMessage(CommandType.CT_OPEN_FS_COMPLETE,
				wasSuccessful ? StatusCode.COMPLETED_OK : StatusCode.API_OTHER);
		}

        private CommandMessage OnDoverClose(CommandMessage cmd)
		{
			bool wasSuccessful = _focusMotor.Close();
			return new CommandMessage(CommandType.CT_CLOSE_FS_COMPLETE,
				wasSuccessful ? StatusCode.COMPLETED_OK : StatusCode.API_OTHER);
		}

        private CommandMessage OnDoverHome(CommandMessage cmd)
		{
			bool wasSuccessful = _focusMotor.Home();
			return new CommandMessage(CommandType.CT_HOME_FS_COMPLETE,
				wasSuccessful ? StatusCode.COMPLETED_OK : StatusCode.API_OTHER);
		}

        private CommandMessage OnDoverMove(CommandMessage cmd)
		{
			bool wasSuccessful = false;
			StatusCode statusCode = StatusCode.API_OTHER;
			float speed = 0f;
			float move_distance = 0f;
			float tempValue;
			MovementType movement_type = MovementType.Absolute;
			bool valid = false;

			// Speed is optional: if it is absent or fails to parse, speed stays 0, and the motor's
			// current Speed is left unchanged further down.
			if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.MovementSpeed]))
			{
				if (float.TryParse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.MovementSpeed]], NumberStyles.Any,
					CultureInfo.InvariantCulture, out tempValue))
				{
					speed = tempValue;
				}
			}

			// Only a target that parses sets valid, so "12.5" gives 12.5, while a missing or
			// unparseable value such as "abc" ends in the missing-parameter exception below.
			if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.MovementTargetPosition]))
			{
				if (float.TryParse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.MovementTargetPosition]], NumberStyles.Any,
					CultureInfo.InvariantCulture, out tempValue))
				{
					move_distance = tempValue;
					valid = true;
				}
			}

			// Without this key the move is Absolute; an unknown name makes Enum.Parse throw,
			// because no case-insensitive flag is passed.
			if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.MovementType]))
			{
				movement_type = (MovementType)Enum.Parse(typeof(MovementType),
					cmd.CommandParams[ApiConstants.apiKeys[ParamsId.MovementType]]);
			}

			// Any nonzero speed, negative included, is written to the motor before moving; both
			// branches then pick the same move call.
			if (valid && speed != 0f)
			{
				_focusMotor.Speed = speed;

				if (movement_type == MovementType.Absolute)
				{
					// Move treats the value as an absolute position and MoveBy as a relative
					// delta; both block until the move completes, and the float widens to double.
					wasSuccessful = _focusMotor.Move(move_distance, FocusStageWaitType.UNTIL_COMPLETED);
				}
				else
				{
					wasSuccessful = _focusMotor.MoveBy(move_distance, FocusStageWaitType.UNTIL_COMPLETED);
				}
			}
			else if (valid)
			{
				if (movement_type == MovementType.Absolute)
				{
					wasSuccessful = _focusMotor.Move(move_distance, FocusStageWaitType.UNTIL_COMPLETED);
				}
				else
				{
					wasSuccessful = _focusMotor.MoveBy(move_distance, FocusStageWaitType.UNTIL_COMPLETED);
				}
			}
            else
            {
				// A missing target surfaces as an exception rather than as an API_OTHER status
				// reply.
				throw new BranoTroException(SolmetoErrorCodes.SPC_MISSING_PARAM, "Missing move position", null);
            }

			if (wasSuccessful)
			{
				statusCode = StatusCode.COMPLETED_OK;
			}

			return new CommandMessage(CommandType.CT_MOVE_FS_COMPLETE, statusCode);
		}

        private CommandMessage OnDoverEnable(CommandMessage cmd)
        {
			StatusCode statusCode = StatusCode.API_OTHER;

			if (_focusMotor.EnableStage(true))
				statusCode = StatusCode.COMPLETED_OK;

			return new CommandMessage(CommandType.CT_ENABLE_FS_MOTOR_COMPLETE, statusCode);
		}

        private CommandMessage OnDoverDisable(CommandMessage cmd)
        {
			StatusCode statusCode = StatusCode.API_OTHER;

			if (_focusMotor.EnableStage(false))
				statusCode = StatusCode.COMPLETED_OK;

			return new CommandMessage(CommandType.CT_DISABLE_FS_MOTOR_COMPLETE, statusCode);
		}

		//=======================  MOTOR INITIALIZATION  ==========================//
		private bool DoverOpenCOMPort(string comPortName)
		{
			bool success = false;

			_focusMotor.COMPort = comPortName;

			// A motor that is already initialized is not initialized again; otherwise Initialize's
			// result decides the connection state.
			IsConnectionOK = _focusMotor.IsInitialized;
			if (!IsConnectionOK)
				IsConnectionOK = _focusMotor.Initialize();

			if (IsConnectionOK)
				success = true;

			return success;
		}
    }
}
