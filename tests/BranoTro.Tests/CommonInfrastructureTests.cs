/*
 * Checks the shared infrastructure: writing and reading protocols as JSON files, enum strings and
 * accepted alias names, the null result on bad input, loading a protocol that names a steps file,
 * protocol export, thermal duration sums, per-application file paths, and path-safe names.
 * MakeProtocol builds a one-step, one-operation protocol with non-default enum values, so a round
 * trip shows each value written and read back. Serialization.LogError is a static switch, so the
 * test that turns it off restores it in a finally block.
 */
using System;
using System.IO;
using BranoTro.Common;
using BranoTro.Common.DataModel;
using BranoTro.Common.DataModel.Protocol;
using BranoTro.Common.OS;
using Xunit;

namespace BranoTro.Tests
{
    public class CommonInfrastructureTests
    {
        /// <summary>
        /// Each call names a new GUID folder without creating it. ToJsonFile writes into it all the
        /// same, and a file that is never written, such as "missing.json", is sure to be absent.
        /// </summary>
        private static string TempFile(string name) =>
            Path.Combine(Path.GetTempPath(), "CommonInfrastructureTests_" + Guid.NewGuid().ToString("N"), name);

        private static InstrumentProtocol MakeProtocol()
        {
            // This is written as IOP_FullScan and compared with FULL_SCAN after reading.
            var op = new ProtocolOperation
            {
                OperationID = "SCAN",
                InstrumentOperationID = ProtocolOperationType.IOP_FullScan,
                AdvanceType = ProtocolAdvance.NEXT,
                DisplayColorType = LEDColorType.Running,
            };
            var step = new ProtocolStep { Name = "LEVITATION", State = ProtocolState.ERRORED };
            step.Operations.Add(op);
            var protocol = new InstrumentProtocol { Name = "Run", ObjectType = ProtocolObjectType.CartridgeQC };
            protocol.Steps.Add(step);
            return protocol;
        }

        [Fact]
        public void ProtocolJsonFileRoundTripKeepsEnumMemberStrings()
        {
            string file = TempFile("protocol.json");
            Serialization.ToJsonFile(file, MakeProtocol());

            string json = File.ReadAllText(file);
            // Members are written as their EnumMember strings.
            Assert.Contains("\"ERRORED\"", json);
            Assert.Contains("\"AdvanceType\": \"NEXT\"", json);
            Assert.Contains("\"Running\"", json);
            Assert.Contains("\"CartridgeQC\"", json);
            // NEXT is written as "NEXT". The string "MANUAL" appears only when reading, in the
            // next test, where it is accepted as NEXT.
            Assert.DoesNotContain("MANUAL", json);

            var read = Serialization.FromJsonFile<InstrumentProtocol>(file);
            var op = read.Steps[0].Operations[0];
            Assert.Equal(ProtocolState.ERRORED, read.Steps[0].State);
            Assert.Equal(ProtocolAdvance.NEXT, op.AdvanceType);
            Assert.Equal(LEDColorType.Running, op.DisplayColorType);
            Assert.Equal(ProtocolOperationType.FULL_SCAN, op.InstrumentOperationID);
            // Lists initialised by the constructors are replaced, not appended to.
            Assert.Single(read.Steps);
            Assert.Single(read.Steps[0].Operations);
        }

        [Fact]
        public void FromJsonReadsAliasNamesAndGivesDefaultOnBadInput()
        {
            // "MANUAL" reads as NEXT and "Run" reads as Running, so reading accepts these alias
            // names beside the written ones.
            var op = "{\"AdvanceType\":\"MANUAL\",\"DisplayColorType\":\"Run\"}".FromJson<ProtocolOperation>();
            Assert.Equal(ProtocolAdvance.NEXT, op.AdvanceType);
            Assert.Equal(LEDColorType.Running, op.DisplayColorType);

            // Error logging is off for the two failures that are expected here, and the finally
            // block restores it for other tests.
            Serialization.LogError = false;
            try
            {
                Assert.Null("{ not json".FromJson<ProtocolOperation>());
                Assert.Null(Serialization.FromJsonFile<InstrumentProtocol>(TempFile("missing.json")));
            }
            finally
            {
                Serialization.LogError = true;
            }
        }

