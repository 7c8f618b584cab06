{
  "Name": "BranoTro EOS-4-Core",
  "CoreType": "202",
  "CanBeCalibrated": false,
  "Clampable": false,
  "CompatibleCartridges": [ "012", "013", "912" ],
  "InstrumentReferencePosition": { "X": 3.34, "Y": -32.729, "Z": -39.0 },
  "MagnetSpacing": 3.5,
  "SafeYPosition": 25.0,
  "SafeZones": [
    { "Condition": "Any", "IsDeviceCoordinate": true, "Origin": { "X": 0.0, "Y": 0.0, "Z": 0.0 }, "XSize": 110.0, "YSize": 1.0, "ZSize": 85.0 },
    { "Condition": "Unclamped", "IsDeviceCoordinate": true, "Origin": { "X": 30.0, "Y": 0.0, "Z": 0.0 }, "XSize": 80.0, "YSize": 13.0, "ZSize": 85.0 },
    { "Condition": "Clamped", "IsDeviceCoordinate": true, "Origin": { "X": 30.0, "Y": 0.0, "Z": 0.0 }, "XSize": 80.0, "YSize": 29.0, "ZSize": 85.0 }
  ],
  "MagnetCenterPositionsInZ": [ 39.0, 13.0, -13.0, -39.0 ],
  "FiducialDetectionLightSource": "Blue",
  "FiducialDetectionExposureTime": 200000.0,
  "NotchDetectionLightSource": "Green",
  "NotchDetectionExposureTime": 100.0,
  "ThermalControlUnit": {
    "HasThermalControl": true,
    "MainControlDevice": { "Address": 2, "Channels": [ 1, 2 ] },
    "IncubationTemperatures": [
      {
        "ProtocolTemperature": "T10C",
        "RequireControl": false,
        "ControlProtocol": {
          "Version": "1.0",
          "Name": "Incubation at 10",
          "NumberOfCycles": 1,
          "ThermalSteps": [
            {
              "Name": "Cool to 10",
              "Tag": "Transition",
              "DeviceID": "Main",
              "ControlChannels": [ 1, 2 ],
              "ControlTemperatures": [ 10.0, 10.0 ],
              "ReadyRanges": [ { "Start": 9.5, "End": 10.5 }, { "Start": 9.5, "End": 10.5 } ],
              "AllowableDeviationRanges": [ { "Start": 9.0, "End": 11.0 }, { "Start": 9.0, "End": 11.0 } ],
              "FanOnSchedule": 4,
              "MaximumWaitForReadyDuration": 600,
              "HoldDurationAfterReady": 0,
              "ThermalReadyWhenStepComplete": true,
              "StopProtocolIfStepFailed": true
            }
          ]
        }
      }
    ]
  }
}
