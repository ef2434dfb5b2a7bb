// Jobs 4-12: the start, the laser configuration (simulated and from the hardware), configuration
// queries, FPGA registers, device information, configuration comparison, the hardware tree, dispose.
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using CZCANSRVLib;
using Xunit;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.MicControl;
using ZENLELIO.MTB.MicControl.MDS;
using ZENLELIO.MTB.Simulation;

namespace ZENLELIO.MTB.Tests
{
    /// <summary>
    /// Starts whole hosts through Host.Start and checks what the Dirac device, its CAN and LVDS
    /// parts and the laser module build from the configuration. Every root is disposed by using,
    /// even when an assert fails, so no host outlives its test.
    /// </summary>
    public class DeviceTests
    {
        /// <summary>
        /// The default configuration with DiracCan29 switched to not simulated, so laser
        /// configuration must come from CAN node descriptors and files instead of presets or local
        /// files. Started without a node filled by FillNode, its queries answer null, as the
        /// disconnected-query test shows.
        /// </summary>
        internal static XmlDocument NotSimulatedCan29()
        {
            XmlDocument configuration = Host.Configuration();
            configuration.Node("//Device[@UniqueName='DiracCan29']").SetAttribute("Simulated", "false");
            return configuration;
        }

        /// <summary>
        /// Writes one laser's descriptor: offset 32 holds the name, 35 the wavelength, 36 the
        /// power, 37 the switch bit and 34 the DAC calibration file name.
        /// </summary>
        private static void Laser(Can29Node node, ushort descriptor, string name, ushort wavelength, ushort power, ushort bit, string calibration)
        {
            node.SetDescriptor(descriptor, 32, name);
            node.SetDescriptor(descriptor, 35, wavelength);
            node.SetDescriptor(descriptor, 36, power);
            node.SetDescriptor(descriptor, 37, bit);
            node.SetDescriptor(descriptor, 34, calibration);
        }

        /// <summary>A node holding 488, 561 and 445 (sharing 488's curve), a bad switch bit, an empty name and a wavelength of 0.</summary>
        internal static Can29Node FillNode(MTBCtrlRoot root)
        {
            // Node 40 is the node the register tests fetch again with GetNode.
            Can29Node node = root.CanPort.AddNode(40);
            Laser(node, 17, "488 Obis", 488, 30, 5, "Cal488.cal");
            Laser(node, 18, "561 Jive", 561, 50, 6, "Cal561.cal");
            // Only the 640 laser's switch bit is bad here. The hardware test overwrites it with 3
            // or 10 and expects the laser to be dropped either way.
            Laser(node, 19, "640 bad bit", 640, 40, 3, "Cal640.cal");
            // This laser, with an empty name, and the one below with wavelength 0 are expected to
            // be left out as well, so only 445, 488 and 561 remain.
            Laser(node, 20, "", 405, 20, 4, "Cal405.cal");
            // 445 reuses Cal488.cal, so its AOTF line is expected to get that file's 3 entries.
            Laser(node, 21, "445 Cube", 445, 50, 7, "Cal488.cal");
            Laser(node, 22, "No wavelength", 0, 50, 8, "Cal561.cal");
            // Descriptor 32 names the AOTF file at offset 35 and the blanking curve file at 36;
            // the whitespace test blanks either of them.
            node.SetDescriptor(32, 35, "AOTF.cal");
            node.SetDescriptor(32, 36, "Blank.cal");
            // Tab-separated wavelength, frequency and power per line; 445 is later checked as
            // 87.91.
            node.AddFile("AOTF.cal", Encoding.UTF8.GetBytes("488\t79.34\t15.45\n561\t65.148\t16.1\n445\t87.91\t13.35\n640\t54.0\t18.0\n"));
            node.AddFile("Cal488.cal", Encoding.UTF8.GetBytes("linear\n3\n0.0\t0.0\n0.5\t0.4\n1.0\t1.0\n"));
            node.AddFile("Cal561.cal", Encoding.UTF8.GetBytes("linear\n2\n0.0\t0.0\n1.0\t1.0\n"));
            // The blanking curve ends at 0.8, which the hardware test reads back as MaxDACValue.
            node.AddFile("Blank.cal", Encoding.UTF8.GetBytes("linear\n2\n0.0\t0.0\n1.0\t0.8\n"));
            // The identity values below are read back one for one by the device information test.
            node.ApplicationName = "DiracFW";
            node.ApplicationVersion = "2.5";
            node.ApplicationDate = "2026-01-02";
            node.BIOSName = "Boot";
            node.BIOSVersion = "1.1";
            node.BIOSDate = "2025-05-06";
            node.CPUType = "C167";
            node.SerialNumber = "SN42";
            return node;
        }

