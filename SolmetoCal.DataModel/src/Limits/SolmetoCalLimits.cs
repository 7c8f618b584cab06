/*
 * Builds pass/fail limit objects for each calibration or self-test type from the running
 * configuration held by RunningConfigManager. The constructor captures that running configuration
 * and records the software version and whether the page-parameter checksum verifies. Both values
 * are exposed as JSON-serializable properties. GetLimits and GetLimitsWithoutTask both delegate to
 * ReadLimits. ReadLimits maps the test type to a named item under "PageParameters", reads named
 * parameter strings from it, converts them to numbers or file paths, and wraps them in a
 * type-specific limit object. Unlisted test types, and some cases whose inputs are absent or
 * unreadable, yield null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BranoTro.Common.OS;
using Newtonsoft.Json;
using SolmetoCal.DataModel.Repositories;
using SolmetoCal.DataModel.Results;

namespace SolmetoCal.DataModel.Limits
{
    /// <summary>
    /// Provides access to all limits available in the SolmetoCal config file.
    /// </summary>
    public class SolmetoCalLimits : ISolmetoCalLimits
    {
        /// <summary>
        /// Captured once in the constructor, and every ReadLimits call queries its configuration
        /// list rather than asking RunningConfigManager again. Only the brightness and
        /// origin-calibration cases tolerate a null value here. The other cases dereference it
        /// directly and would throw NullReferenceException.
        /// </summary>
        private gartatro _running;

        /// <summary>
        /// JsonProperty lets Json.NET populate this property through the private setter when
        /// deserializing. It stays empty when the configuration has no version parameter.
        /// </summary>
        [JsonProperty]
        public string Version { get; private set; } = string.Empty;

        /// <summary>
        /// Set once at construction. ReadLimits never consults it, so the page parameters are still
        /// read when it is false.
        /// </summary>
        [JsonProperty]
        public bool ChecksumMatches { get; private set; }

        /// <summary>
        /// All three steps read RunningConfigManager's static members, and nothing here catches
        /// their exceptions, so any failure propagates out of the constructor.
        /// </summary>
        public SolmetoCalLimits()
        {
            _running = RunningConfigManager.GetRunning();

            // Config, SystemParameters and Software are dereferenced without null checks. Only the
            // final version parameter may be absent.
            gartatroConfigurationItemParameter version = RunningConfigManager.Config.SystemParameters.Software.Version;
            // When the parameter is missing, Version keeps its string.Empty initializer instead of
            // becoming null.
            if (version != null)
                Version = version.Value;

            // A snapshot taken at construction time; it is not refreshed on later limit reads.
            ChecksumMatches = RunningConfigManager.VerifyPageParametersChecksumMatches();
        }

        /// <summary>
        /// Loads the test limits for the given test type.
        /// </summary>
        /// <param name="testType">The test type to load limits for.</param>
        /// <returns>The loaded test limits.</returns>
        public Task<ISolmetoCalLimit> GetLimits(SolmetoCalTestType testType)
        {
            // ReadLimits runs synchronously on the caller's thread, and the returned task is
            // already completed. Any exception from ReadLimits is thrown directly from this call
            // rather than carried in a faulted task.
            return Task.FromResult(ReadLimits(testType));
        }

        /// <summary>
        /// Loads the test limits for the given test type.
        /// </summary>
        /// <param name="testType">The test type to load limits for.</param>
        /// <returns>The loaded test limits.</returns>
        public ISolmetoCalLimit GetLimitsWithoutTask(SolmetoCalTestType testType)
        {
            // Same lookup as GetLimits, returned directly. A null result means the type has no
            // case, or one of the TCM, blower fan or origin-calibration cases found nothing
            // usable.
            return ReadLimits(testType);
        }

        /// <summary>
        /// Reads test limits from the configuration file.
        /// </summary>
        /// <param name="testType">The type of test limits to read.</param>
        /// <returns>The test limits read from the configuration file.</returns>
        private ISolmetoCalLimit ReadLimits(SolmetoCalTestType testType)
        {
            // Stays null for any test type not listed below, since the switch has no default case.
            ISolmetoCalLimit limit = null;
            switch (testType)
            {
                // These tests need no configured values.
                case SolmetoCalTestType.LedStatus:
                case SolmetoCalTestType.DoorSensor:
                case SolmetoCalTestType.CartridgeSensor:
                case SolmetoCalTestType.Clamp:
                case SolmetoCalTestType.LCDBacklight:
                case SolmetoCalTestType.LCDResponsiveness:
                case SolmetoCalTestType.PerformanceQualificationTest:
                case SolmetoCalTestType.ChassisFan:
                {
                    // Built from the test type alone, so one limit class serves all eight listed
                    // types.
                    limit = new BooleanTestLimit(testType);
                    break;
                }
                case SolmetoCalTestType.ChannelScanlines:
                    // Also built without reading anything from the configuration here.
                    limit = new ChannelScanlinesTestLimits();
                    break;
                case SolmetoCalTestType.CoreMagnetCartridgeTest:
                {
                    // Selects items named "CoreMagnetCartridgeTest" first and then flattens their
                    // parameters. This gives the same list as the nested form used by the other
                    // cases. Materializing it once means the four lookups scan a list instead of
                    // re-walking the configuration.
                    var coreMagnetCartridgeTestItemParameters = _running.configuration
                        .Where(c => c.name == "PageParameters")
                        .SelectMany(c => c.item)
                        .Where(i => i.name == "CoreMagnetCartridgeTest")
                        .SelectMany(c => c.parameter)
                        .ToList();
                    // Four positional doubles: cartridge offset range start and end, then
                    // top-bottom magnet gap range start and end. Since every argument is a double,
                    // swapping two would compile and silently pair the wrong bounds.
                    limit = new CoreMagnetCartridgeTestLimits(
                        Convert.ToDouble(coreMagnetCartridgeTestItemParameters
                            .Where(p => p.name == "CartridgeOffsetRangeStart")
                            .FirstOrDefault()
                            .Value),
                        Convert.ToDouble(coreMagnetCartridgeTestItemParameters
                            .Where(p => p.name == "CartridgeOffsetRangeEnd")
                            .FirstOrDefault()
                            .Value),
                        Convert.ToDouble(coreMagnetCartridgeTestItemParameters
                            .Where(p => p.name == "TopBottomMagnetGapRangeStart")
                            .FirstOrDefault()
                            .Value),
                        Convert.ToDouble(coreMagnetCartridgeTestItemParameters
                            .Where(p => p.name == "TopBottomMagnetGapRangeEnd")
                            .FirstOrDefault()
                            .Value)
                    );
                    break;
                }
                // Shares the "CoreCalibration" item with the fiducials case below. Each case reads
                // different parameter names from it.
                case SolmetoCalTestType.CoreModuleCalibration:
                {
                    List<gartatroConfigurationItemParameter> coreModuleCalibrationItemParameters = _running.configuration
                        .Where(c => c.name == "PageParameters")
                        .SelectMany(c => c.item
                            .Where(i => i.name == "CoreCalibration")
                            .SelectMany(i => i.parameter))
                        .ToList();
                    // Five positional doubles in this order: maximum top-bottom Z difference,
                    // bottom magnet offset start and end, then magnet gap start and end.
                    limit = new CoreCalibrationTestLimits(
                        Convert.ToDouble(coreModuleCalibrationItemParameters.Where(p => p.name == "MaxTopBottomMagnetZDifference").FirstOrDefault().Value),
                        Convert.ToDouble(coreModuleCalibrationItemParameters.Where(p => p.name == "BottomMagnetOffsetRangeStart").FirstOrDefault().Value),
                        Convert.ToDouble(coreModuleCalibrationItemParameters.Where(p => p.name == "BottomMagnetOffsetRangeEnd").FirstOrDefault().Value),
                        Convert.ToDouble(coreModuleCalibrationItemParameters.Where(p => p.name == "TopBottomMagnetGapRangeStart").FirstOrDefault().Value),
                        Convert.ToDouble(coreModuleCalibrationItemParameters.Where(p => p.name == "TopBottomMagnetGapRangeEnd").FirstOrDefault().Value)
                    );
                    break;
                }
                case SolmetoCalTestType.CoreModuleCalibrationFiducials:
                {
                    // Same query as the calibration case above, repeated rather than shared.
                    List<gartatroConfigurationItemParameter> coreModuleCalibrationItemParameters = _running.configuration
                        .Where(c => c.name == "PageParameters")
                        .SelectMany(c => c.item
                            .Where(i => i.name == "CoreCalibration")
                            .SelectMany(i => i.parameter))
                        .ToList();
                    // The XZ orthogonality min and max are wrapped into one double-sided bound.
                    // The remaining three values are passed as plain doubles.
                    limit = new CoreOrthogonalityTestLimits(
                        new BoundLimitDoubleSided<double>(
                            Convert.ToDouble(coreModuleCalibrationItemParameters
                                .Where(p => p.name == "XZOrthoLimitMin")
                                .FirstOrDefault()
                                .Value),
                            Convert.ToDouble(coreModuleCalibrationItemParameters
                                .Where(p => p.name == "XZOrthoLimitMax")
                                .FirstOrDefault()
                                .Value)
                        ),
                        Convert.ToDouble(coreModuleCalibrationItemParameters.Where(p => p.name == "MaxTransformError").FirstOrDefault().Value),
                        Convert.ToDouble(coreModuleCalibrationItemParameters.Where(p => p.name == "MaxTilt").FirstOrDefault().Value),
                        Convert.ToDouble(coreModuleCalibrationItemParameters.Where(p => p.name == "MaxScanLineDeviation").FirstOrDefault().Value)
                    );
                    break;
                }
                // The three brightness uniformity tests share one path; only the configuration
                // item name differs.
                case SolmetoCalTestType.BrightfieldOpticalBrightnessUniformity:
                case SolmetoCalTestType.GreenFluorescenceOpticalBrightnessUniformity:
                case SolmetoCalTestType.RedFluorescenceOpticalBrightnessUniformity:
                {
                    // For example, GreenFluorescenceOpticalBrightnessUniformity sets colour to
                    // "GreenFluoro", so the item searched is "GreenFluoroBrightness". The inner
                    // switch covers exactly the three outer labels, so colour is never left empty
                    // here.
                    string colour = "";
                    switch(testType)
                    {
                        case SolmetoCalTestType.BrightfieldOpticalBrightnessUniformity:
                            colour = "Brightfield";
                            break;
                        case SolmetoCalTestType.GreenFluorescenceOpticalBrightnessUniformity:
                            colour = "GreenFluoro";
                            break;
                        case SolmetoCalTestType.RedFluorescenceOpticalBrightnessUniformity:
                            colour = "RedFluoro";
                            break;
                    }
                    // The null-conditional on _running makes the whole chain null when _running is
                    // null. The query is not materialized with ToList, so each parameter lookup
                    // below re-runs the full filter over the configuration.
                    IEnumerable<gartatroConfigurationItemParameter> opticalBrightnessUniformityItemParameters = _running
                        ?.configuration
                        .Where(c => c.name == "PageParameters")
                        .SelectMany(c => c.item
                            .Where(i => i.name == colour + "Brightness")
                            .SelectMany(i => i.parameter));
                    // Non-null whenever _running is non-null, even when no matching item exists.
                    // In that case the lookups below throw, because FirstOrDefault yields null.
                    // The parameterless limits in the else branch are built only when _running is
                    // null.
                    if (opticalBrightnessUniformityItemParameters != null)
                    {
                        // The spot X position must fall between brightnessSpotxMin and
                        // brightnessSpotxMax.
                        BoundLimitDoubleSided<double> brightnessSpotX = new BoundLimitDoubleSided<double>(
                            Convert.ToDouble(opticalBrightnessUniformityItemParameters
                                .Where(p => p.name == "brightnessSpotxMin")
                                .FirstOrDefault()
                                .Value),
                            Convert.ToDouble(opticalBrightnessUniformityItemParameters
                                .Where(p => p.name == "brightnessSpotxMax")
                                .FirstOrDefault()
                                .Value)
                            );
                        // Same shape as the X bound, using brightnessSpotyMin and
                        // brightnessSpotyMax.
                        BoundLimitDoubleSided<double> brightnessSpotY = new BoundLimitDoubleSided<double>(
                            Convert.ToDouble(opticalBrightnessUniformityItemParameters
                                .Where(p => p.name == "brightnessSpotyMin")
                                .FirstOrDefault()
                                .Value),
                            Convert.ToDouble(opticalBrightnessUniformityItemParameters
                                .Where(p => p.name == "brightnessSpotyMax")
                                .FirstOrDefault()
                                .Value)
                            );
                        // A single maximum, passed as a plain double rather than a bound object.
                        double uniformityMax = Convert.ToDouble(opticalBrightnessUniformityItemParameters
                            .Where(p => p.name == "uniformityMax")
                            .FirstOrDefault()
                            .Value);
                        // The sensitivity range is read from sensitivityMin and sensitivityMax.
                        BoundLimitDoubleSided<double> sensitivity = new BoundLimitDoubleSided<double>(
                            Convert.ToDouble(opticalBrightnessUniformityItemParameters
                                .Where(p => p.name == "sensitivityMin")
                                .FirstOrDefault()
                                .Value),
                            Convert.ToDouble(opticalBrightnessUniformityItemParameters
                                .Where(p => p.name == "sensitivityMax")
                                .FirstOrDefault()
                                .Value)
                            );
                        // testType is passed through so the same limit class serves all three
                        // colours.
                        limit = new OpticalBrightnessUniformityTestLimits(brightnessSpotX, brightnessSpotY, uniformityMax, sensitivity, testType);
                    }
                    else
                        limit = new OpticalBrightnessUniformityTestLimits();
                    break;
                }
                // The three background cases are the same except for the item name
                // ("BrightfieldBackground", "GreenFluoroBackground", "RedFluoroBackground") and
                // the test type passed on.
                case SolmetoCalTestType.BrightfieldOpticalBackgroundUniformityTest:
                {
                    List<gartatroConfigurationItemParameter> brightfieldBackgroundItemParameters = _running
                        .configuration
                        .Where(c => c.name == "PageParameters")
                        .SelectMany(c => c.item
                            .Where(i => i.name == "BrightfieldBackground")
                            .SelectMany(i => i.parameter))
                        .ToList();
                    // Parsed as a double, using the same current-culture rules as the other
                    // numeric values.
                    double p95BackgroundIntensity = Convert.ToDouble(brightfieldBackgroundItemParameters
                        .Where(p => p.name == "p95BackgroundIntensity")
                        .FirstOrDefault()
                        .Value);
                    // Convert.ToInt32 throws FormatException on non-integer text such as "2.5" and
                    // OverflowException beyond the Int32 range. A null string becomes 0.
                    int artifactObjectNumber = Convert.ToInt32(brightfieldBackgroundItemParameters
                        .Where(p => p.name == "ArtifactObjectNumber")
                        .FirstOrDefault()
                        .Value);
                    // A literal test type is passed instead of testType. The two are equal here
                    // because this case matches only that value.
                    limit = new OpticalBackgroundUniformityTestLimits(p95BackgroundIntensity, artifactObjectNumber, SolmetoCalTestType.BrightfieldOpticalBackgroundUniformityTest);
                    break;
                }
                case SolmetoCalTestType.GreenFluorescenceOpticalBackgroundUniformityTest:
                {
                    // Reads the "GreenFluoroBackground" item; otherwise identical to the
                    // brightfield case.
                    List<gartatroConfigurationItemParameter> fluoroBackgroundItemParameters = _running
                        .configuration
                        .Where(c => c.name == "PageParameters")
                        .SelectMany(c => c.item
                            .Where(i => i.name == "GreenFluoroBackground")
                            .SelectMany(i => i.parameter))
                        .ToList();
                    double p95BackgroundIntensity = Convert.ToDouble(fluoroBackgroundItemParameters
                        .Where(p => p.name == "p95BackgroundIntensity")
                        .FirstOrDefault()
                        .Value);
                    int artifactObjectNumber = Convert.ToInt32(fluoroBackgroundItemParameters
                        .Where(p => p.name == "ArtifactObjectNumber")
                        .FirstOrDefault()
                        .Value);
                    // Passes the green fluorescence test type explicitly, matching this case
                    // label.
                    limit = new OpticalBackgroundUniformityTestLimits(p95BackgroundIntensity, artifactObjectNumber, SolmetoCalTestType.GreenFluorescenceOpticalBackgroundUniformityTest);
                    break;
                }
                case SolmetoCalTestType.RedFluorescenceOpticalBackgroundUniformityTest:
                {
                    // Reads the "RedFluoroBackground" item; otherwise identical to the brightfield
                    // case.
                    List<gartatroConfigurationItemParameter> fluoroBackgroundItemParameters = _running
                        .configuration
                        .Where(c => c.name == "PageParameters")
                        .SelectMany(c => c.item
                            .Where(i => i.name == "RedFluoroBackground")
                            .SelectMany(i => i.parameter))
                        .ToList();
                    double p95BackgroundIntensity = Convert.ToDouble(fluoroBackgroundItemParameters
                        .Where(p => p.name == "p95BackgroundIntensity")
                        .FirstOrDefault()
                        .Value);
                    int artifactObjectNumber = Convert.ToInt32(fluoroBackgroundItemParameters
                        .Where(p => p.name == "ArtifactObjectNumber")
                        .FirstOrDefault()
                        .Value);
                    // Passes the red fluorescence test type explicitly, matching this case label.
                    limit = new OpticalBackgroundUniformityTestLimits(p95BackgroundIntensity, artifactObjectNumber, SolmetoCalTestType.RedFluorescenceOpticalBackgroundUniformityTest);
                    break;
                }
                case SolmetoCalTestType.OpticalCalibration1:
                {
                    // OpticalCalibration1 reads its values from the item named
                    // "OpticalCalibration", not one named after the test.
                    List<gartatroConfigurationItemParameter> opticalCalibration1ItemParameters = _running
                        .configuration
                        .Where(c => c.name == "PageParameters")
                        .SelectMany(c => c.item
                            .Where(i => i.name == "OpticalCalibration")
                            .SelectMany(i => i.parameter))
                        .ToList();
                    double pixelResTarget = Convert.ToDouble(opticalCalibration1ItemParameters
                        .Where(p => p.name == "pixelResTarget")
                        .FirstOrDefault()
                        .Value);
                    // Passed on exactly as read; nothing here scales it or combines it with the
                    // target.
                    double pixelResTolPercentage = Convert.ToDouble(opticalCalibration1ItemParameters
                        .Where(p => p.name == "pixelResTolPercentage")
                        .FirstOrDefault()
                        .Value);
                    // The focus result must lie between focusLowerLimit and focusUpperLimit.
                    BoundLimitDoubleSided<double> focusLimits = new BoundLimitDoubleSided<double>(
                        Convert.ToDouble(opticalCalibration1ItemParameters
                            .Where(p => p.name == "focusLowerLimit")
                            .FirstOrDefault()
                            .Value),
                        Convert.ToDouble(opticalCalibration1ItemParameters
                            .Where(p => p.name == "focusUpperLimit")
                            .FirstOrDefault()
                            .Value)
                    );
                    // Argument order: pixel resolution target, its tolerance, then the focus
                    // bounds.
                    limit = new OpticalCalibration1TestLimits(pixelResTarget, pixelResTolPercentage, focusLimits);
                    break;
                }
                case SolmetoCalTestType.OpticalCalibration2:
                {
                    // OpticalCalibration2 reads from "BottomOpticalCalibration". The
                    // origin-calibration case reuses these parameter names but reads them from a
                    // different item, so the values may differ.
                    List<gartatroConfigurationItemParameter> opticalCalibration2ItemParameters = _running
                        .configuration
                        .Where(c => c.name == "PageParameters")
                        .SelectMany(c => c.item
                            .Where(i => i.name == "BottomOpticalCalibration")
                            .SelectMany(i => i.parameter))
                        .ToList();
                    // Three double-sided bounds in order: target focus, target X centre, target Y
                    // centre.
                    limit = new OpticalCalibration2TestLimits(
                        new BoundLimitDoubleSided<double>(
                            Convert.ToDouble(opticalCalibration2ItemParameters
                                .Where(p => p.name == "FluoroTargetFocusLowerLimit")
                                .FirstOrDefault()
                                .Value),
                            Convert.ToDouble(opticalCalibration2ItemParameters
                                .Where(p => p.name == "FluoroTargetFocusUpperLimit")
                                .FirstOrDefault()
                                .Value)
                        ),
                        new BoundLimitDoubleSided<double>(
                            Convert.ToDouble(opticalCalibration2ItemParameters
                                .Where(p => p.name == "FluoroTarget_XCenter_Min")
                                .FirstOrDefault()
                                .Value),
                            Convert.ToDouble(opticalCalibration2ItemParameters
                                .Where(p => p.name == "FluoroTarget_XCenter_Max")
                                .FirstOrDefault()
                                .Value)
                        ),
                        new BoundLimitDoubleSided<double>(
                            Convert.ToDouble(opticalCalibration2ItemParameters
                                .Where(p => p.name == "FluoroTarget_YCenter_Min")
                                .FirstOrDefault()
                                .Value),
                            Convert.ToDouble(opticalCalibration2ItemParameters
                                .Where(p => p.name == "FluoroTarget_YCenter_Max")
                                .FirstOrDefault()
                                .Value)
                        )
                    );
                    break;
                }
                case SolmetoCalTestType.OpticalFocusUniformity:
                {
                    // Reads the "FocusTest" item.
                    var opticalFocusUniformityItemParameters = _running
                        .configuration
                        .Where(c => c.name == "PageParameters")
                        .SelectMany(c => c.item
                            .Where(i => i.name == "FocusTest")
                            .SelectMany(i => i.parameter))
                        .ToList();
                    // Uses First with a predicate instead of FirstOrDefault, so a missing name
                    // throws InvalidOperationException rather than NullReferenceException.
                    double minImageQuality = Convert.ToDouble(opticalFocusUniformityItemParameters
                        .First(p => p.name == "minImageQuality")
                        .Value);
                    // Both MTF difference limits are upper-only bounds, so only a maximum is read
                    // for each.
                    BoundLimitSingleSided<double> maxDiffLimits = new BoundLimitSingleSided<double>(
                        BoundLimitSingleSidedType.Upper,
                        Convert.ToDouble(opticalFocusUniformityItemParameters
                            .First(p => p.name == "LR_MaxMTFDiff")
                            .Value)
                        );
                    BoundLimitSingleSided<double> maxPosDiffLimits = new BoundLimitSingleSided<double>(
                        BoundLimitSingleSidedType.Upper,
                        Convert.ToDouble(opticalFocusUniformityItemParameters
                            .First(p => p.name == "LR_MaxMTFPosDiff")
                            .Value)
                        );
                    // Argument order: minimum image quality, then the MTF difference bound, then
                    // the MTF position difference bound.
                    limit = new OpticalFocusUniformityTestLimits(minImageQuality, maxDiffLimits, maxPosDiffLimits);
                    break;
                }
                case SolmetoCalTestType.OpticsAlignment:
                {
                    // Reads the "OpticalAlignment" item.
                    List<gartatroConfigurationItemParameter> opticsAlignmentParams = _running
                        .configuration
                        .Where(c => c.name == "PageParameters")
                        .SelectMany(c => c.item
                            .Where(i => i.name == "OpticalAlignment")
                            .SelectMany(i => i.parameter))
                        .ToList();
                    // SplitWidth and XFOV are passed as plain doubles, followed by the brightfield
                    // target X and Y centre bounds.
                    limit = new OpticsAlignmentTestLimits(
                        Convert.ToDouble(opticsAlignmentParams
                            .Where(p => p.name == "SplitWidth")
                            .FirstOrDefault()
                            .Value),
                        Convert.ToDouble(opticsAlignmentParams
                            .Where(p => p.name == "XFOV")
                            .FirstOrDefault()
                            .Value),
                        new BoundLimitDoubleSided<double>(
                            Convert.ToDouble(opticsAlignmentParams
                                .Where(p => p.name == "BFTarget_XCenter_Min")
                                .FirstOrDefault()
                                .Value),
                            Convert.ToDouble(opticsAlignmentParams
                                .Where(p => p.name == "BFTarget_XCenter_Max")
                                .FirstOrDefault()
                                .Value)
                        ),
                        new BoundLimitDoubleSided<double>(
                            Convert.ToDouble(opticsAlignmentParams
                                .Where(p => p.name == "BFTarget_YCenter_Min")
                                .FirstOrDefault()
                                .Value),
                            Convert.ToDouble(opticsAlignmentParams
                                .Where(p => p.name == "BFTarget_YCenter_Max")
                                .FirstOrDefault()
                                .Value)
                        )
                    );
                    break;
                }
                case SolmetoCalTestType.InstrumentOriginCalibration:
                {
                    // The only case wrapped in try/catch. Any exception while reading or
                    // converting, such as a missing name, unparsable text or a null _running, is
                    // swallowed, and the case yields null instead of propagating.
                    try
                    {
                        // When _running is null this is null, and the first Where call below
                        // throws ArgumentNullException, which the catch absorbs. The query stays
                        // lazy, so each lookup re-walks the configuration.
                        IEnumerable<gartatroConfigurationItemParameter> instrumentOriginCalibrationParams = _running
                            ?.configuration
                            .Where(c => c.name == "PageParameters")
                            .SelectMany(c => c.item
                                .Where(i => i.name == "OriginCalibration")
                                .SelectMany(i => i.parameter));
                        // The X, Y and Z relative tolerances are read the same way and passed as
                        // the last three constructor arguments.
                        double tolerableXRel = Convert.ToDouble(instrumentOriginCalibrationParams
                            .Where(p => p.name == "OriginStageXRelTol")
                            .FirstOrDefault()
                            .Value);
                        double tolerableYRel = Convert.ToDouble(instrumentOriginCalibrationParams
                            .Where(p => p.name == "OriginStageYRelTol")
                            .FirstOrDefault()
                            .Value);
                        double tolerableZRel = Convert.ToDouble(instrumentOriginCalibrationParams
                            .Where(p => p.name == "OriginStageZRelTol")
                            .FirstOrDefault()
                            .Value);
                        // The three stage bounds are never read from the configuration. They are
                        // fixed at NaN on both sides, and any comparison with NaN is false.
                        BoundLimitDoubleSided<double> xStageTol = new BoundLimitDoubleSided<double>(Double.NaN, Double.NaN);
                        BoundLimitDoubleSided<double> yStageTol = new BoundLimitDoubleSided<double>(Double.NaN, Double.NaN);
                        BoundLimitDoubleSided<double> zStageTol = new BoundLimitDoubleSided<double>(Double.NaN, Double.NaN);
                        // Focus and X/Y centre bounds come from the "OriginCalibration" item, even
                        // though the names match those in OpticalCalibration2.
                        BoundLimitDoubleSided<double> spotFocusLimits = new BoundLimitDoubleSided<double>(
                            Convert.ToDouble(instrumentOriginCalibrationParams
                                .Where(p => p.name == "FluoroTargetFocusLowerLimit")
                                .FirstOrDefault()
                                .Value),
                            Convert.ToDouble(instrumentOriginCalibrationParams
                                .Where(p => p.name == "FluoroTargetFocusUpperLimit")
                                .FirstOrDefault()
                                .Value)
                        );
                        BoundLimitDoubleSided<double> spotXLimits = new BoundLimitDoubleSided<double>(
                            Convert.ToDouble(instrumentOriginCalibrationParams
                                .Where(p => p.name == "FluoroTarget_XCenter_Min")
                                .FirstOrDefault()
                                .Value),
                            Convert.ToDouble(instrumentOriginCalibrationParams
                                .Where(p => p.name == "FluoroTarget_XCenter_Max")
                                .FirstOrDefault()
                                .Value)
                        );
                        BoundLimitDoubleSided<double> spotYLimits = new BoundLimitDoubleSided<double>(
                            Convert.ToDouble(instrumentOriginCalibrationParams
                                .Where(p => p.name == "FluoroTarget_YCenter_Min")
                                .FirstOrDefault()
                                .Value),
                            Convert.ToDouble(instrumentOriginCalibrationParams
                                .Where(p => p.name == "FluoroTarget_YCenter_Max")
                                .FirstOrDefault()
                                .Value)
                        );
                        // Argument order: the three NaN stage bounds, the spot focus, X and Y
                        // bounds, then the three relative tolerances.
                        limit = new InstrumentOriginCalibrationTestLimits(
                            xStageTol,
                            yStageTol,
                            zStageTol,
                            spotFocusLimits,
                            spotXLimits,
                            spotYLimits,
                            tolerableXRel,
                            tolerableYRel,
                            tolerableZRel
                        );
                    }
                    catch
                    {
                        // limit is still null at this point, because its only assignment in the
                        // try block is the final statement.
                        limit = null;
                    }
                    break;
                }
                case SolmetoCalTestType.PressureLossTest:
                {
                    // Reads "PressureSensors", the same item the pump connections case uses.
                    var pressureSensorItemParameters = _running
                        .configuration
                        .Where(c => c.name == "PageParameters")
                        .SelectMany(c => c.item
                            .Where(i => i.name == "PressureSensors")
                            .SelectMany(i => i.parameter))
                        .ToList();
                    // Convert.ToInt16 parses into a 16-bit range before widening to int, so "1500"
                    // gives 1500 while anything outside -32768 to 32767 throws OverflowException.
                    int rampDownTimeLimit = Convert.ToInt16(pressureSensorItemParameters
                        .Where(p => p.name == "rampDownTimeLimit")
                        .FirstOrDefault()
                        .Value);
                    // Passed on as read, with no scaling applied here.
                    double pressureTolerance = Convert.ToDouble(pressureSensorItemParameters
                        .Where(p => p.name == "pressureTolerancePercentage")
                        .FirstOrDefault()
                        .Value);
                    double outletOffLimit = Convert.ToDouble(pressureSensorItemParameters
                        .Where(p => p.name == "outletOffLimit").FirstOrDefault().Value);
                    // The target pressure must fall between TargetPressureMin and
                    // TargetPressureMax.
                    BoundLimitDoubleSided<double> targetPressureLimits = new BoundLimitDoubleSided<double>(
                        Convert.ToDouble(pressureSensorItemParameters
                            .Where(p => p.name == "TargetPressureMin")
                            .FirstOrDefault()
                            .Value),
                        Convert.ToDouble(pressureSensorItemParameters
                            .Where(p => p.name == "TargetPressureMax")
                            .FirstOrDefault()
                            .Value)
                    );
                    // The constructor order differs from the read order: outletOffLimit comes
                    // first, then ramp-down time, tolerance and the target bounds.
                    limit = new PressureTestLimits(outletOffLimit, rampDownTimeLimit, pressureTolerance, targetPressureLimits);
                    break;
                }
                case SolmetoCalTestType.PumpConnectionsTest:
                {
                    // Reuses the "PressureSensors" item, so outletOffLimit and the target bounds
                    // here match the pressure loss case.
                    List<gartatroConfigurationItemParameter> pumpConnectionsItemParameterItems = _running
                        .configuration
                        .Where(c => c.name == "PageParameters")
                        .SelectMany(c => c.item
                            .Where(i => i.name == "PressureSensors")
                            .SelectMany(i => i.parameter))
                        .ToList();
                    // Keys are exactly the eight parameter names "1,1" through "2,4", each mapped
                    // to its integer value. Indexer assignment overwrites rather than throwing on
                    // a repeated key.
                    Dictionary<string,int> outletToSensorMapping = new Dictionary<string,int>();
                    // Each entry goes through Convert.ToInt16, so the same 16-bit range rule
                    // applies. A missing name throws NullReferenceException at .Value.
                    outletToSensorMapping["1,1"] = Convert.ToInt16(pumpConnectionsItemParameterItems.Where(p => p.name == "1,1").FirstOrDefault().Value);
                    outletToSensorMapping["1,2"] = Convert.ToInt16(pumpConnectionsItemParameterItems.Where(p => p.name == "1,2").FirstOrDefault().Value);
                    outletToSensorMapping["1,3"] = Convert.ToInt16(pumpConnectionsItemParameterItems.Where(p => p.name == "1,3").FirstOrDefault().Value);
                    outletToSensorMapping["1,4"] = Convert.ToInt16(pumpConnectionsItemParameterItems.Where(p => p.name == "1,4").FirstOrDefault().Value);
                    outletToSensorMapping["2,1"] = Convert.ToInt16(pumpConnectionsItemParameterItems.Where(p => p.name == "2,1").FirstOrDefault().Value);
                    outletToSensorMapping["2,2"] = Convert.ToInt16(pumpConnectionsItemParameterItems.Where(p => p.name == "2,2").FirstOrDefault().Value);
                    outletToSensorMapping["2,3"] = Convert.ToInt16(pumpConnectionsItemParameterItems.Where(p => p.name == "2,3").FirstOrDefault().Value);
                    outletToSensorMapping["2,4"] = Convert.ToInt16(pumpConnectionsItemParameterItems.Where(p => p.name == "2,4").FirstOrDefault().Value);
                    double outletOffLimit = Convert.ToDouble(pumpConnectionsItemParameterItems.Where(p => p.name == "outletOffLimit").FirstOrDefault().Value);
                    BoundLimitDoubleSided<double> targetPressureLimits = new BoundLimitDoubleSided<double>(
                        Convert.ToDouble(pumpConnectionsItemParameterItems
                            .Where(p => p.name == "TargetPressureMin")
                            .FirstOrDefault()
                            .Value),
                        Convert.ToDouble(pumpConnectionsItemParameterItems
                            .Where(p => p.name == "TargetPressureMax")
                            .FirstOrDefault()
                            .Value)
                    );
                    // Argument order: outletOffLimit, target pressure bounds, then the
                    // outlet-to-sensor map.
                    limit = new PumpConnectionsTestLimits(outletOffLimit, targetPressureLimits, outletToSensorMapping);
                    break;
                }
                case SolmetoCalTestType.TCMControlTest:
                {
                    // ToList never returns null, so the null-conditionals below matter only for
                    // FirstOrDefault. A missing parameter gives a null file name instead of
                    // throwing.
                    var tcmControlItemParameters = _running
                        .configuration
                        .Where(c => c.name == "PageParameters")
                        .SelectMany(c => c.item
                            .Where(i => i.name == "TCMControlTestParameters")
                            .SelectMany(i => i.parameter))
                            .ToList();
                    string controlProtocolFileName = tcmControlItemParameters?.Where(p => p.name == "ProtocolFileName")?.FirstOrDefault()?.Value;
                    // A missing or empty file name leaves limit null, so the caller gets null
                    // rather than an exception.
                    if (!string.IsNullOrEmpty(controlProtocolFileName))
                    {
                        // The file name is resolved against the operational application path.
                        // Whether the file exists is not checked here.
                        limit = new TCMControlTestLimits(
                            BranoTroEnvironment.GetApplicationFilePath(BranoTroPath.Operational, controlProtocolFileName)
                        );
                    }
                    break;
                }
                case SolmetoCalTestType.TCMPerformanceTest:
                {
                    // Reads the "TCMPerformanceTestParameters" item.
                    var tcmPerformanceItemParameters = _running
                        .configuration
                        .Where(c => c.name == "PageParameters")
                        .SelectMany(c => c.item
                            .Where(i => i.name == "TCMPerformanceTestParameters")
                            .SelectMany(i => i.parameter))
                            .ToList();
                    string beforeProtocolFileName = tcmPerformanceItemParameters?.Where(p => p.name == "BeforeProtocolFileName")?.FirstOrDefault()?.Value;
                    string afterProtocolFileName = tcmPerformanceItemParameters?.Where(p => p.name == "AfterProtocolFileName")?.FirstOrDefault()?.Value;
                    // Both file names must be non-empty. If either is missing, neither path is
                    // built and the result is null.
                    if (!string.IsNullOrEmpty(beforeProtocolFileName) && !string.IsNullOrEmpty(afterProtocolFileName))
                    {
                        limit = new TCMPerformanceTestLimits(
                            BranoTroEnvironment.GetApplicationFilePath(BranoTroPath.Operational, beforeProtocolFileName),
                            BranoTroEnvironment.GetApplicationFilePath(BranoTroPath.Operational, afterProtocolFileName)
                        );
                    }
                    break;
                }
                case SolmetoCalTestType.BlowerFanTest:
                {
                    // Same shape as the TCM control case, reading the "BlowerFanTestParameters"
                    // item.
                    var blowerFanItemParameters = _running
                        .configuration
                        .Where(c => c.name == "PageParameters")
                        .SelectMany(c => c.item
                            .Where(i => i.name == "BlowerFanTestParameters")
                            .SelectMany(i => i.parameter))
                            .ToList();
                    string protocolFileName = blowerFanItemParameters?.Where(p => p.name == "ProtocolFileName")?.FirstOrDefault()?.Value;
                    // An absent or empty protocol file name leaves limit null.
                    if (!string.IsNullOrEmpty(protocolFileName))
                    {
                        limit = new BlowerFanTestLimits(
                            BranoTroEnvironment.GetApplicationFilePath(BranoTroPath.Operational, protocolFileName)
                        );
                    }
                    break;
                }
            }
            // Null for unlisted test types and for the TCM, blower fan and origin-calibration
            // cases when they skip assignment, so callers must handle null.
            return limit;
        }
    }
}
