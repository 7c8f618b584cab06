/*
 * Keeps the settings for three imaging modes, one bright-field and two fluorescence, each with
 * wavelengths, light name, exposure limits, pixel resolution and offsets. InitWithDefault builds
 * all three from fixed values, and UpdateWithDefault replaces values still at 0, int.MaxValue or
 * null with those same defaults; every method here reads the three modes without null checks, so
 * they must be set first. The lookups search bright-field, then the first and then the second
 * fluorescence mode. Two helpers derive the pixel resolution and whether both fluorescence modes
 * carry a uniformity calibration.
 */
using System;
using BranoTro.Common;

namespace BrineTo.DataModel
	{
    [Serializable]
    public class ImagingModuleData : ModuleData
    {
        public ImagingModuleData()
        {
            ModuleName = "ImageModule";
        }

        public ImagingModeEx BrightField { get; set; }
        public ImagingModeEx Fluorescence1 { get; set; }
        public ImagingModeEx Fluorescence2 { get; set; }

        public override void InitWithDefault()
        {
            // The LightName values Green, Blue and Yellow match the light names that
            // LightSourceModuleData.InitWithDefault creates, which is what lets
            // GetImageMode(string) pair a light with its mode. Bright-field sets its crosstalk
            // flag directly to false, while each fluorescence mode asks ImagingMode for the
            // default of its own mode name.
            BrightField = new ImagingModeEx
            {
                Name = ImagingModeName.Brightfield,
                DetectionWavelength = 520,
                LightWavelength = 530,
                LightName = "Green",
                IsFluorescence = false,
                StainUsingThisImagingModeMayIntroduceCrosstalkToOtherImagingModes = false,
                DefaultExposureTime = 50,
                NominalExposureTime = 50,
                MaxExposureTime = 10000,
                PixelResolution = new Point2D(0.00172, 0.00172),
                BottomImagingOffset = new Point2D(0, 0),
                BottomFocusOffset = 0,
                PeriscopeImagingOffset = new Point2D(0, 0),
                PeriscopeFocusOffset = 0
            };

            Fluorescence1 = new ImagingModeEx
            {
                Name = ImagingModeName.GreenFluorescence,
                DetectionWavelength = 523,
                LightWavelength = 470,
                LightName = "Blue",
                IsFluorescence = true,
                StainUsingThisImagingModeMayIntroduceCrosstalkToOtherImagingModes = ImagingMode.GetDefaultStainUsingThisImagingModeMayIntroduceCrosstalkToOtherImagingModes(ImagingModeName.GreenFluorescence),
                DefaultExposureTime = 5000,
                NominalExposureTime = 500,
                MaxExposureTime = 10000000,
                PixelResolution = new Point2D(0.00172, 0.00172),
                BottomImagingOffset = new Point2D(0, 0),
                BottomFocusOffset = 0,
                PeriscopeImagingOffset = new Point2D(0, 0),
                PeriscopeFocusOffset = 0
            };

            Fluorescence2 = new ImagingModeEx
            {
                Name = ImagingModeName.RedFluorescence,
                DetectionWavelength = 634,
                LightWavelength = 567,
                LightName = "Yellow",
                IsFluorescence = true,
                StainUsingThisImagingModeMayIntroduceCrosstalkToOtherImagingModes = ImagingMode.GetDefaultStainUsingThisImagingModeMayIntroduceCrosstalkToOtherImagingModes(ImagingModeName.RedFluorescence),
                DefaultExposureTime = 50000,
                NominalExposureTime = 5000,
                MaxExposureTime = 10000000,
                PixelResolution = new Point2D(0.00172, 0.00172),
                BottomImagingOffset = new Point2D(0, 0),
                BottomFocusOffset = 0,
                PeriscopeImagingOffset = new Point2D(0, 0),
                PeriscopeFocusOffset = 0
            };
        }

        /// <summary>
        /// To make the system backward compatible
        /// </summary>
        public override void UpdateWithDefault()
        {
            // A NominalExposureTime of 0 is read as unset and gets the same value InitWithDefault
            // uses (50, 500 or 5000); any other value is kept as it is.
            if (BrightField.NominalExposureTime == 0)
            {
                BrightField.NominalExposureTime = 50;
            }

            if (Fluorescence1.NominalExposureTime == 0)
            {
                Fluorescence1.NominalExposureTime = 500;
            }

            if (Fluorescence2.NominalExposureTime == 0)
            {
                Fluorescence2.NominalExposureTime = 5000;
            }

            // int.MaxValue plays the same unset role for MaxExposureTime and is replaced by 10000
            // or 10000000, as in InitWithDefault.
            if (BrightField.MaxExposureTime == int.MaxValue)
            {
                BrightField.MaxExposureTime = 10000;
            }

            if (Fluorescence1.MaxExposureTime == int.MaxValue)
            {
                Fluorescence1.MaxExposureTime = 10000000;
            }

            if (Fluorescence2.MaxExposureTime == int.MaxValue)
            {
                Fluorescence2.MaxExposureTime = 10000000;
            }

            // Only the fluorescence modes get a crosstalk default here, so a bright-field flag
            // left null stays null. The lookup uses each mode's current Name, so a mode holding a
            // different name gets the default for that name.
            if (!Fluorescence1.StainUsingThisImagingModeMayIntroduceCrosstalkToOtherImagingModes.HasValue)
            {
                Fluorescence1.StainUsingThisImagingModeMayIntroduceCrosstalkToOtherImagingModes = ImagingMode.GetDefaultStainUsingThisImagingModeMayIntroduceCrosstalkToOtherImagingModes(Fluorescence1.Name);
            }

            if (!Fluorescence2.StainUsingThisImagingModeMayIntroduceCrosstalkToOtherImagingModes.HasValue)
            {
                Fluorescence2.StainUsingThisImagingModeMayIntroduceCrosstalkToOtherImagingModes = ImagingMode.GetDefaultStainUsingThisImagingModeMayIntroduceCrosstalkToOtherImagingModes(Fluorescence2.Name);
            }
        }

        /// <summary>
        /// Returns the first mode in Brightfield, GreenFluorescence, RedFluorescence order whose LightName matches exactly
        /// (case-sensitive), or null.
        /// </summary>
        public ImagingModeEx GetImageMode(string lightName)
        {
            if (BrightField.LightName == lightName)
                return BrightField;
            if (Fluorescence1.LightName == lightName)
                return Fluorescence1;
            if (Fluorescence2.LightName == lightName)
                return Fluorescence2;

            return null;
        }

        /// <summary>
        /// Uses the same fixed search order as the light-name overload: if two modes share a name
        /// the earlier one wins, and no match gives null.
        /// </summary>
        public ImagingModeEx GetImageMode(ImagingModeName modeName)
        {
            if (BrightField.Name == modeName)
                return BrightField;
            if (Fluorescence1.Name == modeName)
                return Fluorescence1;
            if (Fluorescence2.Name == modeName)
                return Fluorescence2;

            return null;
        }

        /// <summary>
        /// Only the X component of the bright-field resolution is read. When it is exactly 0 the
        /// method falls back to 0.00172, the same value InitWithDefault writes, so a zeroed
        /// resolution still yields that default scale.
        /// </summary>
        public double GetPixelResolution()
        {
            if (BrightField.PixelResolution.X != 0)
            {
                return BrightField.PixelResolution.X;
            }
            else
            {
                return 0.00172; // default resolution
            }
        }

        public bool IsIlluminationUniformityCalibrated()
        {
            // The casts to object make both tests plain reference null checks, so no == overload
            // on the uniformity type takes part. A null Correction, FlatFieldCorrection or
            // ComponentUniformity in either fluorescence mode means not calibrated.
            if ((object)Fluorescence1.Correction?.FlatFieldCorrection?.ComponentUniformity == null ||
                (object)Fluorescence2.Correction?.FlatFieldCorrection?.ComponentUniformity == null)
            {
                return false;
            }

            // Both fluorescence sensitivities must be strictly positive; for example, 0.8 and 0
            // gives false. Bright-field is never checked.
            return Fluorescence1.Correction.FlatFieldCorrection.ComponentUniformity.Sensitivity > 0 &&
                   Fluorescence2.Correction.FlatFieldCorrection.ComponentUniformity.Sensitivity > 0;
        }
    }
}
