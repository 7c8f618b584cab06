/*
 * Defines identifier objects for instruments and cores that build display names, and result
 * records for core, fiducial, periscope, bottom and instrument-origin calibrations. Identifiers
 * and results are set through constructors, and the [JsonProperty] attributes let Newtonsoft.Json
 * read and write the properties, including those with private setters. Classes with a
 * parameterless constructor can be created empty by the serializer and then filled property by
 * property. The two core result classes have no parameterless constructor, so they must be built
 * through their parameterized one.
 */
using System;
using System.Collections.Generic;
using BranoTro.Common;
using BrineTo.DataModel;
using Newtonsoft.Json;

namespace SolmetoCal.DataModel
{
    public class InstrumentDto
    {
        public string Name { get; }
        public string SerialNumber { get; }

        /// <summary>
        /// Joins name and serial with one space when both are non-empty, falls back to the serial
        /// alone, and otherwise returns the name with null turned into an empty string; for
        /// example, name Probe with serial 12 gives "Probe 12", and an empty name with serial 12
        /// gives "12".
        /// </summary>
        public string DisplayName
        {
            get
            {
                if (SerialNumber != string.Empty && Name != string.Empty)
                {
                    return Name + " " + SerialNumber;
                }
                if (SerialNumber != string.Empty)
                {
                    return (SerialNumber ?? "");
                }
                return (Name ?? "");
            }
        }
        public InstrumentDto(string name, string serialNumber)
        {
            Name = name;
            SerialNumber = serialNumber;

        }
    }
    /// <summary>
    /// Holds a core's own serial together with the serial of the instrument it was created for; its
    /// display name is just the core serial.
    /// </summary>
    public class CoreDto
    {
        public string SerialNumber { get; }
        public string InstrumentSN { get; }
        public string DisplayName
        {
            get
            {
                return SerialNumber;
            }
        }
        public CoreDto(string instrumentSN, string serialNumber)
        {
            InstrumentSN = instrumentSN;
            SerialNumber = serialNumber;
        }
    }

    public class CoreCalibrationResultsData
    {
        [JsonProperty]
        public double PixelResolution { get; set; }
        [JsonProperty]
        public DateTimeOffset? CalibrationTime { get; private set; }
        [JsonProperty]
        public List<DetectedFiducial> DetectedFiducials { get; private set; }
        [JsonProperty]
        public List<DetectedMagnetNotchPair> DetectedMagnetNotchPairs { get; private set; }

        /// <summary>
        /// Stores the given lists by reference, so later changes the caller makes to them show up
        /// in this object and in its serialized form.
        /// </summary>
        public CoreCalibrationResultsData(double PixRes, DateTimeOffset? CalTime, List<DetectedFiducial> detectedFiducials, List<DetectedMagnetNotchPair> detectedMagnetNotchPairs)
        {
            PixelResolution = PixRes;
            CalibrationTime = CalTime;
            DetectedFiducials = detectedFiducials;
            DetectedMagnetNotchPairs = detectedMagnetNotchPairs;
        }
    }
    public class CoreCalibrationFiducialsResultsData
    {
        /// <summary>
        /// JsonProperty sets no name here, so the JSON key is the property name as written and
        /// stays lower-case as angleXZ.
        /// </summary>
        [JsonProperty]
        public double angleXZ { get; set; }

        [JsonProperty]
        public List<DetectedFiducial> DetectedFiducials { get; private set; }

        [JsonProperty]
        public double TransformError { get; set; }

        [JsonProperty]
        public double Tilt { get; set; }

        [JsonProperty]
        public double ScanlineDeviation { get; set; }

        public CoreCalibrationFiducialsResultsData(List<DetectedFiducial> detectedFiducials, double angle, double error, double tilt, double deviation)
        {
            DetectedFiducials = detectedFiducials;
            angleXZ = angle;
            TransformError = error;
            Tilt = tilt;
            ScanlineDeviation = deviation;
        }
    }
    public class PeriscopeCalibrationResultsData
    {
        [JsonProperty]
        public DateTimeOffset? CalibrationTime { get; private set; }
        /// <summary>
        /// Unlike the core results, pixel resolution here has a private setter, so after
        /// construction only the serializer can change it.
        /// </summary>
        [JsonProperty]
        public double PixelResolution { get; private set; }

        [JsonProperty]
        public Point2D DetectedImagingOffset { get; private set; }

        [JsonProperty]
        public double DetectedExposureTime { get; private set; }

        [JsonProperty]
        public double DetectedFocus { get; private set; }
        public PeriscopeCalibrationResultsData(DateTimeOffset? CalTime, double PixelRes, Point2D ImagingOffset, double ExpTime, double Focus)
        {
            CalibrationTime = CalTime;

            PixelResolution = PixelRes;
            DetectedImagingOffset = ImagingOffset;
            DetectedExposureTime = ExpTime;
            DetectedFocus = Focus;
        }
        /// <summary>
        /// Leaves the calibration time null and the numeric results at zero; the serializer uses
        /// this constructor and then sets each property through its private setter.
        /// </summary>
        public PeriscopeCalibrationResultsData() { }
    }

    public class BottomCalibrationResultsData
    {
        [JsonProperty]
        public DateTimeOffset? CalibrationTime { get; private set; }

        [JsonProperty]
        public Point2D DetectedImagingOffset { get; private set; }

        [JsonProperty]
        public double DetectedExposureTime { get; private set; }

        [JsonProperty]
        public double DetectedFocus { get; private set; }
        public BottomCalibrationResultsData(DateTimeOffset? CalTime, Point2D ImagingOffset, double ExpTime, double Focus)
        {
            CalibrationTime = CalTime;
            DetectedImagingOffset = ImagingOffset;
            DetectedExposureTime = ExpTime;
            DetectedFocus = Focus;
        }
        public BottomCalibrationResultsData() { }
    }
    public class InstrumentOriginCalibrationResultsData
    {
        [JsonProperty]
        public DateTimeOffset? CalibrationTime { get; private set; }

        [JsonProperty]
        public Point2D DetectedImagingOffset { get; private set; }

        [JsonProperty]
        public double DetectedExposureTime { get; private set; }

        [JsonProperty]
        public double DetectedFocus { get; private set; }

        /// <summary>
        /// Carries two 3D points, the position detected during calibration and the origin fiducial
        /// position, both stored exactly as passed to the constructor.
        /// </summary>
        [JsonProperty]
        public Point3D DetectedPositionXYZ { get; private set; }

        [JsonProperty]
        public Point3D OriginFiducialPosition { get; private set; }

        public InstrumentOriginCalibrationResultsData(DateTimeOffset? CalTime, Point2D ImagingOffset, double ExpTime, double Focus, Point3D xyz, Point3D originFiducialPosition)
        {
            CalibrationTime = CalTime;
            DetectedImagingOffset = ImagingOffset;
            DetectedExposureTime = ExpTime;
            DetectedFocus = Focus;
            DetectedPositionXYZ = xyz;
            OriginFiducialPosition = originFiducialPosition;
        }
        public InstrumentOriginCalibrationResultsData() { }
    }
}
