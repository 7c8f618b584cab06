/*
 * Gathers the settings used when running in simulation: four named delays, the digital I/O port
 * and line for the cartridge and door signals, a core type, an experiment path, ambient and
 * initial object temperatures, and the info file paths for simulated camera images.
 * InitWithDefault fills these in and creates a new SimulatedCameraImage whose three info files
 * point at one fixed image set.
 */
using System;

using BranoTro.Common;
using Newtonsoft.Json;

namespace BrineTo.DataModel
{
    [Serializable]
    public class SimulationData : ModuleData
    {
        public int SimulatedDelayShort { get; set; }
        public int SimulatedDelayFast { get; set; }
        public int SimulatedDelayNormal { get; set; }
        public int SimulatedDelayLong { get; set; }
        public int CartridgeDIOPort { get; set; }
        public int CartridgeDIOLine { get; set; }
        public int DoorDIOPort { get; set; }
        public int DoorDIOLine { get; set; }
        public int SimulatedCoreType { get; set; } = 202;   // default core type

        public string SimulationExperimentPath { get; set; }
        public double SimulatedAmbientTemperature { get; set; } = 22;  // Celsius
        /// <summary>
        /// The initializers give 22 and 24 °C, while InitWithDefault sets 22 and 25, so the object
        /// temperature depends on whether defaults were applied.
        /// </summary>
        public double SimulatedInitialObjectTemperature { get; set; } = 24;  // Celsius

        public SimulatedCameraImage SimulatedCameraImagePaths { get; set; }

        public SimulationData() 
        {
            ModuleName = "Simulation";
        }

        public override void InitWithDefault()
        {
            CartridgeDIOPort = 0;
            CartridgeDIOLine = 0;
            DoorDIOPort = 0;
            DoorDIOLine = 2;

            SimulatedDelayShort = 10;      // in ms
            SimulatedDelayFast = 500;      // in ms
            SimulatedDelayNormal = 1000;   // in ms
            SimulatedDelayLong = 5000;     // in ms
            
            SimulatedCoreType = 202;
            SimulatedAmbientTemperature = 22;
            SimulatedInitialObjectTemperature = 25;
            SimulatedCameraImagePaths = new SimulatedCameraImage();
            SimulatedCameraImagePaths.PreScanInfoFilename = @"C:\SimulationImages\Set5\PreScan\FileInfoV2.txt";
            SimulatedCameraImagePaths.FullScanInfoFilename = @"C:\SimulationImages\Set5\FullScan\FileInfoV2.txt";
            SimulatedCameraImagePaths.SampleFlowScanInfoFilename = @"C:\SimulationImages\Set5\SampleFlowScan\FileInfoV2.txt";

        }
    }
}
