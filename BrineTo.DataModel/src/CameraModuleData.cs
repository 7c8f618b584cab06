/*
 * Chooses camera capture settings by driver. CameraSoftwareDriver names the active driver and
 * CameraSettings holds one entry per driver. The lookup and size getters pick the entry whose
 * driver name matches, ignoring case. The defaults supply two entries that differ only in driver
 * name and image height.
 */
using System;
using System.Collections.Generic;

namespace BrineTo.DataModel
{
    public class CameraModuleData : ModuleData
    {
        public string CameraSoftwareDriver { get; set; }     // lanlevan / pylon

        public List<SolmetoCameraCaptureSettings> CameraSettings { get; set; }

        public CameraModuleData()
        {
            ModuleName = "CameraModule";
        }

        public override void InitWithDefault()
        {
            CameraSoftwareDriver = "lanlevan";
            // Each default entry's driver name must equal a value CameraSoftwareDriver can take,
            // apart from case, or the lookup finds nothing.
            CameraSettings = new List<SolmetoCameraCaptureSettings>();

            // lanlevan settings
            SolmetoCameraCaptureSettings setting = new SolmetoCameraCaptureSettings();
            setting.CameraSoftwareDriver = "lanlevan";
            setting.ExposureTime = 30; // ms
            setting.Gain = 1.0f;
            setting.Gamma = 1.0f;
            setting.GrabbingElapsedMilliseconds = 1000; // ms
            setting.ImageWidth = 4096;
            setting.ImageHeight = 2160;
            setting.PixelType = CameraPixelType.Mono16;
            CameraSettings.Add(setting);
            
            // pylon settings
            setting = new SolmetoCameraCaptureSettings();
            setting.CameraSoftwareDriver = "pylon";
            setting.ExposureTime = 30; // ms
            setting.Gain = 1.0f;
            setting.Gamma = 1.0f;
            setting.GrabbingElapsedMilliseconds = 1000; // ms
            setting.ImageWidth = 4096;
            setting.ImageHeight = 2168;
            setting.PixelType = CameraPixelType.Mono16;
            CameraSettings.Add(setting);
            
        }

        public SolmetoCameraCaptureSettings GetSolmetoCameraCaptureSettings()
        {
            // Returns null when the list is null or no entry matches; if several match, List.Find
            // returns the first.
            return this.CameraSettings?.Find(x => x.CameraSoftwareDriver.ToLower() == CameraSoftwareDriver.ToLower());
        }


        /// <summary>
        /// Falls back to 0 when no settings entry matches the active driver, so callers get 0
        /// instead of an exception; GetImageHeight works the same way.
        /// </summary>
        public int GetImageWidth()
        {
            SolmetoCameraCaptureSettings cameraCaptureSettings = GetSolmetoCameraCaptureSettings();
            if (cameraCaptureSettings != null) return cameraCaptureSettings.ImageWidth;
            else return 0;
        }

        public int GetImageHeight()
        {
            SolmetoCameraCaptureSettings cameraCaptureSettings = GetSolmetoCameraCaptureSettings();
            if (cameraCaptureSettings != null) return cameraCaptureSettings.ImageHeight;
            else return 0;
        }
    }
}
