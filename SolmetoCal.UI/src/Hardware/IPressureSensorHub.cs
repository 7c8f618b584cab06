/*
 * Declares a sensor hub on a numbered COM port: initialize, read per sensor ID, fetch or clear
 * offsets, close.
 */
using System.Collections.Generic;


namespace SolmetoCal.UI.Hardware
{
    public interface IPressureSensorHub
    {
        int COMPortNumber { get; set; }
        Dictionary<int, double> OffsetValues { get; }

        void Close();

        double GetSensorValue(int sensorId);
        bool Initialize();
        bool GetOffsetValues();
        void ClearOffsets();
    }
}
