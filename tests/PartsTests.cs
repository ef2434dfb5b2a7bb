// Jobs 19-25: AOTF channel allocation and programming, attenuators, shutters, the scanner mirror,
// lasers and beams, and a channel's frequency and power from a client.
using System;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Xunit;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.MicControl;
using ZENLELIO.MTB.MicControl.MDS;
using static ZENLELIO.MTB.Api.MTBOnOff;
using static ZENLELIO.MTB.Tests.Requests;

namespace ZENLELIO.MTB.Tests
{
    public class PartsTests
    {
        private class PlainAOTFLine : MTBRTCtrlAOTFLaserLine
        {
            public PlainAOTFLine(MTBRTCtrlLaserModule laserModule) : base(laserModule) { }
        }

        private static int?[] Allocation(MTBCtrlRoot root)
        {
            return root.Module().AOTF.LaserLines.Select(line => line.AOTFChannel == null ? (int?)null : line.AOTFChannel.AOTFChannelId).ToArray();
        }

        [Fact]
        public void WithoutMdsLinesTakeTheirConfiguredChannels()
        {
            XmlDocument configuration = Host.Configuration();
            configuration.Node("//Device[@UniqueName='DiracMDS']").Remove();

            using (MTBCtrlRoot root = Host.Start(configuration))
                Assert.Equal(new int?[] { null, 3, 2, null, 1, 4 }, Allocation(root));
        }

        [Fact]
        public void WithAControllableMdsLinesGoByFrequencyThenChannelIdThenFirstFree()
        {
            XmlDocument configuration = Host.Configuration();
            XmlElement mds = configuration.Node("//Controller");
            ((XmlElement)mds.ChildNodes[0]).SetAttribute("Frequency", "0");
            ((XmlElement)mds.ChildNodes[1]).SetAttribute("Frequency", "87.91");
            XmlNode channels = configuration.Node("//AOTF/Channels");
            for (int id = 5; id <= 6; id++)
            {
                XmlElement line = (XmlElement)mds.ChildNodes[3].CloneNode(true);
                line.SetAttribute("MDSLineId", id.ToString());
                line.SetAttribute("Frequency", "0");
                mds.AppendChild(line);
                XmlElement channel = (XmlElement)channels.ChildNodes[3].CloneNode(true);
                channel.SetAttribute("MTBId", "MTBAOTFChannel" + id);
                channel.SetAttribute("AOTFChannelId", id.ToString());
                channel["MDSLineId"].InnerText = id.ToString();
                channels.AppendChild(channel);
            }

            using (MTBCtrlRoot root = Host.Start(configuration))
            {
                Assert.Equal(new int?[] { 3, 2, 5, 6, 1, 4 }, Allocation(root));
                Assert.Equal(MTBAOTFControlMode.Yag, root.Module().AOTF.MDSController.ControlMode);
                Assert.Equal(new[] { 1, 2, 3, 4, 5, 6 }, root.Module().AOTF.LaserLines.Select(line => line.CurrentSetting.AllocationIndex));
            }
        }

        [Fact]
        public void AllocationIndicesCountOnlyAssignedLines()
        {
            using (MTBCtrlRoot root = Host.Start())
                Assert.Equal(new[] { 0, 1, 2, 0, 3, 4 }, root.Module().AOTF.LaserLines.Select(line => line.CurrentSetting.AllocationIndex));
        }

