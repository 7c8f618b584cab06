/*
 * One stored test outcome. It exposes read-only identity, operator, timestamp and software
 * versions, along with operations to evaluate it, render it for reports, save an image and refresh
 * its core serial number.
 */
using BranoTro.Common;
using System;
using System.Threading.Tasks;

namespace SolmetoCal.DataModel.Results
{
    public interface ISolmetoCalResult
    {
        string Id { get; }
        SolmetoCalTestType TestType { get; }
        string InstrumentSerialNumber { get; }
        string InstrumentName { get; }
        string CoreSerialNumber { get; }
        string Username { get; }
        DateTimeOffset TimeStamp { get; }
        string BrineToVersion { get; }
        string SolmetoCalVersion { get; }
        int DevicesVersion { get; }
        string Notes { get; }
        string TestRelativePath { get; }
        /// <summary>
        /// The verdict comes from a method call and is not held as a property. FormatDataForReport
        /// renders the data as a single string.
        /// </summary>
        EvalResult Evaluate();
        string FormatDataForReport();

        Task SaveImage(LxImage image);

        void UpdateCoreSN();
    }
}
