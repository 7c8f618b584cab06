/*
 * Stores the limits for the pump connections test: an on-pressure range, a minimum off pressure
 * and a map from outlet name to an int sensor value. TestType is fixed. The constructor keeps the
 * given dictionary object itself, and FormatLimitForDisplay prints only the two pressure limits,
 * not the map.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Text;
using SolmetoCal.DataModel.Results;

namespace SolmetoCal.DataModel.Limits
{
    public class PumpConnectionsTestLimits : TestLimitBase, ISolmetoCalLimit
    {
        public SolmetoCalTestType TestType => SolmetoCalTestType.PumpConnectionsTest;

        public double OutletOffLimit { get; set; }

        public BoundLimitDoubleSided<double> TargetPressure { get; set; }

        public Dictionary<string, int> OutletToSensorMapping { get; set; }

        public PumpConnectionsTestLimits(double outletOffLimit, BoundLimitDoubleSided<double> targetPressure, Dictionary<string, int> mapping)
        {
            OutletOffLimit = outletOffLimit;
            TargetPressure = targetPressure;
            OutletToSensorMapping = mapping;
        }

        public string FormatLimitForDisplay()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"On Pressure Range (kPa): [{TargetPressure.LowerLimit}, {TargetPressure.UpperLimit}]");
            sb.AppendLine($"Min Off Pressure: {OutletOffLimit}");
            // Join over one StringBuilder returns its text as is.
            return string.Join(Environment.NewLine, sb);
        }
    }
}