        [Fact]
        public void ANewLineReprogramsItsChannel()
        {
            using (MTBCtrlRoot root = Host.Start())
            {
                // Channels[2] is the third channel; its settled time is captured first so the test
                // can show that switching in a new line moves it later.
                MTBRTCtrlAOTFChannelDirac channel = (MTBRTCtrlAOTFChannelDirac)root.Module().AOTF.Channels[2];
                DateTime before = channel.LineSwitchingSettledTime;

                // Lines comes from the Requests helper and turns MTBCSULine1 on at intensity 50;
                // Execute sends it through the module, so the channel is picked by allocation
                // rather than set directly.
                Assert.True(root.Module().Execute(Lines(("MTBCSULine1", MTBOn, 50.0))));

                Assert.Equal("MTBLaserBeam1", channel.AOTFLaserLine.BeamID);
                Assert.Equal(3, channel.MDSChannel.MDSLineId);
                Assert.Equal(103.09, channel.MDSChannel.Frequency, 3);
                Assert.Equal(12.8, channel.MDSChannel.Power, 3);
                Assert.Equal(MTBOff, channel.MDSChannel.OnOff);
                Assert.Equal(new[] { 0.0, 1.0 }, root.Tree().GetDac(3).DacValues);
                Assert.Equal(0.5, root.Tree().GetDac(3).Value, 6);
                Assert.True(channel.LineSwitchingSettledTime > before);
                // Only the low five bits of RT IO port 2 are compared, so other bits of that port
                // don't affect the test.
                Assert.Equal(0x14u, root.Tree().RtIoPortGetValue(2) & 0x1F);
            }
        }

        [Fact]
        public void TheSameLineChangesOnlyItsIntensityAndAPlainLineIsRefused()
        {
            using (MTBCtrlRoot root = Host.Start())
            {
                MTBRTCtrlLaserModuleDirac module = root.Module();
                // Channel 0 keeps its current line; moving its MDS frequency to 70 first lets the
                // test see whether setting the same line again reprograms the MDS.
                MTBRTCtrlAOTFChannelDirac channel = (MTBRTCtrlAOTFChannelDirac)module.AOTF.Channels[0];
                DateTime switched = channel.LineSwitchingSettledTime;
                channel.MDSChannel.SetFrequency(70.0);

                Assert.True(channel.SetAOTFLaserLine(channel.AOTFLaserLine, MTBOn, 70.0));

                // Frequency stays at 70, DAC 1 reads 0.7 for intensity 70, bit 0 of port 2 is set
                // and the settled time is unchanged, so only the intensity was applied.
                Assert.Equal(70.0, channel.MDSChannel.Frequency);
                Assert.Equal(0.7, root.Tree().GetDac(1).Value, 6);
                Assert.Equal(1u, root.Tree().RtIoPortGetValue(2) & 1);
                Assert.Equal(switched, channel.LineSwitchingSettledTime);
                // PlainAOTFLine is not a Dirac line, and SetAOTFLaserLine returns false for it
                // instead of throwing.
                Assert.False(channel.SetAOTFLaserLine(new PlainAOTFLine(module), MTBOn, 10.0));
            }
        }

        [Fact]
        public void AChannelRefusesALineOutsideItsMdsFrequencyRange()
        {
            XmlDocument configuration = Host.Configuration();
            ((XmlElement)configuration.Node("//Controller").ChildNodes[2]).SetAttribute("MaxFrequency", "100");

            using (MTBCtrlRoot root = Host.Start(configuration))
            {
                MTBRTCtrlAOTFChannel channel = root.Module().AOTF.Channels[2];
                // Both the direct call and the Execute request fail, and the channel keeps a beam
                // other than MTBLaserBeam1, so a refused line leaves the old one in place.
                Assert.False(channel.SetAOTFLaserLine(root.Module().AOTF.LaserLines[0], MTBOn, 10.0));
                Assert.NotEqual("MTBLaserBeam1", channel.AOTFLaserLine.BeamID);
                Assert.False(root.Module().Execute(Lines(("MTBCSULine1", MTBOn, 50.0))));
            }
        }

