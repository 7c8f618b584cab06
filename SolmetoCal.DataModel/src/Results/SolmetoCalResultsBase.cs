/*
 * Shared metadata and export framework for every test result type. A new result gets a fresh Guid,
 * the current time, a history path, the application version and a device version fetched from the
 * device service. A stored result gets these back from its constructor arguments. Both paths
 * resolve the limits service from the Unity container, so it must be registered before any result
 * is created. Export combines header rows with the subclass's ExportResults rows and a verdict
 * from GetTestResult, the two virtuals that subclasses override.
 */
using BranoTro.Common;
using BranoTro.Common.DataModel;
using SolmetoCal.DataModel.Devices;
using SolmetoCal.DataModel.Limits;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Unity;

namespace SolmetoCal.DataModel.Results
{
	/// <summary>
	/// SolmetoCal results base class
	/// </summary>
	public abstract class SolmetoCalResultsBase
	{
		#region Fields
		[JsonProperty]
		public string Id { get; private set; }
		[JsonProperty]
		public SolmetoCalTestType TestType { get; private set; }
		[JsonProperty]
		public string InstrumentSerialNumber { get; private set; }
		/// <summary>
		/// Has no setter and no JsonProperty attribute; it can only be set through a constructor,
		/// including the JSON constructor parameter.
		/// </summary>
		public string InstrumentName { get; }
		[JsonProperty]
		public string CoreSerialNumber { get; private set; }
		public string Username { get; set; }
		[JsonProperty]
		public DateTimeOffset TimeStamp { get; private set; }
		[JsonProperty]
		public string BrineToVersion { get; private set; }
		[JsonProperty]
		public string SolmetoCalVersion { get; private set; }
		[JsonProperty]
		public int DevicesVersion { get; private set; }
		/// <summary>
		/// The limits recorded with the result, kept apart from CurrentTestLimits.
		/// </summary>
		[JsonProperty]
		public ISolmetoCalLimit TestLimits { get; private set; }
		[JsonProperty]
		public string TestRelativePath { get; private set; }
		/// <summary>
		/// Notes entered by the operator
		/// </summary>
		public string Notes { get; set; }

		/// <summary>
		/// The current limits for this test type.
		/// </summary>
		[JsonIgnore]
		public ISolmetoCalLimit CurrentTestLimits { get; private set; }
		#endregion

		#region Constructor

		[JsonConstructor]
		protected SolmetoCalResultsBase(string id, SolmetoCalTestType testType, string instrumentSerialNumber, string instrumentName, string coreSerialNumber, string brineToVersion, string username,
			DateTimeOffset timeStamp, string solmetoCalVersion, int devicesVersion, string notes, string testRelativePath, ISolmetoCalLimit testLimits = null)
		{
			Id = id;
			TestType = testType;
			InstrumentSerialNumber = instrumentSerialNumber;
			InstrumentName = instrumentName;
			CoreSerialNumber = coreSerialNumber;
			BrineToVersion = brineToVersion;
			Username = username;
			// Grading uses the limits in force now, fetched fresh, while TestLimits keeps whatever
			// was stored with the result.
			var limitsService = UnityIoC.AppContainer.Resolve<ISolmetoCalLimits>();
			CurrentTestLimits = limitsService.GetLimitsWithoutTask(TestType);
			TestLimits = testLimits;
			TimeStamp = timeStamp;
			SolmetoCalVersion = solmetoCalVersion;
			DevicesVersion = devicesVersion;
			Notes = notes;
			TestRelativePath = testRelativePath;
		}

		public SolmetoCalResultsBase(SolmetoCalTestType testType, string instrumentSerialNumber, string instrumentName, string coreSerialNumber, string brineToVersion,
			string username, string notes)
		{
			Id = Guid.NewGuid().ToString();
			TestType = testType;
			InstrumentSerialNumber = instrumentSerialNumber;
			InstrumentName = instrumentName;
			CoreSerialNumber = coreSerialNumber;
			BrineToVersion = brineToVersion;
			Username = username;
			TimeStamp = DateTimeOffset.Now;
			TestRelativePath = RunningConfigManager.GetHistoryRelativeTestPath(TestType.ToString(), InstrumentSerialNumber);
			// Assembly.GetEntryAssembly() can return null when there is no managed entry point,
			// for example under some test runners; this library's version is recorded then.
			SolmetoCalVersion = (Assembly.GetEntryAssembly() ?? typeof(SolmetoCalResultsBase).Assembly).GetName().Version.ToString();
			var limitsService = UnityIoC.AppContainer.Resolve<ISolmetoCalLimits>();
			TestLimits = limitsService.GetLimitsWithoutTask(TestType);
			// On a new result both properties refer to the same limits object.
			CurrentTestLimits = TestLimits;
			var deviceService = UnityIoC.AppContainer.Resolve<IDeviceService>();
			// The async lookup runs on the thread pool and the constructor blocks until it
			// finishes; GetResult rethrows a failure without wrapping it in AggregateException.
			DevicesVersion = Task.Run(async () => await deviceService.GetCurrentVersionNumber(instrumentSerialNumber)).GetAwaiter().GetResult();
			Notes = notes;
		}
		#endregion