        [Fact]
        public void StartBindsTheSixLasersOfTheDefaultRackInWavelengthOrder()
        {
            using (MTBCtrlRoot root = Host.Start())
            {
                // The default simulated configuration is expected to give the six rack lasers in
                // ascending wavelength. The first, 405, is bound to MTBLaserShutter6, and the
                // last, 638, switches with bit 9.
                MTBRTCtrlLaserModuleDirac module = root.Module();

                Assert.Equal(new short[] { 405, 445, 488, 514, 561, 638 }, module.Lasers.Select(l => l.LaserBeams[0].Wavelength));
                Assert.Equal("Laser 405 20mW", module.Lasers[0].Name);
                Assert.Equal(20, module.Lasers[0].Power);
                Assert.Equal("MTBLaserShutter6", ((MTBCtrlComponent)module.Lasers[0].LaserShutter).ID);
                Assert.Equal(9, ((MTBRTCtrlRTOnOffSwitch)module.Lasers[5].OnOffSwitch).OnOffSwitchBit);
                // LaserLines[4] is expected at 65.148 with a two-entry curve, and MTBCSULine5 must
                // hold that very object, not a copy.
                MTBRTCtrlAOTFLaserLineDirac line = (MTBRTCtrlAOTFLaserLineDirac)module.AOTF.LaserLines[4];
                Assert.Equal(65.148, line.Frequency, 3);
                Assert.Equal(2, line.DACCalibrationData.NumberOfEntries);
                Assert.Same(line, root.Dirac().Get<MTBRTCtrlLaserLine>("MTBCSULine5").AOTFLaserLine);
                Assert.False(root.Dirac().ConfigurationHasChanged);
                // The full configuration also holds components left out of the tree, as the
                // removable test shows, so a fresh start must show no change even among those.
                Assert.DoesNotContain(Enumerable.Range(0, root.Dirac().GetComponentCountFullConfig()), i => root.Dirac().GetComponentFullConfig(i).ConfigurationHasChanged);
            }
        }

        [Fact]
        public void LasersBeyondTheRackAreMarkedChanged()
        {
            XmlDocument configuration = Host.Configuration();
            configuration.Node("//Device[@UniqueName='DiracCan29']").SetAttribute("UniqueName", "Dirac1Can29");

            using (MTBCtrlRoot root = Host.Start(configuration))
            {
                MTBRTCtrlLaserModuleDirac module = root.Module();

                Assert.True(((MTBRTCtrlDeviceCan29Dirac)root.Dirac().Can29Device).IsDirac1());
                Assert.Equal(new short[] { 405, 488, 561 }, module.Lasers.Take(3).Select(l => l.LaserBeams[0].Wavelength));
                Assert.Equal(new[] { false, false, false, true, true, true }, module.Lasers.Select(l => l.ConfigurationHasChanged));
                Assert.True(module.Lasers[3].LaserBeams[0].ConfigurationHasChanged);
                Assert.True(module.AOTF.LaserLines[5].ConfigurationHasChanged);
                Assert.True(root.Dirac().Get<MTBCtrlComponent>("MTBTIRFLine4").ConfigurationHasChanged);
                Assert.False(root.Dirac().Get<MTBCtrlComponent>("MTBTIRFLine3").ConfigurationHasChanged);
            }
        }