        [Fact]
        public void AClientSetsAChannelsFrequencyAndPowerAndTheMdsLineOnlyWhenAvailable()
        {
            // The fourth MDS line is marked unavailable, which matters only for Channels[3] below.
            XmlDocument configuration = Host.Configuration();
            ((XmlElement)configuration.Node("//Controller").ChildNodes[3]).SetAttribute("Available", "false");

            using (MTBCtrlRoot root = Host.Start(configuration))
            {
                MTBRTCtrlAOTFChannelDirac channel = (MTBRTCtrlAOTFChannelDirac)root.Module().AOTF.Channels[1];
                // The two-argument SetFrequency sets frequency and power together, the
                // one-argument form keeps the power, and SetPower keeps the frequency, as the
                // three pairs of expected values show.
                Assert.True(channel.SetFrequency(70.5, 14.0));
                Assert.Equal(new[] { 70.5, 14.0 }, new[] { channel.MDSChannel.Frequency, channel.MDSChannel.Power });
                Assert.True(channel.SetFrequency(72.25));
                Assert.Equal(new[] { 72.25, 14.0 }, new[] { channel.MDSChannel.Frequency, channel.MDSChannel.Power });
                Assert.True(channel.SetPower(11.5));
                Assert.Equal(new[] { 72.25, 11.5 }, new[] { channel.MDSChannel.Frequency, channel.MDSChannel.Power });

                MTBRTCtrlAOTFChannelDirac unavailable = (MTBRTCtrlAOTFChannelDirac)root.Module().AOTF.Channels[3];
                // On the unavailable line the call still returns true and the channel's own
                // Frequency becomes 60, but the MDS channel keeps 54.06 and 18.45, so nothing
                // reaches the MDS.
                Assert.True(unavailable.SetFrequency(60.0, 10.0));
                Assert.Equal(60.0, unavailable.Frequency);
                Assert.Equal(new[] { 54.06, 18.45 }, new[] { unavailable.MDSChannel.Frequency, unavailable.MDSChannel.Power });
            }
        }

        [Fact]
        public void AChannelWithoutMdsLineIdIsABadConfiguration()
        {
            XmlDocument configuration = Host.Configuration();
            // Node returns the first Channel's MDSLineId child; without it LoadConfiguration
            // throws with BadConfigFile instead of starting.
            configuration.Node("//Channel/MDSLineId").Remove();

            MTBException exception = Assert.Throws<MTBException>(() => new MTBCtrlRoot().LoadConfiguration(configuration, null));
            Assert.Equal(MTBExceptionCode.BadConfigFile, exception.Code);
        }

        [Fact]
        public void AChannelCurveIsTakenOnlyWhenValid()
        {
            using (MTBCtrlRoot root = Host.Start())
            {
                // The first channel's attenuator is cast to its Dirac type to reach the
                // calibration data; the current data is kept by reference for Assert.Same.
                MTBRTCtrlRTAttenuatorDirac attenuator = (MTBRTCtrlRTAttenuatorDirac)root.Module().AOTF.Channels[0].Attenuator;
                MTBRTDACCalibrationData before = attenuator.DACCalibrationData;

                // An empty MTBRTDACCalibrationData is ignored: the attenuator keeps the same
                // object.
                attenuator.SetDACCalibrationData(new MTBRTDACCalibrationData());
                Assert.Same(before, attenuator.DACCalibrationData);

                MTBRTDACCalibrationData curve = new MTBRTDACCalibrationData();
                // A two-point linear curve; once accepted it becomes the attenuator's data, DAC
                // 1's values become 0.2 and 0.8, and intensity 50 maps to DAC 0.5.
                curve.InitFromFileContent("linear\n2\n0.0\t0.2\n1.0\t0.8\n");
                attenuator.SetDACCalibrationData(curve);
                Assert.Same(curve, attenuator.DACCalibrationData);
                Assert.Equal(new[] { 0.2, 0.8 }, root.Tree().GetDac(1).DacValues);
                Assert.Equal(0.5, attenuator.GetDacValueFromIntensity(50.0), 6);
            }
        }

        [Theory]
        [InlineData("false", 1.0, 100.0)]
        [InlineData("true", 0.2, 50.0)]
        public void TheBlankingAttenuatorFollowsItsCurveOnlyWithFadingCalibration(string fading, double dacAt40, double intensityAt021)
        {
            // The two rows differ only in UseFadingCalibration; with false the curve is ignored,
            // so intensity 40 gives DAC 1.0 and DAC 0.21 reads as 100, while with true the same
            // inputs give 0.2 and 50.
            XmlDocument configuration = Host.Configuration();
            configuration.Node("//UseFadingCalibration").InnerText = fading;
            MTBRTDACCalibrationData curve = new MTBRTDACCalibrationData();
            curve.InitFromFileContent("linear\n3\n0.0\t0.0\n0.5\t0.2\n1.0\t1.0\n");

            using (MTBCtrlRoot root = Host.Start(configuration))
            {
                MTBRTCtrlAOTFAttenuatorDirac blanking = (MTBRTCtrlAOTFAttenuatorDirac)root.Module().AOTF.Attenuator;
                blanking.SetDACCalibrationData(curve);

                Assert.Equal(dacAt40, blanking.GetDacValueFromIntensity(40.0));
                Assert.Equal(intensityAt021, blanking.GetIntensityFromDacValue(0.21));
                // DAC 0's MaxValue stays 1.0 in both rows, so the curve changes only the mapping,
                // not the DAC's range.
                Assert.Equal(1.0, root.Tree().GetDac(0).MaxValue);
            }
        }

