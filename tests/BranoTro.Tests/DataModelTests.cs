/*
 * Checks how shipped and hand-written config files become the instrument's configuration and the
 * central workstation's settings. SimulatedDevices reads module names from the
 * systemsetup/simulated_devices item of a running XML file. LoadShippedConfigWithSimulation then
 * deserializes the shipped SystemConfig.json and marks each named module as simulated. The
 * remaining tests cover the simulated camera's info-file lookup, thermal control, sensor-list
 * copies, and CentralSystemData's launch arguments and settings file. Tests that need their own
 * files write them under uniquely named temp paths and delete them in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using BranoTro.Common;
using BranoTro.DataModel;
using BrineTo.DataModel;
using Xunit;

namespace BranoTro.Tests
{
    /// <summary>
    /// BrineTo.DataModel SystemConfig with the shipped Config files, and BranoTro.DataModel CentralSystemData.
    /// </summary>
    public class DataModelTests
    {
        /// <summary>
        /// Resolves against the test assembly's folder, so the Config files have to be copied to
        /// the test output for these tests to find them.
        /// </summary>
        private static string ShippedConfig(string name)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config", name);
        }

        /// <summary>
        /// The module names listed under systemsetup/simulated_devices, read as InstrumentControl reads them.
        /// </summary>
        private static List<string> SimulatedDevices(string runningXml)
        {
            var doc = new XmlDocument();
            doc.Load(runningXml);
            // The leading // matches a systemsetup configuration at any depth, not only directly
            // under the document element.
            var item = doc.DocumentElement.SelectSingleNode("//configuration[@name='systemsetup']/item[@name='simulated_devices']");
            // The text of each child becomes one module name, in document order; the child element
            // names themselves are not checked.
            return item.ChildNodes.Cast<XmlNode>().Select(x => x.InnerText).ToList();
        }

        private static SystemConfig LoadShippedConfigWithSimulation(IEnumerable<string> simulatedDevices)
        {
            // A fresh SystemConfig is read on every call, so flags set in one test never reach
            // another.
            var config = Serialization.FromJsonFile<SystemConfig>(ShippedConfig("SystemConfig.json"));
            foreach (var name in simulatedDevices)
            {
                // The second test relies on this lookup finding XYZStage for the name "xyzstage",
                // and on it returning null for a name it does not know.
                var module = config.GetModuleDataByName(name);
                // Unknown names are skipped rather than added, so a stray entry in running.xml
                // cannot fail the load.
                if (module != null)
                {
                    module.IsSimulated = true;
                }
            }
            return config;
        }

        [Fact]
        public void ShippedConfig_WithShippedRunningXml_SimulatesEveryDevice()
        {
            var devices = SimulatedDevices(ShippedConfig("running.xml"));
            var config = LoadShippedConfigWithSimulation(devices);

            Assert.NotEmpty(devices);
            // The device name is passed as the message, so a failure reports which module was left
            // real.
            Assert.All(devices, name => Assert.True(config.GetModuleDataByName(name)?.IsSimulated, name));
            // The flags each device part reads to choose its simulated driver.
            Assert.True(config.IsSimulated);
            Assert.True(config.Thermal.IsSimulated && config.NI6001.IsSimulated && config.FTDI.IsSimulated);
            Assert.True(config.Focus.IsSimulated && config.Pump.IsSimulated && config.Clamp.IsSimulated);
            // A module the file does not list stays real.
            Assert.False(config.Network.IsSimulated);
        }

        [Fact]
        public void SimulationFlags_FollowOnlyTheListedModules()
        {
            string file = Path.Combine(Path.GetTempPath(), "dm-running-" + Guid.NewGuid().ToString("N") + ".xml");
            File.WriteAllText(file,
                "<root><configuration name=\"systemsetup\"><item name=\"simulated_devices\">" +
                "<device>xyzstage</device><device>NoSuchModule</device></item></configuration></root>");
            try
            {
                var config = LoadShippedConfigWithSimulation(SimulatedDevices(file));

                Assert.True(config.XYZStage.IsSimulated);
                // The camera alone is real, so the instrument as a whole is not simulated.
                Assert.False(config.Camera.IsSimulated);
                // One real module (the camera) is enough to make the whole instrument count as not
                // simulated.
                Assert.False(config.IsSimulated);
                Assert.Null(config.GetModuleDataByName("NoSuchModule"));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void SimulationFlag_IsNotStoredInSystemConfigJson()
        {
            var config = LoadShippedConfigWithSimulation(new[] { "Camera", "XYZStage" });
            Assert.True(config.IsSimulated);

            // A JSON round trip drops the flags, so after any reload they must be applied again
            // from the running XML.
            var reloaded = Serialization.FromJson<SystemConfig>(Serialization.ToJson(config));

            Assert.False(reloaded.Camera.IsSimulated);
            Assert.False(reloaded.IsSimulated);
        }

        [Fact]
        public void SimulatedImage_IsFoundInAnInfoFileOfTheDocumentedLayout()
        {
            string file = Path.Combine(Path.GetTempPath(), "dm-info-" + Guid.NewGuid().ToString("N") + ".txt");
            // Three header lines are followed by a tab-separated column header and one row:
            // channel 1, index 1, mode BF.
            File.WriteAllLines(file, new[] { "PreScan\tv1", "Total\t1", "PerChannel\t1", "Channel\tIndex\tMode\tFilename", "1\t1\tBF\t290426_1_0000_BF1.007" });
            try
            {
                var paths = new SimulatedCameraImage { PreScanInfoFilename = file };

                // A manual ready call (no channel info) asks for channel 1, scan 1, bright field.
                Assert.EndsWith("290426_1_0000_BF1.007", paths.GetSimulatedImageFilename(null, null));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void CoreWithoutThermalUnit_HasNoThermalControl()
        {
            // The CoreConfig is left at its defaults, so no thermal unit is set.
            var core = new MagneticCoreModuleData { InstalledCoreConfig = new CoreConfig() };

            Assert.False(core.HasThermalControl);
        }

        [Fact]
        public void ChannelSensorCopyList_KeepsTheSensorType()
        {
            var humidity = new ChannelSensor("RH", 3, null, "%", null, null, SensorType.Humidity);

            Assert.Equal(SensorType.Humidity, ChannelSensor.CopyList(new List<ChannelSensor> { humidity }).Single().Type);
        }

        [Fact]
        public void CentralSystemData_ReadsLaunchArguments()
        {
            var data = new CentralSystemData();

            // The first element is the program path; the update flag comes after it.
            data.SetLaunchArguments(new[] { "BranoTro.exe", "-UPDATE" });
            Assert.True(data.SoftwareUpdatePending);

            // Calling again without the flag clears it, so the value follows the latest arguments
            // and does not accumulate.
            data.SetLaunchArguments(new[] { "BranoTro.exe" });
            Assert.False(data.SoftwareUpdatePending);
        }

        [Fact]
        public void CentralSystemData_ReadsHostAddressFromSettingsFile()
        {
            string file = Path.Combine(Path.GetTempPath(), "dm-central-" + Guid.NewGuid().ToString("N") + ".json");
            // The file holds only the two host keys, so the test also shows that a partial
            // settings file loads.
            File.WriteAllText(file, "{ \"HostIP\": \"127.0.0.1\", \"HostPort\": 19000 }");
            try
            {
                var data = new CentralSystemData();
                data.LoadDefaultConfiguration(file);

                Assert.Equal("127.0.0.1", data.CentralPCConfig.HostIP);
                Assert.Equal(19000, data.CentralPCConfig.HostPort);
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