        /// <summary>
        /// Both AOTF file names are expected to be read the same way.
        /// </summary>
        [Theory]
        [InlineData("AOTF Driver.cal")]
        [InlineData("AOTFcal.bin")]
        public void SimulatedConfigurationComesFromLocalCalibrationFiles(string aotfFile)
        {
            // A fresh temporary folder is the working directory during the start. The finally
            // block restores the previous directory before deleting the folder, even when an
            // assert fails, so later tests never run inside a deleted folder.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            string previousFolder = Directory.GetCurrentDirectory();
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "C:\\ZEN\\bin\\Laser_Module_DIRAC\\" + aotfFile), "488\t79.34\t15.45\n561\t65.148\t16.1\n");
            File.WriteAllText(Path.Combine(folder, "C:\\ZEN\\bin\\Laser_Module_DIRAC\\RtLine488.cal"), "linear\n3\n0.0\t0.0\n0.5\t0.3\n1.0\t1.0\n");
            Directory.SetCurrentDirectory(folder);
            try
            {
                using (MTBCtrlRoot root = Host.Start())
                {
                    MTBRTDiracConfigurationData data = root.Can29().GetRuntimeConfigurationData();

                    // The AOTF file lists only 488 and 561, giving two available lasers. Stair
                    // index 3 picks up the three-entry RtLine488.cal, index 1 keeps two entries,
                    // and the blanking curve keeps the preset's 4.
                    Assert.Equal(2, data.GetAvailableLaserConfigurations().Count);
                    Assert.Equal(3, data.GetLaserConfigurationForStairIndex(3).DACCalibrationData.NumberOfEntries);
                    Assert.Equal(2, data.GetLaserConfigurationForStairIndex(1).DACCalibrationData.NumberOfEntries);
                    Assert.Equal(4, data.AOTFDACCalibrationData.NumberOfEntries);
                    // Only the first two lasers stay unchanged, and the device matches neither
                    // Dirac1 nor Dirac2.
                    Assert.Equal(new[] { false, false, true, true, true, true }, root.Module().Lasers.Select(l => l.ConfigurationHasChanged));
                    Assert.False(root.Can29().IsDirac1());
                    Assert.False(root.Can29().IsDirac2());
                }
            }
            finally
            {
                Directory.SetCurrentDirectory(previousFolder);
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// The FillNode descriptors are expected to give 445, 488 and 561 in wavelength order, each
        /// module laser named Laser plus its descriptor name. The 445 line gets 3 curve entries
        /// from the shared Cal488.cal and frequency 87.91, and the blanking maximum is 0.8. Stair
        /// indices 2, 3 and 5 answer null, and switch bits 3 and 10 on the 640 laser must both be
        /// rejected.
        /// </summary>
        [Theory]
        [InlineData(3)]
        [InlineData(10)]
        public void HardwareConfigurationComesFromDescriptorsAndDeviceFiles(int badSwitchBit)
        {
            using (MTBCtrlRoot root = Host.Start(NotSimulatedCan29(), r => FillNode(r).SetDescriptor(19, 37, (ushort)badSwitchBit)))
            {
                MTBRTCtrlLaserModuleDirac module = root.Module();

                Assert.Equal(new short[] { 445, 488, 561 }, module.Lasers.Take(3).Select(l => l.LaserBeams[0].Wavelength));
                Assert.Equal("Laser 445 Cube", module.Lasers[0].Name);
                Assert.Equal(new[] { false, false, false, true, true, true }, module.Lasers.Select(l => l.ConfigurationHasChanged));
                Assert.Equal(3, ((MTBRTCtrlAOTFLaserLineDirac)module.AOTF.LaserLines[0]).DACCalibrationData.NumberOfEntries);
                Assert.Equal(87.91, module.AOTF.LaserLines[0].Frequency);
                Assert.Equal(0.8, root.Can29().GetRuntimeConfigurationData().AOTFDACCalibrationData.MaxDACValue);
                Assert.Null(root.Can29().GetLaserConfigurationForStairIndex(2));
                Assert.Null(root.Can29().GetLaserConfigurationForStairIndex(3));
                Assert.Null(root.Can29().GetLaserConfigurationForStairIndex(5));
            }
        }

        /// <summary>
        /// A single space as the 488 laser's curve file name, the AOTF file name or the blanking
        /// file name must not cost a laser: all three FillNode lasers are expected to stay.
        /// </summary>
        [Theory]
        [InlineData(17, 34)]
        [InlineData(32, 35)]
        [InlineData(32, 36)]
        public void AWhitespaceCalibrationIdentifierIsTakenAsMissing(int descriptor, int offset)
        {
            using (MTBCtrlRoot root = Host.Start(NotSimulatedCan29(), r => FillNode(r).SetDescriptor((ushort)descriptor, (ushort)offset, " ")))
            {
                Assert.Equal(3, root.Can29().GetRuntimeConfigurationData().NumberOfLaserConfigurations());
            }
        }

        [Fact]
        public void ConfigurationQueriesAnswerFromTheRackAndNullWhenDisconnected()
        {
            using (MTBCtrlRoot root = Host.Start())
            {
                MTBRTCtrlDeviceCan29Dirac can29 = root.Can29();

                // In the simulated default rack, stair index 3 is the 488 laser and index 2's
                // shutter is MTBLaserShutter3, while index 7 has no shutter.
                Assert.Equal(6, can29.GetAvailableLaserConfigurations().Count);
                Assert.Equal(488, can29.GetLaserConfigurationForStairIndex(3).LaserWavelength);
                Assert.Equal("MTBLaserShutter3", can29.GetLaserShutterByStairIndex(2).ID);
                Assert.Null(can29.GetLaserShutterByStairIndex(7));
                Assert.Equal("FadingRtAOM9.cal", can29.GetRuntimeConfigurationData().AOTFDACCalibrationData.CalibrationIdentifier);
            }
            // When not simulated with no filled CAN node, each query must answer null without
            // throwing, and the device must report its configuration changed.
            using (MTBCtrlRoot root = Host.Start(NotSimulatedCan29()))
            {
                Assert.Null(root.Can29().GetLaserConfigurationForStairIndex(3));
                Assert.Null(root.Can29().GetAvailableLaserConfigurations());
                Assert.Null(root.Can29().GetRuntimeConfigurationData());
                Assert.True(root.Dirac().ConfigurationHasChanged);
            }
        }

        [Fact]
        public void RegisterReadCombinesLowAndHighByte()
        {
            using (MTBCtrlRoot root = Host.Start(NotSimulatedCan29(), r => FillNode(r)))
            {
                // The low byte 0x34 sits at register 258 and the high byte 0x12 at 259; reading
                // LVDS offset 1 must combine them into 0x1234.
                Can29Node node = root.CanPort.GetNode(40);
                node.Registers[258] = new byte[] { 0x34 };
                node.Registers[259] = new byte[] { 0x12, 0x00 };
                ushort value;

                Assert.True(root.Can29().ReadLVDSRegister(1, out value));
                Assert.Equal(0x1234, value);
            }
        }

        /// <summary>
        /// Offsets 384 and 2 must fail even with one-byte replies stored in all four registers.
        /// Offset 1, which succeeds in the test above, must fail when its replies are empty or
        /// three bytes long.
        /// </summary>
        [Theory]
        [InlineData(384, 1)]
        [InlineData(2, 1)]
        [InlineData(1, 0)]
        [InlineData(1, 3)]
        public void RegisterReadFailsOutOfRangeWithoutAnswerOrWithAWrongLength(int offset, int replyBytes)
        {
            using (MTBCtrlRoot root = Host.Start(NotSimulatedCan29(), r => FillNode(r)))
            {
                Can29Node node = root.CanPort.GetNode(40);
                node.Registers[258] = new byte[replyBytes];
                node.Registers[259] = new byte[replyBytes];
                node.Registers[1024] = new byte[replyBytes];
                node.Registers[1025] = new byte[replyBytes];
                ushort value;

                Assert.False(root.Can29().ReadLVDSRegister((ushort)offset, out value));
            }
        }

        [Fact]
        public void DeviceInformationComesFromTheCan29Node()
        {
            using (MTBCtrlRoot root = Host.Start(NotSimulatedCan29(), r => FillNode(r)))
            {
                MTBRTCtrlDeviceDirac dirac = root.Dirac();

                // Each identity string set on node 40 by FillNode must come back unchanged through
                // the device, while the LVDS part reports its own application name Dirac and
                // version 1.0.
                Assert.Equal(new[] { "DiracFW", "2.5", "2026-01-02", "Boot", "1.1", "2025-05-06", "C167", "SN42" },
                    new[] { dirac.GetApplicationName(), dirac.GetApplicationVersion(), dirac.GetApplicationDate(), dirac.GetBIOSName(),
                            dirac.GetBIOSVersion(), dirac.GetBIOSDate(), dirac.GetCPUType(false), dirac.GetSerialNumber() });
                Assert.Equal("Dirac", dirac.LVDSDevice.GetApplicationName());
                Assert.Equal("1.0", dirac.LVDSDevice.GetApplicationVersion());
            }
        }

        [Fact]
        public void DeviceInformationWithoutCan29DeviceIsTheContainersOwn()
        {
            // Without the DiracCan29 device, the serial number is the empty string and the device
            // counts as changed.
            XmlDocument configuration = Host.Configuration();
            configuration.Node("//Device[@UniqueName='DiracCan29']").Remove();

            using (MTBCtrlRoot root = Host.Start(configuration))
            {
                Assert.Equal(string.Empty, root.Dirac().GetSerialNumber());
                Assert.True(root.Dirac().ConfigurationHasChanged);
            }
        }

        [Fact]
        public void TheSameConfigurationTwiceIsUnchangedAndAChangedComponentChangesTheDevice()
        {
            using (MTBCtrlRoot first = Host.Start())
            {
                // The first root stays open while later ones start, because it is the previous
                // configuration they are compared with; an identical configuration must leave the
                // device unchanged.
                using (MTBCtrlRoot same = Host.Start(previous: first))
                    Assert.False(same.Dirac().ConfigurationHasChanged);

                // Changing only the main shutter's OpenPosition must mark the device changed and
                // lower its accessibility to Read.
                XmlDocument changed = Host.Configuration();
                changed.Component("MTBMainShutter").SetAttribute("OpenPosition", "3");
                using (MTBCtrlRoot second = Host.Start(changed, previous: first))
                {
                    Assert.True(second.Dirac().ConfigurationHasChanged);
                    Assert.Equal(MTBAccessibility.Read, second.Dirac().Accessibility);
                }
            }
        }

        [Theory]
        [InlineData("true", null, false)]
        [InlineData("false", null, true)]
        [InlineData("true", "17", true)]
        public void AComponentMissingBeforeChangesTheDeviceUnlessRemovableOrASlaveChanged(string removable, string mdsPower, bool changed)
        {
            XmlDocument before = Host.Configuration();
            before.Component("MTBFRAPLine6").Remove();
            XmlDocument now = Host.Configuration();
            now.Component("MTBFRAPLine6").SetAttribute("Removable", removable);
            if (mdsPower != null)
                now.Node("//Line[@MDSLineId='1']").SetAttribute("Power", mdsPower);

            using (MTBCtrlRoot first = Host.Start(before))
            using (MTBCtrlRoot second = Host.Start(now, previous: first))
                Assert.Equal(changed, second.Dirac().ConfigurationHasChanged);
        }

        [Fact]
        public void InactiveComponentsAreIgnored()
        {
            // A copy of MTBFRAPLine6 under a new id with Active false must not count as a change
            // and must not appear even in the full configuration.
            XmlDocument now = Host.Configuration();
            XmlElement extra = (XmlElement)now.Component("MTBFRAPLine6").CloneNode(true);
            extra.SetAttribute("MTBId", "MTBExtraLine");
            extra.SetAttribute("Active", "false");
            now.Component("MTBFRAPLine6").ParentNode.AppendChild(extra);

            using (MTBCtrlRoot first = Host.Start())
            using (MTBCtrlRoot second = Host.Start(now, previous: first))
            {
                Assert.False(second.Dirac().ConfigurationHasChanged);
                Assert.Null(second.Dirac().GetComponentFullConfig("MTBExtraLine"));
            }
        }

        [Theory]
        [InlineData("MTBId", null)]
        [InlineData("Removable", "maybe")]
        public void AMalformedComponentThrows(string attribute, string value)
        {
            // Removing MTBId, or giving Removable a value that is not a boolean, must make loading
            // fail with MTBException code XmlDoesNotMatchXsd. The root is built directly with
            // LoadConfiguration instead of Host.Start.
            XmlDocument configuration = Host.Configuration();
            if (value == null)
                configuration.Component("MTBMainShutter").RemoveAttribute(attribute);
            else
                configuration.Component("MTBMainShutter").SetAttribute(attribute, value);

            MTBException exception = Assert.Throws<MTBException>(() => new MTBCtrlRoot().LoadConfiguration(configuration, null));
            Assert.Equal(MTBExceptionCode.XmlDoesNotMatchXsd, exception.Code);
        }

        [Fact]
        public void AChangedRemovableComponentLeavesTheTree()
        {
            // Under Dirac1, MTBLaser6 is among the changed lasers. Made removable, it is expected
            // to leave the component tree yet stay in the full configuration, while MTBLaser5, not
            // removable, stays in the tree.
            XmlDocument configuration = Host.Configuration();
            configuration.Node("//Device[@UniqueName='DiracCan29']").SetAttribute("UniqueName", "Dirac1Can29");
            configuration.Component("MTBLaser6").SetAttribute("Removable", "true");

            using (MTBCtrlRoot root = Host.Start(configuration))
            {
                Assert.Null(root.Dirac().GetComponent("MTBLaser6"));
                Assert.NotNull(root.Dirac().GetComponentFullConfig("MTBLaser6"));
                Assert.NotNull(root.Dirac().GetComponent("MTBLaser5"));
            }
        }

        [Fact]
        public void AnMdsWithoutEditRightsChangesTheContainer()
        {
            // An MDS device with only Read accessibility must mark the container changed and pass
            // Read on to it.
            XmlDocument configuration = Host.Configuration();
            configuration.Node("//Device[@UniqueName='DiracMDS']").SetAttribute("Accessibility", "Read");

            using (MTBCtrlRoot root = Host.Start(configuration))
            {
                Assert.True(root.Dirac().ConfigurationHasChanged);
                Assert.Equal(MTBAccessibility.Read, root.Dirac().Accessibility);
            }
        }

        [Fact]
        public void HardwareTreePreparationKeepsTheMirrorPortOnlyWithAMirror()
        {
            // The LaserMirrorPort IO object is expected only when the MTBDiracLaserMirror
            // component exists, while AOTFBlankingDac exists in both trees.
            XmlDocument withoutMirror = Host.Configuration();
            withoutMirror.Component("MTBDiracLaserMirror").Remove();

            using (MTBCtrlRoot root = Host.Start())
            using (MTBCtrlRoot other = Host.Start(withoutMirror))
            {
                Assert.NotNull(root.Dirac().LVDSDevice.RTWrapperManager.GetRtIoObject("LaserMirrorPort"));
                Assert.Null(other.Dirac().LVDSDevice.RTWrapperManager.GetRtIoObject("LaserMirrorPort"));
                Assert.NotNull(other.Dirac().LVDSDevice.RTWrapperManager.GetRtIoObject("AOTFBlankingDac"));
            }
        }

        [Fact]
        public void DisposeSendsTheClosingEventAndTheModulesPartsLetGo()
        {
            // References are taken before Dispose, so the asserts can inspect the same objects
            // afterwards.
            MTBCtrlRoot root = Host.Start();
            MTBRTCtrlDeviceDirac dirac = root.Dirac();
            MTBRTCtrlLaserModuleDirac module = root.Module();
            MTBRTCtrlLaserMirrorDirac mirror = module.LaserMirror;
            MTBRTCtrlAOTFChannelDirac channel = (MTBRTCtrlAOTFChannelDirac)module.AOTF.Channels[0];

            root.Dispose();

            // The simulation device must have recorded exactly one event, the closing one. The
            // mirror, main shutter, a laser shutter and an AOTF channel must have let go of their
            // module, IO port or MDS channel.
            Assert.Equal(MTBSimEvent.OnClosingSimEvent, Assert.Single(((MTBRTSimBase)dirac.SimulationDevice).Events));
            Assert.Null(mirror.LaserModule);
            Assert.Null(mirror.IoPort);
            Assert.Null(dirac.Get<MTBRTCtrlMainShutterDirac>("MTBMainShutter").LaserModule);
            Assert.Null(root.Can29().Get<MTBRTCtrlLaserShutterDirac>("MTBLaserShutter1").LaserModule);
            Assert.Null(channel.MDSChannel);
        }
    }
}
