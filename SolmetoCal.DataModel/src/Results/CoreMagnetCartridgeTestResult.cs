/*
 * Grades the magnet gap and the cartridge offset measured for each notch pair of a core magnet
 * cartridge test against CoreMagnetCartridgeTestLimits. The measurements arrive already computed
 * in a list of CoreMagnetCartridgePositions, so the class only checks each one against an
 * inclusive range. EvaluateAll returns verdicts keyed by PairID. GetTestResult builds the overall
 * verdict and a report text, and Evaluate and FormatDataForReport each keep one of those two
 * outputs. ExportResults lists both values for every pair.
 */
using System;
using System.Collections.Generic;

using SolmetoCal.DataModel.Limits;

using BrineTo.DataModel;

using Newtonsoft.Json;

namespace SolmetoCal.DataModel.Results
{
		public class CoreMagnetCartridgeTestResult : SolmetoCalResultsBase, ISolmetoCalResult
		{
				/// <summary>
				/// The setter is public and unguarded, so the list may be null; the evaluating
				/// methods treat null as missing data.
				/// </summary>
				public List<CoreMagnetCartridgePositions> CoreMagnetCartridgeTestResultsData { get; set; }

				/// <summary>
				/// Json.NET restores saved results through this constructor, and testLimits is
				/// passed on to the base class.
				/// </summary>
				[JsonConstructor]
				protected CoreMagnetCartridgeTestResult(String id, SolmetoCalTestType testType, String instrumentSerialNumber, String instrumentName,
						String coreSerialNumber, String brineToVersion, String username, DateTimeOffset timeStamp, String solmetoCalVersion, List<CoreMagnetCartridgePositions> coreMagnetCartridgeTestResultsData,
						int devicesVersion, CoreMagnetCartridgeTestLimits testLimits, string notes, String testRelativePath)
						: base(id, testType, instrumentSerialNumber, instrumentName, coreSerialNumber, brineToVersion, username, timeStamp, solmetoCalVersion, devicesVersion, notes, testRelativePath, testLimits)
				{
						this.CoreMagnetCartridgeTestResultsData = coreMagnetCartridgeTestResultsData;
				}

				/// <summary>
				/// The test type is fixed to the core magnet cartridge test.
				/// </summary>
				public CoreMagnetCartridgeTestResult(String instrumentSerialNumber, String instrumentName,
						String coreSerialNumber, String brineToVersion, String username, string notes, List<CoreMagnetCartridgePositions> coreMagnetCartridgeTestResultsData)
						: base(SolmetoCalTestType.CoreMagnetCartridgeTest, instrumentSerialNumber, instrumentName, coreSerialNumber, brineToVersion, username, notes)
				{
						this.CoreMagnetCartridgeTestResultsData = coreMagnetCartridgeTestResultsData;
				}

				public EvalResult Evaluate()
				{
						string summary = "";
						return GetTestResult(ref summary);
				}

				public Dictionary<string, EvalResult> EvaluateAll()
				{
						CoreMagnetCartridgeTestLimits limit = this.CurrentTestLimits as CoreMagnetCartridgeTestLimits;
						Dictionary<string, EvalResult> resultDictionary = new Dictionary<string, EvalResult>();

						if (limit != null && this.CoreMagnetCartridgeTestResultsData != null)
						{
								foreach (var pair in this.CoreMagnetCartridgeTestResultsData)
								{
										// The range is inclusive: with start 1.0 and end 1.2, gaps
										// of 1.0 and 1.2 pass and 1.21 fails.
										resultDictionary[$"Magnet{pair.PairID}Gap"] = pair.TopBottomMagnetGap >= limit.TopBottomMagnetGapRangeStart && pair.TopBottomMagnetGap <= limit.TopBottomMagnetGapRangeEnd ? EvalResult.Pass : EvalResult.Fail;
										resultDictionary[$"Cartridge{pair.PairID}Offset"] = pair.CoreCartridgeOffset >= limit.CartridgeOffsetRangeStart && pair.CoreCartridgeOffset <= limit.CartridgeOffsetRangeEnd ? EvalResult.Pass : EvalResult.Fail;
										// The bare PairID is the key for the combined verdict,
										// which fails if either check fails. Pairs that share a
										// PairID overwrite each other's entries.
										resultDictionary[pair.PairID] = resultDictionary[$"Magnet{pair.PairID}Gap"] == EvalResult.Fail || resultDictionary[$"Cartridge{pair.PairID}Offset"] == EvalResult.Fail ? EvalResult.Fail : EvalResult.Pass;
								}
						}

						return resultDictionary;
				}

				public override EvalResult GetTestResult(ref string formatDataString)
				{
						// NA is returned only when the limits are absent or of another type, and
						// the summary is then empty.
						EvalResult testResult = EvalResult.NA;
						string summary = "";

						CoreMagnetCartridgeTestLimits limit = this.CurrentTestLimits as CoreMagnetCartridgeTestLimits;
						if (limit != null)
						{
								if (this.CoreMagnetCartridgeTestResultsData != null)
								{
										// An empty list leaves the result at Pass with an empty
										// summary.
										testResult = EvalResult.Pass;
										foreach (var result in this.CoreMagnetCartridgeTestResultsData)
										{
												string notchPairID = "Notch #" + result.PairID;
												string magnetGap = "  Magnet Gap: " + result.TopBottomMagnetGap.ToString("F3");
												string cartridgeOffset = "  Cartridge Offset: " + result.CoreCartridgeOffset.ToString("F3");

												// The offset is checked before the gap and both are
												// always checked, yet the summary still lists the
												// gap first.
												if (result.CoreCartridgeOffset < limit.CartridgeOffsetRangeStart || result.CoreCartridgeOffset > limit.CartridgeOffsetRangeEnd)
												{
														testResult = EvalResult.Fail;
														cartridgeOffset += " - OUT OF TOLERANCE";
												}

												if (result.TopBottomMagnetGap < limit.TopBottomMagnetGapRangeStart || result.TopBottomMagnetGap > limit.TopBottomMagnetGapRangeEnd)
												{
														testResult = EvalResult.Fail;
														magnetGap += " - OUT OF TOLERANCE";
												}

												summary += notchPairID + "\n" + magnetGap + "\n" + cartridgeOffset + "\n";
										}

								}
								else
								{
										// Null data with valid limits is treated as a failure.
										summary = "Failed to find magnets and/or cartridges";
										testResult = EvalResult.Fail;
								}
						}
						formatDataString = summary;
						return testResult;
				}


				public string FormatDataForReport()
				{
						string formatString = "";
						GetTestResult(ref formatString);
						return formatString;
				}

				public override List<Tuple<string, string>> ExportResults()
				{
						// Returns null instead of an empty list when there is no data.
						if (CoreMagnetCartridgeTestResultsData == null)
						{
								return null;
						}

						var list = new List<Tuple<string, string>>();

						foreach (var pair in this.CoreMagnetCartridgeTestResultsData)
						{
								// Each pair gives two rows, offset then gap, each with three
								// decimals.
								list.Add(new System.Tuple<string, string>("Notch #" + pair.PairID + " Cartridge Off", pair.CoreCartridgeOffset.ToString("F3")));
								list.Add(new Tuple<string, string>("Notch #" + pair.PairID + " Magnet Gap", pair.TopBottomMagnetGap.ToString("F3")));
						}

						return list;
				}
		}
}
