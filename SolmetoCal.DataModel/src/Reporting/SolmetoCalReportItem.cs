/*
 * Turns one configured report entry into a table row of display strings for an instrument. Execute
 * with a serial number fetches the most recent result of the item's test type, then hands it to
 * the second Execute. That method looks up the limits for the test type and writes one eleven-cell
 * row into a new contents object. The results and limits services are resolved from the
 * application container in the private constructor, which every public constructor chains to. The
 * container must therefore be set up before any item is built, including during deserialization.
 */
using BranoTro.Common;
using BranoTro.Common.Extensions;
using SolmetoCal.DataModel.Limits;
using SolmetoCal.DataModel.Results;
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;
using Unity;

namespace SolmetoCal.DataModel.Reporting
{
    public class SolmetoCalReportItem : ISolmetoCalReportItem
    {
        #region Local Properties

        private ISolmetoCalResults _solmetoCalResults;
        private ISolmetoCalLimits _solmetoCalLimits;
        private const string UNKNOWN = "Unknown";

        #endregion

        #region Json Properties

        [JsonProperty]
        public string Id { get; private set; }

        #endregion

        #region Properties

        public string Name { get; set; }

        public bool IsActive { get; set; }
        public SolmetoCalTestType TestType { get; set; }

        #endregion

        public SolmetoCalReportItem()
            : this(string.Empty, SolmetoCalTestType.Unknown)
        {
        }

        public SolmetoCalReportItem(string name, SolmetoCalTestType testType)
            : this(Guid.NewGuid().ToString(), name, true, testType)
        {
        }

        /// <summary>
        /// Copies the id as well as the name, flag and test type, so the copy keeps the same id;
        /// its services are resolved again rather than shared.
        /// </summary>
        public SolmetoCalReportItem(ISolmetoCalReportItem solmetoCalReportItem)
            : this(solmetoCalReportItem.Id, solmetoCalReportItem.Name, solmetoCalReportItem.IsActive, solmetoCalReportItem.TestType)
        {
        }

        [JsonConstructor]
        private SolmetoCalReportItem(string id, string name, bool isActive, SolmetoCalTestType testType)
        {
            Id = id;
            Name = name;
            IsActive = isActive;
            TestType = testType;

            // Both services are resolved here because JSON loading goes through this constructor
            // too, and both Execute overloads depend on them.
            _solmetoCalResults = UnityIoC.AppContainer.Resolve<ISolmetoCalResults>();
            _solmetoCalLimits = UnityIoC.AppContainer.Resolve<ISolmetoCalLimits>();
        }

        public async Task<ISolmetoCalReportItemContents> Execute(string instrumentSerialNumber)
        {
            ISolmetoCalResult solmetoCalResult = await _solmetoCalResults.GetResultsMostRecent(instrumentSerialNumber, TestType);
            return await Execute(TestType, solmetoCalResult);
        }

        /// <summary>
        /// The passed test type selects the limits, but when a result exists the row's first cell
        /// comes from the result's own TestType.
        /// </summary>
        public Task<ISolmetoCalReportItemContents> Execute(SolmetoCalTestType solmetoCalTestType, ISolmetoCalResult solmetoCalResult)
        {
            ISolmetoCalReportItemContents solmetoCalReportItemContents = new SolmetoCalReportItemContents();
            // Limits are read synchronously. A null limit gives an empty limit cell when there is
            // no result, but a null cell when there is one.
            ISolmetoCalLimit limit = _solmetoCalLimits.GetLimitsWithoutTask(solmetoCalTestType);

            // With no result, the row holds the test type, the limit text and the NotTested
            // description, and every other cell is empty.
            if (solmetoCalResult == null)
            {
                solmetoCalReportItemContents.AddContents(solmetoCalTestType,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    limit != null ? limit.FormatLimitForDisplay() : string.Empty,
                    EvalResult.NotTested.GetEnumDesc(),
                    string.Empty);
            }
            else
            {
                // The sixth cell joins serial and device version: serial A1 with version 2.0 gives
                // "A1 (2.0)". The result cell shows the description of Evaluate's outcome.
                solmetoCalReportItemContents.AddContents(solmetoCalResult.TestType,
                    solmetoCalResult.Username,
                    solmetoCalResult.TimeStamp.ToString(Constants.SolmetoCalDateTimeFormat),
                    DateTimeUtilities.ToLocation(solmetoCalResult.TimeStamp),
                    solmetoCalResult.BrineToVersion,
                    $"{solmetoCalResult.InstrumentSerialNumber} ({solmetoCalResult.DevicesVersion})",
                    solmetoCalResult.CoreSerialNumber,
                    solmetoCalResult.FormatDataForReport(),
                    limit != null ? limit.FormatLimitForDisplay() : null,
                    solmetoCalResult.Evaluate().GetEnumDesc(),
                    solmetoCalResult.Notes);
            }

            // The work is synchronous; Task.FromResult only wraps the finished row to fit the
            // async signature.
            return Task.FromResult(solmetoCalReportItemContents);
        }
    }
}