        [Fact]
        public void ABlankingDacWithoutHardwareTreeIsChanged()
        {
            XmlDocument configuration = Host.Configuration();
            // Pointing the blanking attenuator at a DAC that the hardware tree lacks still lets
            // the host start, with ConfigurationHasChanged set.
            configuration.Node("//AOTF/Attenuator").SetAttribute("RtId", "NoSuchDac");

            using (MTBCtrlRoot root = Host.Start(configuration))
                Assert.True(root.Module().AOTF.Attenuator.ConfigurationHasChanged);
        }

        [Fact]
        public void ShuttersOpenAndCloseDirectlyAndTellTheModule()
        {
            using (MTBCtrlRoot root = Host.Start())
            {
                // The main shutter comes from the Dirac device and laser shutter 4 from the CAN29
                // device, yet both report into the module's current setting.
                MTBRTCtrlMainShutterDirac main = root.Dirac().Get<MTBRTCtrlMainShutterDirac>("MTBMainShutter");
                MTBRTCtrlLaserShutterDirac shutter = root.Can29().Get<MTBRTCtrlLaserShutterDirac>("MTBLaserShutter4");

                Assert.True(main.SetPosition((short)main.OpenPosition, MTBCmdSetModes.Synchronous));
                Assert.True(shutter.SetPosition("client", (short)shutter.OpenPosition, MTBCmdSetModes.Synchronous));

                Assert.True(main.IsOpen);
                Assert.True(shutter.IsOpen);
                MTBRTLaserModuleSetting current = root.Module().CurrentSetting;
                Assert.True(current.MainShutter.IsOpen);
                // Laser shutter 4 appears under MTBLaser3 in LaserSettings, so the settings key is
                // the laser and not the shutter's own id.
                Assert.True(current.LaserSettings["MTBLaser3"].Shutter.IsOpen);

                Assert.True(shutter.Close(MTBCmdSetModes.Synchronous));
                Assert.True(shutter.IsClosed);
                Assert.False(root.Module().CurrentSetting.LaserSettings["MTBLaser3"].Shutter.IsOpen);
                // Default settings differ: a laser shutter defaults to closed and the main shutter
                // to open.
                Assert.False(shutter.CreateDefaultSetting().IsOpen);
                Assert.True(main.CreateDefaultSetting().IsOpen);
            }
        }

        [Fact]
        public void APendingTargetDecidesIsOpenUntilTheShutterSettles()
        {
            XmlDocument configuration = Host.Configuration();
            // A settling time of 300 on the main shutter keeps it busy long enough to observe the
            // pending state.
            configuration.Component("MTBMainShutter").SetAttribute("SettlingTime", "300");

            using (MTBCtrlRoot root = Host.Start(configuration))
            {
                MTBRTCtrlMainShutterDirac main = root.Dirac().Get<MTBRTCtrlMainShutterDirac>("MTBMainShutter");

                // With MTBCmdSetNoWait, Open returns at once: IsOpen already follows the pending
                // target while Position still reads closed, until WaitReady (at most 5000) reports
                // the open position.
                Assert.True(main.Open(MTBCmdSetModes.MTBCmdSetNoWait));

                Assert.True(main.IsOpen);
                Assert.False(main.IsClosed);
                Assert.Equal(main.ClosedPosition, main.Position);
                Assert.True(main.WaitReady(5000));
                Assert.Equal(main.OpenPosition, main.Position);
            }
        }

