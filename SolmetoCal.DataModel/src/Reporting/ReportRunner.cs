/*
 * Assembles calibration history and latest-test reports for an instrument or a core through an
 * injected report generator. Each public method first gathers table rows by running report items
 * over stored results, newest first. It then drives the generator in a fixed order: header,
 * summary page, main table, device history, images, completion, summary update and page numbers.
 * Image paths gathered while building rows are numbered in the order they are added, and AddImages
 * later emits figures in that same order. This keeps the "See Figure n" notes in the Values column
 * pointing at the right pictures.
 */
using BranoTro.Common;
using BranoTro.Common.DataModel;
using BranoTro.Common.Extensions;
using BranoTro.Reports;
using SolmetoCal.DataModel.Charts;
using SolmetoCal.DataModel.Devices;
using SolmetoCal.DataModel.Limits;
using SolmetoCal.DataModel.Results;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace SolmetoCal.DataModel.Reporting
{
    /// <summary>
    /// Instances keep no per-report state between calls; the rows and the image list are local to
    /// each public method.
    /// </summary>
    public class ReportRunner : IReportRunner
    {
        private IReportGeneratorSolmetoCal _reportGeneratorSolmetoCal;
        private ISolmetoCalResults _solmetoCalResults;
        private ISolmetoCalLimits _solmetoCalLimits;
        private readonly IDeviceService _deviceService;

        private const string DEVICE_CHANGE_DATE_TIME_FORMAT = "dd-MMM-yyyy HH:mm:ss";

        /// <summary>
        /// Column titles for the main results table; the rows produced by report items are expected
        /// to follow this order, with "Values" at index 7.
        /// </summary>
        private readonly List<string> _headers = new List<string>()
        {
            "Test Type",
            "User Name",
            "Date/Time",
            "Loc",
            "Software Version",
            "Instrument SN (Device Version)",
            "Core SN",
            "Values",
            "Limits",
            "Result",
            "Notes"
        };

        /// <summary>
        /// One width per header, in the same order, so the widest column, 65, belongs to Values.
        /// </summary>
        private readonly List<double> _columnWidths = new List<double>()
        {
            15,
            10,
            15,
            5,
            10,
            17,
            11,
            65,
            35,
            8,
            17
        };

        /// <summary>
        /// Zero-based index of the "Values" column in _headers, where figure references are
        /// inserted.
        /// </summary>
        private const int VALUE_COL = 7;

        public ReportRunner(
            IReportGeneratorSolmetoCal reportGeneratorSolmetoCal,
            ISolmetoCalResults solmetoCalResults,
            ISolmetoCalLimits solmetoCalLimits,
            IDeviceService deviceService)
        {
            _reportGeneratorSolmetoCal = reportGeneratorSolmetoCal;
            _solmetoCalResults = solmetoCalResults;
            _solmetoCalLimits = solmetoCalLimits;
            _deviceService = deviceService;
        }

        /// <summary>
        /// Initialize must run before AddHeader, and only Initialize receives the output path;
        /// every public method calls this before adding tables.
        /// </summary>
        private async Task GenerateHeader(
            string reportName,
            string reportVersion,
            string reportPathAndName,
            string limitVersion,
            bool limitChecksumMatches)
        {
            await _reportGeneratorSolmetoCal.Initialize(reportVersion, reportPathAndName, reportName, limitVersion, limitChecksumMatches);
            await _reportGeneratorSolmetoCal.AddHeader(reportName, reportVersion, limitVersion, limitChecksumMatches);
        }

        /// <summary>
        /// Adds one table per stored device history version, newest version first, listing that
        /// version's devices by name.
        /// </summary>
        private async Task GenerateDeviceHistoryTable(string serialNumber)
        {
            List<DeviceHistory> deviceHistories = await _deviceService.GetAllDeviceHistory(serialNumber);

            List<string> headers = new List<string>
            {
                "Device Name",
                "Change Tracking",
                "SerialNumber",
                "Hardware Id",
                "Software Version",
                "Notes"
            };

            // With no history, a single table titled version 0 is still added so that the section
            // always appears.
            if (!deviceHistories.Any())
            {
                // A single row of empty strings, one per header, so the table keeps its six
                // columns.
                List<List<string>> noHistory = new List<List<string>>
                {
                    headers.Select(x => string.Empty).ToList()
                };
                await _reportGeneratorSolmetoCal.AddTable(headers, null, noHistory, "Device History Version 0.");
                return;
            }

            foreach (DeviceHistory devicehistory in deviceHistories.OrderByDescending(x => x.Version))
            {
                // Empty serial number, hardware id, software version and note values are shown as
                // "N/a". A NotChanged state is shown as "Not Changed", and any other state as its
                // enum description.
                List<List<string>> contents = devicehistory.Devices
                                   .OrderBy(x => x.Name)
                                   .Select(device =>
                                   new List<string>
                                   {
                                        device.Name,
                                        device.ChangeTracking != DeviceChangeTracking.NotChanged ? device.ChangeTracking.GetEnumDesc() : "Not Changed",
                                        device.SerialNumber.Value != string.Empty ? device.SerialNumber.Value : "N/a",
                                        device.HardwareId.Value != string.Empty ? device.HardwareId.Value : "N/a",
                                        device.SoftwareVersion.Value != string.Empty ? device.SoftwareVersion.Value : "N/a",
                                        device.Note.Value != string.Empty ? device.Note.Value : "N/a"
                                   }).ToList();

                // The caption carries the version number, who made the change and its timestamp in
                // the shared date format.
                await _reportGeneratorSolmetoCal.AddTable(headers, null, contents, $"Device History Version {devicehistory.Version}. ({devicehistory.Who} {devicehistory.TimeStamp.ToString(Constants.SolmetoCalDateTimeFormat)})");
            }
        }

        /// <summary>
        /// Paths are relative to the application history location, and figure numbers are list
        /// index plus one. The first path becomes "Figure 1.", matching the numbers written into
        /// the Values cells.
        /// </summary>
        private async Task AddImages(List<string> imagePaths)
        {
            string basePath = RunningConfigManager.GetApplicationHistoryLocation();

            for (int i = 0; i < imagePaths.Count; i++)
            {
                string imagePath = Path.Combine(basePath, imagePaths[i]);
                await _reportGeneratorSolmetoCal.AddImage(imagePath, $"Figure {i + 1}.");
            }
        }

        /// <summary>
        /// Builds a report from a report template: for each active item, the instrument results of
        /// that item's test type are added newest first.
        /// </summary>
        public async Task GenerateHistorical(ISolmetoCalReport solmetoCalReport, InstrumentDto instrumentDto, string reportPathAndName)
        {
            // For example, a template named Calibration and an instrument shown as Unit A give
            // "Calibration - Unit A".
            string reportName = solmetoCalReport.Name + " - " + instrumentDto.DisplayName;
            int reportVersion = solmetoCalReport.Version;
            await GenerateHeader(reportName, reportVersion.ToString(), reportPathAndName, _solmetoCalLimits.Version, _solmetoCalLimits.ChecksumMatches);

            List<List<string>> contents = new List<List<string>>();
            List<string> images = new List<string>();

            List<ISolmetoCalResult> solmetoCalResults =  await _solmetoCalResults.GetResults(instrumentDto.SerialNumber);

            foreach (ISolmetoCalReportItem solmetoCalReportItem in solmetoCalReport.ReportItems.Where(x => x.IsActive))
            {
                List<ISolmetoCalResult> resultsByType = solmetoCalResults.Where(x => x.TestType == solmetoCalReportItem.TestType).ToList();
                // With no matching results, the item is still run with a null result and whatever
                // rows it returns are added, so each active item takes part.
                if (!resultsByType.Any())
                {
                    contents.AddRange((await solmetoCalReportItem.Execute(solmetoCalReportItem.TestType, null)).Contents);
                    continue;
                }

                foreach (ISolmetoCalResult solmetoCalResult in resultsByType.OrderByDescending(r => r.TimeStamp))
                {
                    // Results whose type is not reportable for an instrument add no rows even when
                    // the template lists them.
                    if (solmetoCalResult.TestType.GetIsInstrumentReportableTest())
                    {
                        ISolmetoCalReportItemContents itemContents = await solmetoCalReportItem.Execute(solmetoCalReportItem.TestType, solmetoCalResult);

                        // Each non-null image is appended to the shared list, and its new count
                        // becomes its figure number.
                        if (solmetoCalResult is IHaveReportImages imagesToAdd)
                        {
                            foreach (string image in imagesToAdd.ImageNames)
                            {
                                if (image != null)
                                {
                                    string imagePath = Path.Combine(solmetoCalResult.TestRelativePath, image);
                                    images.Add(imagePath);
                                    // The note is prepended to the first row's Values cell, so
                                    // with two images the cell reads "(See Figure 2.)\n(See Figure
                                    // 1.)\n" followed by the original text.
                                    itemContents.Contents[0][VALUE_COL] = $"(See Figure {images.Count}.)\n" + itemContents.Contents[0][VALUE_COL];
                                }
                            }
                        }

                        contents.AddRange(itemContents.Contents);
                    }
                }
            }

            // The summary page is added before the main table and updated only after
            // CompleteReport, and page numbers are applied last, after every table and image.
            await _reportGeneratorSolmetoCal.AddSummaryPage();
            await _reportGeneratorSolmetoCal.AddTable(_headers, _columnWidths, contents);
            await GenerateDeviceHistoryTable(instrumentDto.SerialNumber);
            await AddImages(images);
            await _reportGeneratorSolmetoCal.CompleteReport();
            await _reportGeneratorSolmetoCal.UpdateSummaryPage();
            await _reportGeneratorSolmetoCal.AddPageNumbers();
        }

        /// <summary>
        /// Reports every stored instrument result, newest first, without a template. The report
        /// version is empty, and a new report item is created for each result.
        /// </summary>
        public async Task GenerateHistoricalAll(InstrumentDto instrumentDto, string reportPathAndName)
        {
            await GenerateHeader($"Instrument History - {instrumentDto.DisplayName}", string.Empty, reportPathAndName, _solmetoCalLimits.Version, _solmetoCalLimits.ChecksumMatches);

            List<List<string>> contents = new List<List<string>>();
            List<string> images = new List<string>();

            List<ISolmetoCalResult> solmetoCalResults = await _solmetoCalResults.GetResults(instrumentDto.SerialNumber);

            foreach (ISolmetoCalResult solmetoCalResult in solmetoCalResults.OrderByDescending(r => r.TimeStamp))
            {
                if (solmetoCalResult.TestType.GetIsInstrumentReportableTest())
                {
                    SolmetoCalReportItem solmetoCalReportItem = new SolmetoCalReportItem();
                    ISolmetoCalReportItemContents itemContents = await solmetoCalReportItem.Execute(solmetoCalResult.TestType, solmetoCalResult);

                    // A null contents result from a report item is skipped, together with its
                    // images.
                    if (itemContents != null)
                    {
                        if (solmetoCalResult is IHaveReportImages imagesToAdd)
                        {
                            foreach (string image in imagesToAdd.ImageNames)
                            {
                                if (image != null)
                                {
                                    string imagePath = Path.Combine(solmetoCalResult.TestRelativePath, image);
                                    images.Add(imagePath);
                                    itemContents.Contents[0][VALUE_COL] = $"(See Figure {images.Count}.)\n" + itemContents.Contents[0][VALUE_COL];
                                }
                            }
                        }

                        contents.AddRange(itemContents.Contents);
                    }
                }
            }

            await _reportGeneratorSolmetoCal.AddSummaryPage();
            await _reportGeneratorSolmetoCal.AddTable(_headers, _columnWidths, contents);
            await GenerateDeviceHistoryTable(instrumentDto.SerialNumber);
            await AddImages(images);
            await _reportGeneratorSolmetoCal.CompleteReport();
            await _reportGeneratorSolmetoCal.UpdateSummaryPage();
            await _reportGeneratorSolmetoCal.AddPageNumbers();
        }

        /// <summary>
        /// Same flow as GenerateHistorical, but it reads results by the core's serial number and
        /// keeps only results reportable for a core.
        /// </summary>
        public async Task GenerateCoreHistorical(ISolmetoCalReport solmetoCalReport, CoreDto coreDto, string reportPathAndName)
        {
            string reportName = solmetoCalReport.Name + " - " + coreDto.DisplayName;
            int reportVersion = solmetoCalReport.Version;
            await GenerateHeader(reportName, reportVersion.ToString(), reportPathAndName, _solmetoCalLimits.Version, _solmetoCalLimits.ChecksumMatches);

            List<List<string>> contents = new List<List<string>>();
            List<string> images = new List<string>();

            List<ISolmetoCalResult> solmetoCalResults = await _solmetoCalResults.GetCoreResults(coreDto.SerialNumber);

            foreach (ISolmetoCalReportItem solmetoCalReportItem in solmetoCalReport.ReportItems.Where(x => x.IsActive))
            {
                List<ISolmetoCalResult> resultsByType = solmetoCalResults.Where(x => x.TestType == solmetoCalReportItem.TestType).ToList();
                if (!resultsByType.Any())
                {
                    // As in the instrument report, an active item with no matching results is run
                    // with a null result so that it still adds its rows.
                    contents.AddRange((await solmetoCalReportItem.Execute(solmetoCalReportItem.TestType, null)).Contents);
                    continue;
                }
                foreach (ISolmetoCalResult solmetoCalResult in resultsByType.OrderByDescending(r => r.TimeStamp))
                {
                    // Core results whose type is not reportable for a core add no rows.
                    if (solmetoCalResult.TestType.GetIsCoreReportableTest())
                    {
                        ISolmetoCalReportItemContents itemContents = await solmetoCalReportItem.Execute(solmetoCalReportItem.TestType, solmetoCalResult);

                        if (solmetoCalResult is IHaveReportImages imagesToAdd)
                        {
                            foreach (string image in imagesToAdd.ImageNames)
                            {
                                if (image != null)
                                {
                                    string imagePath = Path.Combine(solmetoCalResult.TestRelativePath, image);
                                    images.Add(imagePath);
                                    // Figure notes are numbered from the shared image list, in the
                                    // same way as in the instrument reports.
                                    itemContents.Contents[0][VALUE_COL] = $"(See Figure {images.Count}.)\n" + itemContents.Contents[0][VALUE_COL];
                                }
                            }
                        }

                        contents.AddRange(itemContents.Contents);
                    }
                }

            }

            await _reportGeneratorSolmetoCal.AddSummaryPage();
            await _reportGeneratorSolmetoCal.AddTable(_headers, _columnWidths, contents);
            // Device history is looked up by the instrument serial number stored on the core, not
            // by the core's own serial number.
            await GenerateDeviceHistoryTable(coreDto.InstrumentSN);
            await AddImages(images);
            await _reportGeneratorSolmetoCal.CompleteReport();
            await _reportGeneratorSolmetoCal.UpdateSummaryPage();
            await _reportGeneratorSolmetoCal.AddPageNumbers();
        }

        /// <summary>
        /// Reports every stored core result, newest first, without a template. As in
        /// GenerateHistoricalAll, a null item result is skipped.
        /// </summary>
        public async Task GenerateCoreHistoricalAll(CoreDto coreDto, string reportPathAndName)
        {
            await GenerateHeader($"Core History - {coreDto.DisplayName}", string.Empty, reportPathAndName, _solmetoCalLimits.Version, _solmetoCalLimits.ChecksumMatches);

            List<List<string>> contents = new List<List<string>>();
            List<string> images = new List<string>();

            List<ISolmetoCalResult> solmetoCalResults = await _solmetoCalResults.GetCoreResults(coreDto.SerialNumber);

            foreach (ISolmetoCalResult solmetoCalResult in solmetoCalResults.OrderByDescending(r => r.TimeStamp))
            {
                if (solmetoCalResult.TestType.GetIsCoreReportableTest())
                {
                    SolmetoCalReportItem solmetoCalReportItem = new SolmetoCalReportItem();
                    ISolmetoCalReportItemContents itemContents = await solmetoCalReportItem.Execute(solmetoCalResult.TestType, solmetoCalResult);

                    if (itemContents != null)
                    {
                        if (solmetoCalResult is IHaveReportImages imagesToAdd)
                        {
                            foreach (string image in imagesToAdd.ImageNames)
                            {
                                if (image != null)
                                {
                                    string imagePath = Path.Combine(solmetoCalResult.TestRelativePath, image);
                                    images.Add(imagePath);
                                    itemContents.Contents[0][VALUE_COL] = $"(See Figure {images.Count}.)\n" + itemContents.Contents[0][VALUE_COL];
                                }
                            }
                        }

                        contents.AddRange(itemContents.Contents);
                    }
                }
            }

            await _reportGeneratorSolmetoCal.AddSummaryPage();
            await _reportGeneratorSolmetoCal.AddTable(_headers, _columnWidths, contents);
            await GenerateDeviceHistoryTable(coreDto.InstrumentSN);
            await AddImages(images);
            await _reportGeneratorSolmetoCal.CompleteReport();
            await _reportGeneratorSolmetoCal.UpdateSummaryPage();
            await _reportGeneratorSolmetoCal.AddPageNumbers();
        }

        /// <summary>
        /// Adds the caller's table, then one row set from the latest result of each
        /// instrument-reportable test type. This report has no summary page, device history or
        /// images.
        /// </summary>
        public async Task GenerateInstrumentLatestTestSummary(InstrumentDto dto, List<string> headers, List<double> columnWidths, List<List<string>> contents, string reportName, string reportPathAndName)
        {
            // Enum.GetValues repeats a value for each name that aliases it, so Distinct keeps one
            // entry per value.
            List<SolmetoCalTestType> tests = Enum.GetValues(typeof(SolmetoCalTestType)).Cast<SolmetoCalTestType>().Distinct().ToList();

            tests.RemoveAll(x => !x.GetIsInstrumentReportableTest());
            
            List<List<string>> test_contents = new List<List<string>>();

            foreach (SolmetoCalTestType test in tests)
            {
                // Runs one query per test type. The null check on the returned list and
                // FirstOrDefault on an empty list both leave the result null, and that test type
                // is then skipped.
                ISolmetoCalResult solmetoCalResult = (await _solmetoCalResults.GetResults(dto.SerialNumber, test))?.OrderByDescending(r => r.TimeStamp).FirstOrDefault();
                if (solmetoCalResult != null)
                {
                    SolmetoCalReportItem solmetoCalReportItem = new SolmetoCalReportItem();
                    ISolmetoCalReportItemContents itemContents = await solmetoCalReportItem.Execute(solmetoCalResult.TestType, solmetoCalResult);

                    if (itemContents != null)
                    {
                        test_contents.AddRange(itemContents.Contents);
                    }
                }
            }

            // The header is written only after all results have been gathered, with an empty
            // report version.
            await GenerateHeader(reportName, string.Empty, reportPathAndName, _solmetoCalLimits.Version, _solmetoCalLimits.ChecksumMatches);

            // The caller's headers, widths and rows are added unchanged, ahead of the standard
            // results table.
            await _reportGeneratorSolmetoCal.AddTable(headers, columnWidths, contents);
            await _reportGeneratorSolmetoCal.AddTable(_headers, _columnWidths, test_contents);
            // CompleteReport is followed directly by page numbering because this report has no
            // summary page to update.
            await _reportGeneratorSolmetoCal.CompleteReport();
            await _reportGeneratorSolmetoCal.AddPageNumbers();
        }

        /// <summary>
        /// Same as GenerateInstrumentLatestTestSummary, but it takes test types reportable for a
        /// core and reads results by the core's serial number.
        /// </summary>
        public async Task GenerateCoreLatestTestSummary(CoreDto dto, List<string> headers, List<double> columnWidths, List<List<string>> contents, string reportName, string reportPathAndName)
        {
            List<SolmetoCalTestType> tests = Enum.GetValues(typeof(SolmetoCalTestType)).Cast<SolmetoCalTestType>().Distinct().ToList();

            tests.RemoveAll(x => !x.GetIsCoreReportableTest());

            List<List<string>> test_contents = new List<List<string>>();

            foreach (SolmetoCalTestType test in tests)
            {
                // A type with no stored core result, or a null list, adds no rows.
                ISolmetoCalResult solmetoCalResult = (await _solmetoCalResults.GetCoreResults(dto.SerialNumber, test))?.OrderByDescending(r => r.TimeStamp).FirstOrDefault();

                if (solmetoCalResult != null)
                {
                    SolmetoCalReportItem solmetoCalReportItem = new SolmetoCalReportItem();
                    ISolmetoCalReportItemContents itemContents = await solmetoCalReportItem.Execute(solmetoCalResult.TestType, solmetoCalResult);

                    if (itemContents != null)
                    {
                        test_contents.AddRange(itemContents.Contents);
                    }
                }
            }

            await GenerateHeader(reportName, string.Empty, reportPathAndName, _solmetoCalLimits.Version, _solmetoCalLimits.ChecksumMatches);

            // The caller's table comes first, followed by the latest core results in the standard
            // eleven-column layout.
            await _reportGeneratorSolmetoCal.AddTable(headers, columnWidths, contents);
            await _reportGeneratorSolmetoCal.AddTable(_headers, _columnWidths, test_contents);
            await _reportGeneratorSolmetoCal.CompleteReport();
            await _reportGeneratorSolmetoCal.AddPageNumbers();
        }
    }
}