        [Fact]
        public void ProtocolWithAMissingStepsFileIsNotLoadedAndAnUnfinishedOperationExportsNoDuration()
        {
            string file = TempFile("protocol.pcl");
            var protocol = MakeProtocol();
            // The named steps file is not in the protocol's folder, so ReadFromFile returns null
            // rather than a protocol holding only its inline steps.
            protocol.StepsProtocolFile = "missing.stp";
            Serialization.ToJsonFile(file, protocol);
            Assert.Null(InstrumentProtocol.ReadFromFile(file, Path.GetDirectoryName(file)));

            protocol = MakeProtocol();
            // The operation has a start time but no end, so the single exported row has an empty
            // duration.
            protocol.Steps[0].Operations[0].StartedTime = DateTimeOffset.Now;
            var row = Assert.Single(protocol.Export());
            Assert.Equal("", row.Find(x => x.Item1 == "Op Duration (s)").Item2);
        }

        [Fact]
        public void ThermalDurationsSkipUnsetLimitsAndStartAtTheFirstStepForAnUnknownStep()
        {
            // Step a adds 10 + 1 + 1 = 12. Step b adds its 60 s wait, its 30 s hold and 1 + 1,
            // which is 92; its NaN fan wait adds nothing. A step not in the list counts from the
            // first step, so it gets the same total, and the holds alone give 12 + 32.
            var protocol = ("{\"ThermalSteps\":[" +
                "{\"ID\":\"a\",\"HoldDurationAfterReady\":10}," +
                "{\"ID\":\"b\",\"MaximumWaitForReadyDuration\":60,\"MaximumWaitForFanReadyDuration\":NaN,\"HoldDurationAfterReady\":30,\"ThermalReadyWhenStepComplete\":true}]}")
                .FromJson<TemperatureControlProtocol>();
            var unknown = new ThermalStep();

            // Each step adds its hold, 1 s for a fan schedule other than NoChange and 1 s more.
            Assert.Equal(12.0 + 92.0, protocol.GetMaxRemainingTemperatureReadyDuration());
            Assert.Equal(12.0 + 92.0, protocol.GetMaxRemainingTemperatureReadyDuration(unknown));
            Assert.Equal(12.0 + 32.0, protocol.GetRemainingHoldDuration(unknown));
        }

        [Fact]
        public void ApplicationPathsFollowTheApplicationType()
        {
            // The calibration log goes in a folder under a fixed parent for that application, and
            // the call leaves that folder in place on disk.
            string calLog = BranoTroEnvironment.GetApplicationFilePath(BranoTroApplicationType.Calibration, BranoTroPath.Logs, BranoTroEnvironment.RunLogFilename);
            Assert.Equal(BranoTroEnvironment.RunLogFilename, Path.GetFileName(calLog));
            Assert.Equal("SolmetoCal", new DirectoryInfo(Path.GetDirectoryName(calLog)).Parent.Name);
            Assert.True(Directory.Exists(Path.GetDirectoryName(calLog)));

            // The central workstation's log folder is one folder whichever name the caller uses.
            string central = BranoTroEnvironment.GetApplicationFilePath(BranoTroApplicationType.CentralPC, BranoTroPath.CentralAccumulation, BranoTroEnvironment.RunLogFilename);
            // For the central PC, the Logs and AppDataLog names resolve to the same path as
            // CentralAccumulation.
            Assert.Equal(central, BranoTroEnvironment.GetApplicationFilePath(BranoTroApplicationType.CentralPC, BranoTroPath.Logs, BranoTroEnvironment.RunLogFilename));
            Assert.Equal(central, BranoTroEnvironment.GetApplicationFilePath(BranoTroApplicationType.CentralPC, BranoTroPath.AppDataLog, BranoTroEnvironment.RunLogFilename));
            Assert.NotEqual(central, calLog);

            // Shipped configuration is found next to the program.
            string pageLoaded = BranoTroEnvironment.GetApplicationFilePath(BranoTroApplicationType.Calibration, BranoTroPath.Config, "page_loaded.xml");
            Assert.StartsWith(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar), pageLoaded);
        }

        [Fact]
        public void MakeStringPathSafeReplacesCharactersWindowsRejects()
        {
            // Each of / : \ | * and ? becomes an underscore, while spaces, letters and digits are
            // kept. The second case shows that dots are kept too.
            Assert.Equal("Run_1_ 2024_01_02 10_20_", BranoTroEnvironment.MakeStringPathSafe("Run/1: 2024\\01|02 10*20?"));
            Assert.Equal("plain name.json", BranoTroEnvironment.MakeStringPathSafe("plain name.json"));
        }
    }
}