        [Fact]
        public void UnderRcuAccessShuttersGoThroughTheModule()
        {
            XmlDocument configuration = Host.Configuration();
            // Adding RCU to the module's accessibility routes shutter moves through the module,
            // which then applies the module lock.
            configuration.Component("MTBLaserModule").SetAttribute("Accessibility", "Read, Control, RCU");

            using (MTBCtrlRoot root = Host.Start(configuration))
            {
                MTBRTCtrlLaserShutterDirac shutter = root.Can29().Get<MTBRTCtrlLaserShutterDirac>("MTBLaserShutter4");
                // The module is locked by "owner": a move from "client" throws, and one from
                // "owner" goes through and updates the module setting.
                root.Module().Lock("owner");

                Assert.Throws<MTBException>(() => shutter.SetPosition("client", (short)shutter.OpenPosition, MTBCmdSetModes.Synchronous));
                Assert.True(shutter.SetPosition("owner", (short)shutter.OpenPosition, MTBCmdSetModes.Synchronous));

                Assert.True(shutter.IsOpen);
                Assert.True(((MTBRTLaserModuleDiracSetting)root.Module().CurrentSetting).LaserSettings["MTBLaser3"].Shutter.IsOpen);
            }
        }

        [Fact]
        public void AFailedShutterCommandForcesTheSettledState()
        {
            // DeviceTests.NotSimulatedCan29 gives a CAN29 device whose commands fail; after the
            // failed Open the shutter is neither busy nor open, so it doesn't stay waiting for a
            // move that never happened.
            using (MTBCtrlRoot root = Host.Start(DeviceTests.NotSimulatedCan29()))
            {
                MTBRTCtrlLaserShutterDirac shutter = root.Can29().Get<MTBRTCtrlLaserShutterDirac>("MTBLaserShutter1");

                Assert.False(shutter.Open(MTBCmdSetModes.Synchronous));

                Assert.False(shutter.IsBusy);
                Assert.False(shutter.IsOpen);
            }
        }

        [Fact]
        public void TheMirrorMovesThroughTheModuleIntoItsIoPort()
        {
            using (MTBCtrlRoot root = Host.Start())
            {
                MTBRTCtrlLaserMirrorDirac mirror = root.Module().LaserMirror;
                // RT IO port 0 already holds 0x3CF5 after start, so the mirror made a first move
                // during startup.
                Assert.Equal(0x3CF5u, root.Tree().RtIoPortGetValue(0));

                Assert.True(mirror.SetPosition(2, MTBCmdSetModes.Synchronous));

                // Moving to position 2 writes 0x3CF6 to port 0, reads back as 2, and maps to
                // MTBTIRFLaserPort in both the mirror's and the module's setting.
                Assert.Equal(0x3CF6u, root.Tree().RtIoPortGetValue(0));
                Assert.Equal(2, mirror.ReadPosition());
                MTBRTLaserMirrorDiracSetting setting = mirror.CreateCurrentSetting(true);
                Assert.Equal("MTBTIRFLaserPort", setting.PortID);
                Assert.Equal("MTBTIRFLaserPort", ((MTBRTLaserModuleDiracSetting)root.Module().CurrentSetting).LaserMirror.PortID);
                // Position 4 is refused. The mapping helpers give 0x3CF5 for position 5 and
                // position 0 for port value 2, and the low-level command for position 3 targets
                // LaserMirrorPort with 0x3CF7.
                Assert.False(mirror.SetPosition(4, MTBCmdSetModes.Synchronous));
                Assert.Equal(0x3CF5u, mirror.GetPortValueForMirrorPosition(5));
                Assert.Equal(0, mirror.GetMirrorPositionFromPortValue(2));
                XElement command = mirror.CreateLLPNodeForSetPositionCmd(3, "move");
                Assert.Equal("LaserMirrorPort", (string)command.Attribute("RtId"));
                Assert.Equal(0x3CF7, (int)command.Attribute("Value"));
            }
        }

