{
  "CartridgeParameterType": "EOS-4",
  "CartridgeType": "012",
  "BarcodeFormat": "########",
  "Name": "EOS-4 Cartridge",
  "Description": "Four separation channels",
  "CartridgeReuse": false,
  "LaneReuse": false,
  "SeparationChannels": [
    { "Channel": 1 },
    { "Channel": 2 },
    { "Channel": 3 },
    { "Channel": 4 }
  ]
}
