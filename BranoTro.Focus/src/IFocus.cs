/*
 * Defines the focus-stage contract that FocusControl drives through SimulatedFocus or DmcmMotor:
 * connection state and port, position and motion settings, recipe limits, and motion and enable
 * calls that report success as a bool.
 */
using System;
using BrineTo.DataModel;

namespace BranoTro.Focus
{
	public interface IFocus : IDeviceInfo
	{
		//==========================  Properties  ==============================//
		bool IsInitialized { get; }

		String COMPort { get; set; }

		double CurrPosition { get; }
		double Speed { get; set; }
		double Acceleration { get; set; }

		double NominalFocus { get; set; }

		//recipe upper and lower limit
		double UpperLimit { get; }

		double LowerLimit { get; }

		//====================================//

		void SetModuleData(FocusModuleData moduleData);
		bool Initialize();
		bool Close();
		bool Home();
		/// <summary>
		/// Every motion call defaults to waiting until completion; FocusControl calls Move for
		/// absolute moves and MoveBy for relative ones.
		/// </summary>
		bool MoveToFocus(FocusStageWaitType wait_type = FocusStageWaitType.UNTIL_COMPLETED);
		bool Move(double pos, FocusStageWaitType wait_type = FocusStageWaitType.UNTIL_COMPLETED);
		bool MoveBy(double delta, FocusStageWaitType wait_type = FocusStageWaitType.UNTIL_COMPLETED);
		bool EnableStage(bool enable);
		bool IsBusy();
	}
}
