/*
 * Holds a display summary of one test type's history: its name, route, whether the last test
 * passed, when and where it ran, pass counts, module serial and software versions. The text
 * properties return "N/A" while no tests are recorded, checking the test count passed to the
 * constructor. Every value except IsInstrumentConnected is fixed at construction.
 * IsInstrumentConnected goes through Prism's BindableBase.SetProperty, so bound views are notified
 * when it changes.
 */
using BranoTro.Common.Extensions;
using SolmetoCal.DataModel.Results;
using Prism.Mvvm;
using System;

namespace SolmetoCal.DataModel
{
    public class ReportProcessModel : BindableBase
    {
        public string Name { get; }
        public string Route { get; }
        public SolmetoCalTestType TestType { get; }
        private bool _isLastTestPassed;
        /// <summary>
        /// Reads the stored last-pass flag directly without the test-count check, so a model built
        /// with zero tests and a true flag reports completed while LastTestResultStr shows "N/A".
        /// </summary>
        public bool IsCompleted { get => _isLastTestPassed; }
        public string LastTestResultStr
        {
            get
            {
                if (_numberOfTests == 0)
                {
                    return "N/A";
                }
                return _isLastTestPassed ? "Passed" : "Failed";
            }
        }

        private DateTimeOffset _lastTestedOn;
        public string LastTestOnStr
        {
            get
            {
                if (_numberOfTests == 0)
                {
                    return "N/A";
                }
                // DateTimeOffset formats the clock time at its own offset and does not print the
                // offset itself; the location code from LastTestAtStr carries that context.
                return _lastTestedOn.ToString(Constants.SolmetoCalDateTimeFormat);
            }
        }

       
        public string LastTestAtStr
        {
            get
            {
                if(_numberOfTests == 0)
                {
                    return "N/A";
                }
                return DateTimeUtilities.ToLocation(_lastTestedOn);
            }
        }

        private int _numberOfTests;
        private int _numberOfPasses;
        public string TestNumbersStr
        {
            get
            {
                if (_numberOfTests == 0)
                {
                    return "N/A";
                }

                // For example, 3 passes out of 5 tests gives "3 / 5".
                return $"{_numberOfPasses} / {_numberOfTests}";
            }
        }

        private string? _moduleSN;
        public string LastTestModuleSN
        { get
            {
                // Keyed on the serial being null rather than on the test count, so a serial given
                // with zero tests is still shown.
                if(_moduleSN == null) { return "N/A"; }
                return _moduleSN;
            } }

        private string? _deviceVersion;
        public string LastTestDeviceVersion
        {
            get
            {
                if (_moduleSN == null) { return "N/A"; }
                return _deviceVersion;
            }
        }

        private string? _testSoftwareVersion;
        public string TestSoftwareVersion { get
            {
                if (_numberOfTests == 0)
                {
                    return "N/A";
                }

                return _testSoftwareVersion;
            } }
        private string? _reportSoftwareVersion;
        public string ReportSoftwareVersion
        {
            get
            {
                if (_numberOfTests == 0)
                {
                    return "N/A";
                }

                return _reportSoftwareVersion;
            }
        }

        private bool _IsInstrumentConnected;
        public bool IsInstrumentConnected
        {
            get => _IsInstrumentConnected; set => SetProperty(ref _IsInstrumentConnected, value);
        }

        public ReportProcessModel(SolmetoCalTestType testType, bool isLastTestPassed, DateTimeOffset lastTestedOn, int numberOfTests, int numberOfPasses, string moduleSN, string deviceVersion, string testSoftwareVersion, string reportSoftwareVersion,  string route, bool isConnected) 
        {
            TestType = testType;
            Route = route;
            // Name is computed once here from the enum description and is never refreshed.
            Name = testType.GetEnumDesc();
            this._isLastTestPassed = isLastTestPassed;
            this._lastTestedOn = lastTestedOn;
            _numberOfTests = numberOfTests;
            _numberOfPasses = numberOfPasses;
            _moduleSN = moduleSN;
            _deviceVersion = deviceVersion;
            _testSoftwareVersion = testSoftwareVersion;
            _reportSoftwareVersion= reportSoftwareVersion;
            this._IsInstrumentConnected = isConnected;  
        }
    }
}
