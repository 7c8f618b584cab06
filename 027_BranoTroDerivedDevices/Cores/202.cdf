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
    "IncubationTemperatures": []
  }
}