        [Fact]
        public void AMirrorPositionWithoutAPortIsNone()
        {
            XmlDocument configuration = Host.Configuration();
            // Element position 2 becomes Type None without a ComponentID; moving to 3 still works
            // and the module setting reports MTBNone as the port.
            XmlElement element = configuration.Node("//Element[@Position='2']");
            element.SetAttribute("Type", "None");
            element.RemoveAttribute("ComponentID");

            using (MTBCtrlRoot root = Host.Start(configuration))
            {
                Assert.True(root.Module().LaserMirror.SetPosition(3, MTBCmdSetModes.Synchronous));
                Assert.Equal(3, root.Module().LaserMirror.ReadPosition());
                Assert.Equal("MTBNone", ((MTBRTLaserModuleDiracSetting)root.Module().CurrentSetting).LaserMirror.PortID);
            }
        }

        [Theory]
        [InlineData("Read", null, MTBException.MTBErrUnknownDeviceAccessibility)]
        [InlineData(null, "", MTBException.MTBErrLocked)]
        [InlineData(null, "client", MTBException.MTBErrSetLockWrongId)]
        public void MirrorMovesNeedControlRightsAndNoForeignLock(string moduleAccess, string client, int error)
        {
            XmlDocument configuration = Host.Configuration();
            // A null moduleAccess keeps the default accessibility, and a null client becomes
            // "owner", the lock holder, so only the accessibility row fails for rights; the empty
            // id fails with MTBErrLocked and "client" with MTBErrSetLockWrongId.
            if (moduleAccess != null)
                configuration.Component("MTBLaserModule").SetAttribute("Accessibility", moduleAccess);

            using (MTBCtrlRoot root = Host.Start(configuration))
            {
                MTBRTCtrlLaserMirrorDirac mirror = root.Module().LaserMirror;
                mirror.Lock("owner");

                MTBException exception = Assert.Throws<MTBException>(() => mirror.SetPosition(client ?? "owner", 2, MTBCmdSetModes.Synchronous));
                Assert.Equal(error, exception.ErrorNumber);
            }
        }

        [Fact]
        public void AMirrorMoveWithoutAMirrorIsRefused()
        {
            XmlDocument configuration = Host.Configuration();
            // With the mirror component removed, the module's SetLaserMirrorPosition returns false
            // instead of throwing.
            configuration.Component("MTBDiracLaserMirror").Remove();

            using (MTBCtrlRoot root = Host.Start(configuration))
            {
                Assert.False(root.Module().SetLaserMirrorPosition(string.Empty, 1, MTBCmdSetModes.Synchronous, -1));
            }
        }

        [Fact]
        public void AMirrorWithoutItsIoPortIsChangedAndMakesNoFirstMove()
        {
            XmlDocument configuration = Host.Configuration();
            // An unknown IO port marks the mirror as changed: port 0 stays 0 because no first move
            // happens, set commands become dummy ones, and the current port id is empty.
            configuration.Node("//IoPortRtId").InnerText = "NoSuchPort";

            using (MTBCtrlRoot root = Host.Start(configuration))
            {
                MTBRTCtrlLaserMirrorDirac mirror = root.Module().LaserMirror;

                Assert.True(mirror.ConfigurationHasChanged);
                Assert.Equal(0u, root.Tree().RtIoPortGetValue(0));
                Assert.Equal("LowLevelProtocolDummySetValueCommand", (string)mirror.CreateLLPNodeForSetPositionCmd(2, "move").Parent.Attribute("Type"));
                Assert.Equal(string.Empty, mirror.CreateCurrentSetting(true).PortID);
            }
        }

        [Fact]
        public void ALaserWithAShutterDropsAChangedOnOffSwitch()
        {
            XmlDocument configuration = Host.Configuration();
            // An unknown RtId on the first laser's switch leaves that laser changed with a null
            // OnOffSwitch, while the second laser is unaffected.
            configuration.Node("//OnOffSwitch[@MTBId='MTBLaserSwitch1']").SetAttribute("RtId", "NoSuchPort");

            using (MTBCtrlRoot root = Host.Start(configuration))
            {
                Assert.True(root.Module().Lasers[0].ConfigurationHasChanged);
                Assert.Null(root.Module().Lasers[0].OnOffSwitch);
                Assert.False(root.Module().Lasers[1].ConfigurationHasChanged);
            }
        }
    }
}
