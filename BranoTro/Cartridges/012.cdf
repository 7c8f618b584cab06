{
  "CartridgeParameterType": "EOS-4",
  "CartridgeType": "012",
  "BarcodeFormat": "########",
  "Name": "EOS-4 Cartridge",
  "Description": "Four separation channels",
  "CartridgeReuse": false,
  "LaneReuse": false,
  "SeparationChannels": [
    { "Channel": 1, "SplitterLength": 1.0, "SeparationChannel": { "Origin": { "X": 0.0, "Y": 0.0, "Z": 0.0 }, "XSize": 9.5, "YSize": 0.24, "ZSize": 0.1 }, "ImagingCenterLine": { "A": { "X": 0.0, "Y": 0.12, "Z": 0.0 }, "B": { "X": 9.5, "Y": 0.12, "Z": 0.0 } } },
    { "Channel": 2, "SplitterLength": 1.0, "SeparationChannel": { "Origin": { "X": 0.0, "Y": 3.5, "Z": 0.0 }, "XSize": 9.5, "YSize": 0.24, "ZSize": 0.1 }, "ImagingCenterLine": { "A": { "X": 0.0, "Y": 3.62, "Z": 0.0 }, "B": { "X": 9.5, "Y": 3.62, "Z": 0.0 } } },
    { "Channel": 3, "SplitterLength": 1.0, "SeparationChannel": { "Origin": { "X": 0.0, "Y": 7.0, "Z": 0.0 }, "XSize": 9.5, "YSize": 0.24, "ZSize": 0.1 }, "ImagingCenterLine": { "A": { "X": 0.0, "Y": 7.12, "Z": 0.0 }, "B": { "X": 9.5, "Y": 7.12, "Z": 0.0 } } },
    { "Channel": 4, "SplitterLength": 1.0, "SeparationChannel": { "Origin": { "X": 0.0, "Y": 10.5, "Z": 0.0 }, "XSize": 9.5, "YSize": 0.24, "ZSize": 0.1 }, "ImagingCenterLine": { "A": { "X": 0.0, "Y": 10.62, "Z": 0.0 }, "B": { "X": 9.5, "Y": 10.62, "Z": 0.0 } } }
  ]
}