		#region Public Methods
		/// <summary>
		/// Does nothing when the image or its data is null. Otherwise creates the test folder under
		/// the history location if needed and writes image.png there.
		/// </summary>
		public Task SaveImage(LxImage lximage)
		{
			return Task.Run(() =>
			{
				if (lximage != null && lximage.ImageData != null)
				{
					var testPath = Path.Combine(RunningConfigManager.GetApplicationHistoryLocation(), TestRelativePath);
					Directory.CreateDirectory(testPath);
					lximage.SaveImageData(testPath, "image.png");
				}
			});
		}
		/// <summary>
		/// Returns null when the subclass's ExportResults does; the base ExportResults returns an
		/// empty list, so the header rows are still produced.
		/// </summary>
		public List<Tuple<string, string>> Export()
		{
			var results = ExportResults();
			if (results == null)
			{
				return null;
			}
			var data = new List<Tuple<string, string>>()
			{
				new Tuple<string, string> ("Test Type", TestType.ToString()),
				new Tuple<string, string> ("Instrument SN", InstrumentSerialNumber),
				new Tuple<string, string> ("Instrument Name", InstrumentName),
				new Tuple<string, string> ("Core SN", string.IsNullOrEmpty(CoreSerialNumber) ? "N/A" : CoreSerialNumber),
				new Tuple<string, string> ("Date/Time", TimeStamp.ToString(Constants.SolmetoCalDateTimeFormat)),
				new Tuple<string, string> ("Location", DateTimeUtilities.ToLocation(TimeStamp)),
			};
			// DateTime converts implicitly to DateTimeOffset with the local offset; the difference
			// is written as whole minutes.
			data.Add(new Tuple<string, string>("Time Ticks", ((TimeSpan)(TimeStamp - new DateTime(2023, 1, 1))).TotalMinutes.ToString("0")));
			data.Add(new Tuple<string, string>("User Name", Username));
			data.Add(new Tuple<string, string>("Software Version", SolmetoCalVersion));
			data.Add(new Tuple<string, string>("Device Version", DevicesVersion.ToString()));
			// Line breaks are removed so the notes stay in one export cell. A null Notes exports
			// as an empty string.
			data.Add(new Tuple<string, string>("Notes", (Notes ?? "").Replace("\n", " ").Replace("\r", "")));
			var dummyString = "";
			var evalResult = GetTestResult(ref dummyString);
			// Any verdict other than Pass, including NA and NotTested, exports as "Fail".
			data.Add(new Tuple<string, string>("Pass/Fail", evalResult == EvalResult.Pass ? "Pass" : "Fail"));
			data.AddRange(results);
			return data;
		}
		#endregion
		#region Virtual Methods
		/// <summary>
		/// Default for result types without grading: clears the text and reports NotTested.
		/// </summary>
		public virtual EvalResult GetTestResult(ref string formatDataString)
		{
			formatDataString = "";
			return EvalResult.NotTested;
		}
		public virtual List<Tuple<string, string>> ExportResults()
		{
			return new List<Tuple<string, string>>();
		}
		#endregion

		/// <summary>
		/// Fills a missing core serial from the instrument serial, for example "ABC123" becomes
		/// "ABC123 Core"; an existing value is left as it is.
		/// </summary>
		public void UpdateCoreSN()
		{
			if (string.IsNullOrEmpty(CoreSerialNumber))
			{
				CoreSerialNumber = InstrumentSerialNumber + " Core";
			}
		}
		/// <summary>
		/// Changes the folder that later SaveImage calls write to.
		/// </summary>
		public void UpdateTestRelativePath(string newPath)
		{
			TestRelativePath = newPath;
		}
	}
}
