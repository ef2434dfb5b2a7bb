// Jobs 13-18: applying settings, validation, default and current settings, realtime settings, the
// interactive sequence and the wait with the monitor diode.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using CZCANSRVLib;
using log4net;
using log4net.Appender;
using log4net.Config;
using Xunit;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.MicControl;
using static ZENLELIO.MTB.Api.MTBOnOff;
using static ZENLELIO.MTB.Tests.Requests;

namespace ZENLELIO.MTB.Tests
{
    /// <summary>
    /// Each test starts its own root from the shipped configuration and disposes it in a using
    /// block, so no module state carries over between tests.
    /// </summary>
    public class LaserModuleTests
    {
        private static MTBRTCtrlLaserShutterDirac Shutter(MTBCtrlRoot root, int laser)
        {
            // Laser numbers here are 1-based, as in the line names: Shutter(root, 3) reads
            // Lasers[2].
            return (MTBRTCtrlLaserShutterDirac)root.Module().Lasers[laser - 1].LaserShutter;
        }

        private static MTBRTLaserModuleDiracSetting Current(MTBCtrlRoot root)
        {
            // The cast to the Dirac setting type gives access to the LineSettings and
            // LaserSettings dictionaries, which the tests read by name.
            return (MTBRTLaserModuleDiracSetting)root.Module().CurrentSetting;
        }

        [Fact]
        public void ApplyingLinesSwitchesLasersOpensShuttersAndProgramsTheChannels()
        {
            using (MTBCtrlRoot root = Host.Start())
            {
                MTBRTCtrlLaserModuleDirac module = root.Module();

                Assert.True(module.Execute(Lines(("MTBCSULine3", MTBOn, 40.0), ("MTBCSULine5", MTBOn, 60.0))));

                // Lasers is 0-based, so index 2 is laser 3 and index 4 is laser 5; laser 1 was not
                // requested and must stay off.
                Assert.Equal(MTBOn, module.Lasers[2].GetOnOff());
                Assert.Equal(MTBOn, module.Lasers[4].GetOnOff());
                Assert.Equal(MTBOff, module.Lasers[0].GetOnOff());
                Assert.True(Shutter(root, 3).IsOpen);
                Assert.True(Shutter(root, 5).IsOpen);
                Assert.False(Shutter(root, 1).IsOpen);
                Assert.True(module.MainShutter.IsOpen);
                MTBRTCtrlAOTFChannelDirac channel = (MTBRTCtrlAOTFChannelDirac)module.AOTF.Channels[1];
                Assert.Equal(79.34, channel.MDSChannel.Frequency, 3);
                Assert.Equal(15.45, channel.MDSChannel.Power, 3);
                Assert.Equal(new[] { 0.0, 1.0 }, root.Tree().GetDac(2).DacValues);
                Assert.Equal(0.4, root.Tree().GetDac(2).Value, 6);
                Assert.Equal(0.6, root.Tree().GetDac(1).Value, 6);
                Assert.Equal(0x13u, root.Tree().RtIoPortGetValue(2));
                MTBRTLaserModuleDiracSetting current = Current(root);
                Assert.Equal(MTBOn, current.LineSettings["MTBCSULine3"].OnOff);
                Assert.Equal(40.0, current.LineSettings["MTBCSULine3"].Intensity);
                // MTBTIRFLine3 stays off although it shares laser 3 with MTBCSULine3, because
                // settings are kept per line and not per laser.
                Assert.Equal(MTBOff, current.LineSettings["MTBTIRFLine3"].OnOff);
            }
        }

        [Fact]
        public void ALineOfAnotherPortSwitchesTheFirstPortOffAndMovesTheMirror()
        {
            using (MTBCtrlRoot root = Host.Start())
            {
                MTBRTCtrlLaserModuleDirac module = root.Module();
                module.Execute(Lines(("MTBCSULine3", MTBOn, 40.0)));

                // The earlier CSU line is not named in this request, yet it must end up off,
                // because only one port can be lit and the mirror moves to the TIRF port.
                Assert.True(module.Execute(Lines(("MTBTIRFLine5", MTBOn, 50.0))));

                MTBRTLaserModuleDiracSetting current = Current(root);
                Assert.Equal(MTBOff, current.LineSettings["MTBCSULine3"].OnOff);
                Assert.Equal(MTBOn, current.LineSettings["MTBTIRFLine5"].OnOff);
                Assert.Equal("MTBTIRFLaserPort", current.LaserMirror.PortID);
                Assert.Equal(0x3CF6u, root.Tree().RtIoPortGetValue(0));
                Assert.Equal(2, module.LaserMirror.GetPosition(true));
            }
        }

        [Fact]
        public void TheFrapPortGoingDarkReturnsTheMirrorToItsDefaultPosition()
        {
            using (MTBCtrlRoot root = Host.Start())
            {
                MTBRTCtrlLaserModuleDirac module = root.Module();
                module.Execute(Lines(("MTBFRAPLine3", MTBOn, 40.0)));
                Assert.Equal(3, module.LaserMirror.GetPosition(true));

                module.Execute(Lines(("MTBFRAPLine3", MTBOff, double.NaN)));

                // Once no FRAP line is on, the mirror goes back to position 1, the CSU port,
                // without being asked to.
                Assert.Equal(1, module.LaserMirror.GetPosition(true));
                Assert.Equal("MTBCSULaserPort", Current(root).LaserMirror.PortID);
            }
        }

        [Fact]
        public void ALineLosingItsChannelClosesItsLaserShutter()
        {
            using (MTBCtrlRoot root = Host.Start())
            {
                MTBRTCtrlLaserModuleDirac module = root.Module();
                module.Execute(Lines(("MTBCSULine2", MTBOn, 40.0)));
                Assert.True(Shutter(root, 2).IsOpen);

                module.Execute(Lines(("MTBCSULine2", MTBOff, double.NaN), ("MTBCSULine1", MTBOn, 30.0)));

                Assert.True(Shutter(root, 2).IsClosed);
                Assert.True(Shutter(root, 1).IsOpen);
                Assert.Equal(3, module.AOTF.LaserLines[0].AOTFChannel.AOTFChannelId);
                Assert.Null(module.AOTF.LaserLines[1].AOTFChannel);
            }
        }

        public static IEnumerable<object[]> RefusedRequests()
        {
            // Each case is one argument array: an unknown line, an intensity above 100, a negative
            // intensity, two lines on different ports, and five CSU lines switched on together.
            yield return new object[] { Lines(("MTBNoSuchLine", MTBOn, 10.0)) };
            yield return new object[] { Lines(("MTBCSULine3", MTBOn, 120.0)) };
            yield return new object[] { Lines(("MTBCSULine3", MTBOn, -1.0)) };
            yield return new object[] { Lines(("MTBCSULine3", MTBOn, 10.0), ("MTBTIRFLine5", MTBOn, 10.0)) };
            yield return new object[] { Lines(Enumerable.Range(1, 5).Select(i => ("MTBCSULine" + i, MTBOn, 10.0)).ToArray()) };
        }

        [Theory]
        [MemberData(nameof(RefusedRequests))]
        public void InvalidRequestsAreRefusedAndChangeNothing(MTBRTLaserModuleSetting request)
        {
            using (MTBCtrlRoot root = Host.Start())
            {
                Assert.False(root.Module().Execute(request));
                Assert.Equal(MTBRTValidationResult.Invalidated, root.Module().Validate(request));
                // Every line still being off shows that a refused request is rejected as a whole
                // and never partly applied.
                Assert.All(Current(root).LineSettings.Values, line => Assert.Equal(MTBOff, line.OnOff));
            }
        }

        [Fact]
        public void ValidateAndResultingSettingLeaveTheCurrentSettingAlone()
        {
            using (MTBCtrlRoot root = Host.Start())
            {
                MTBRTCtrlLaserModuleDirac module = root.Module();
                MTBRTLaserModuleSetting first = Lines(("MTBCSULine3", MTBOn, 40.0));
                MTBRTLaserModuleSetting second = Lines(("MTBCSULine5", MTBOn, 20.0));
                MTBRTLaserModuleSetting many = Lines(("MTBCSULine1", MTBOn, 1.0), ("MTBCSULine2", MTBOn, 1.0), ("MTBCSULine4", MTBOn, 1.0));
                IMTBRTLaserModuleSetting result;

                // A single request validates only partially, the pair first+second is Valid, and
                // adding the three-line request brings the array back to PartiallyValidated.
                Assert.Equal(MTBRTValidationResult.PartiallyValidated, module.Validate(first));
                Assert.Equal(MTBRTValidationResult.Valid, module.Validate(new IMTBRTLaserModuleSetting[] { first, second }));
                Assert.Equal(MTBRTValidationResult.PartiallyValidated, module.Validate(new IMTBRTLaserModuleSetting[] { first, second, many }));

                Assert.Equal(MTBRTValidationResult.PartiallyValidated, module.GetResultingSetting(first, out result));
                MTBOnOff onOff;
                Assert.True(result.GetLineOnOff("MTBCSULine3", out onOff) && onOff == MTBOn);
                Assert.True(result.GetLineOnOff("MTBCSULine5", out onOff) && onOff == MTBOff);

                Assert.Equal(MTBRTValidationResult.PartiallyValidated, module.GetResultingSetting(first, second, out result));
                double intensity;
                Assert.True(result.GetLineOnOff("MTBCSULine3", out onOff) && onOff == MTBOn);
                Assert.True(result.GetLineIntensity("MTBCSULine5", out intensity) && intensity == 20.0);
                Assert.Equal(MTBOff, Current(root).LineSettings["MTBCSULine3"].OnOff);
            }
        }

        [Fact]
        public void DefaultCurrentAndTracedSettingsShowTheModulesState()
        {
            MemoryAppender appender = new MemoryAppender();
            var repository = LogManager.GetRepository(typeof(MTBRTCtrlLaserModuleDirac).Assembly);
            // The memory appender is attached to the module assembly's log repository; the finally
            // block resets that repository so later tests do not keep logging into this appender.
            BasicConfigurator.Configure(repository, appender);
            try
            {
                using (MTBCtrlRoot root = Host.Start())
                {
                    MTBRTCtrlLaserModuleDirac module = root.Module();
                    MTBRTLaserModuleDiracSetting setting = (MTBRTLaserModuleDiracSetting)module.CreateDefaultSetting();
                    // A fresh default setting holds all 18 lines with the main shutter open, each
                    // laser shutter closed and the mirror at position 0.
                    Assert.Equal(18, setting.LineSettings.Count);
                    Assert.True(setting.MainShutter.IsOpen);
                    Assert.False(setting.LaserSettings["MTBLaser3"].Shutter.IsOpen);
                    Assert.Equal(0, setting.LaserMirror.Position);

                    module.Execute(Lines(("MTBCSULine3", MTBOn, 40.0)));
                    module.ResyncSetting(setting, true);

                    Assert.Equal(MTBOn, setting.LaserSettings["MTBLaser3"].OnOff);
                    Assert.True(setting.LaserSettings["MTBLaser3"].Shutter.IsOpen);
                    Assert.Equal(MTBOn, setting.LineSettings["MTBCSULine3"].OnOff);
                    Assert.Equal(40.0, setting.LineSettings["MTBCSULine3"].Intensity);
                    Assert.Equal(1, setting.LaserMirror.Position);
                    Assert.Contains(appender.GetEvents(), e => e.RenderedMessage.Contains("MTBCSULine3 (MTBOn, 40 ), Laser MTBOn, LaserShutter open AOTFChannel(2) (MTBOn, 40 )"));
                }
            }
            finally
            {
                repository.ResetConfiguration();
            }
        }

        private static string[] Commands(string realtimeSetting)
        {
            // Collects the Name attribute of every descendant in document order and skips elements
            // that have none, so the array lists the steps in order.
            return XElement.Parse(realtimeSetting).Descendants().Select(e => (string)e.Attribute("Name")).Where(n => n != null).ToArray();
        }

        /// <summary>Each command's target as "RtId.Bit=Value" (no ".Bit" for a DAC).</summary>
        private static string[] Values(string realtimeSetting)
        {
            // Only elements carrying RtId count. An element with RtId AOTFSwitchPort, Bit 4 and
            // Value 0 gives "AOTFSwitchPort.4=0", and a DAC element without Bit gives
            // "AOTFChannelDac1=0.8".
            return XElement.Parse(realtimeSetting).Descendants().Where(e => e.Attribute("RtId") != null)
                .Select(e => (string)e.Attribute("RtId") + (e.Attribute("Bit") == null ? "" : "." + (string)e.Attribute("Bit")) + "=" + (string)e.Attribute("Value")).ToArray();
        }

        [Fact]
        public void RealtimeSettingsGiveAFullFirstStepAndThenTheDifferences()
        {
            using (MTBCtrlRoot root = Host.Start())
            {
                object start;
                string[] lists;

                // Four requests give one start setting and one command list each, and the whole
                // sequence validates as Valid.
                Assert.Equal(MTBRTValidationResult.Valid, root.Module().GetRealtimeSettings(new IMTBRTLaserModuleSetting[]
                {
                    Lines(("MTBCSULine3", MTBOn, 40.0)),
                    Lines(("MTBCSULine3", MTBOff, double.NaN), ("MTBCSULine5", MTBOn, 30.0)),
                    Lines(("MTBCSULine5", MTBOn, 80.0)),
                    Lines(("MTBCSULine5", MTBOff, double.NaN))
                }, out start, out lists));

                MTBRTAOTFSetting aotf = ((MTBRTLaserModuleDiracSetting)start).AOTFSettings[0];
                // Channels are assigned for the whole sequence at the start: beam 3 gets channel 2
                // and beam 5 gets channel 1, and every beam begins off.
                Assert.Equal(2, aotf.LineSettings["MTBLaserBeam3"].AOTFChannelId);
                Assert.Equal(1, aotf.LineSettings["MTBLaserBeam5"].AOTFChannelId);
                Assert.All(aotf.LineSettings.Values, beam => Assert.Equal(MTBOff, beam.OnOff));
                Assert.Equal(4, lists.Length);
                // The first list is complete. It switches blanking off, then sets the switch and
                // DAC of each laser the sequence uses, including laser 5 although it is off in
                // step one, and ends by setting the blanking DAC and switching blanking on.
                Assert.Equal(new[] { "set Blanking switch", "set switch of laser MTBLaser5 (561nm)", "set DAC of laser MTBLaser5 (561nm)",
                                     "set switch of laser MTBLaser3 (488nm)", "set DAC of laser MTBLaser3 (488nm)", "set Blanking DAC", "set Blanking switch" },
                             Commands(lists[0]));
                Assert.Equal(new[] { "AOTFSwitchPort.4=0", "AOTFSwitchPort.0=0", "AOTFChannelDac1=0.8", "AOTFSwitchPort.1=1", "AOTFChannelDac2=0.4", "AOTFBlankingDac=1", "AOTFSwitchPort.4=1" },
                             Values(lists[0]));
                // Each later list holds only what changed: step 2 switches laser 3 off and laser 5
                // on, step 3 only changes laser 5's DAC (30 to 80), and step 4 touches blanking
                // and laser 5's switch.
                Assert.Equal(new[] { "set switch of laser MTBLaser3 (488nm)", "set DAC of laser MTBLaser5 (561nm)", "set switch of laser MTBLaser5 (561nm)" },
                             Commands(lists[1]));
                Assert.Equal(new[] { "set DAC of laser MTBLaser5 (561nm)" }, Commands(lists[2]));
                Assert.Equal(new[] { "set Blanking switch", "set Blanking DAC", "set switch of laser MTBLaser5 (561nm)" }, Commands(lists[3]));
            }
        }

        [Fact]
        public void RealtimeSettingsMoveTheMirrorAndWaitWhenThePortChanges()
        {
            using (MTBCtrlRoot root = Host.Start())
            {
                object start;
                string[] lists;

                root.Module().GetRealtimeSettings(new IMTBRTLaserModuleSetting[]
                {
                    Lines(("MTBCSULine3", MTBOn, 40.0)), Lines(("MTBTIRFLine3", MTBOn, 40.0))
                }, out start, out lists);

                string[] second = Commands(lists[1]);
                // Going from the CSU port to the TIRF port inserts a mirror move to position 2,
                // and the step's last command waits for the mirror.
                Assert.Contains("set mirror port, position = 2 , portID = MTBTIRFLaserPort", second);
                Assert.Equal("wait for mirror", second[second.Length - 1]);
                XElement move = XElement.Parse(lists[1]).Descendants("RtIoSetValueSubCmd").Single(e => (string)e.Attribute("RtId") == "LaserMirrorPort");
                // The move must be a sub-command of the low-level I/O set-value command; the
                // expected raw value is compared as a string.
                Assert.Equal("LowLevelProtocolRtIoSetValueCommand", move.Parent.Name.LocalName);
                Assert.Equal("15606", (string)move.Attribute("Value"));
            }
        }

        [Fact]
        public void RealtimeSettingsComeInGroupsAndNeedEnoughChannels()
        {
            using (MTBCtrlRoot root = Host.Start())
            {
                object start;
                IList lists;

                // When an ArrayList of request arrays is passed, the result comes back grouped in
                // the same way: one list for the first group and two for the second.
                Assert.Equal(MTBRTValidationResult.Valid, root.Module().GetRealtimeSettings(new ArrayList
                {
                    new IMTBRTLaserModuleSetting[] { Lines(("MTBCSULine3", MTBOn, 40.0)) },
                    new IMTBRTLaserModuleSetting[] { Lines(("MTBCSULine5", MTBOn, 40.0)), Lines(("MTBCSULine5", MTBOff, double.NaN)) }
                }, out start, out lists));
                Assert.Equal(new[] { 1, 2 }, lists.Cast<string[]>().Select(group => group.Length));

                string[] none;
                // Five lines together validate only partially, and no command lists are produced
                // at all: the output is null, not empty.
                Assert.Equal(MTBRTValidationResult.PartiallyValidated, root.Module().GetRealtimeSettings(
                    Enumerable.Range(1, 5).Select(i => (IMTBRTLaserModuleSetting)Lines(("MTBCSULine" + i, MTBOn, 10.0))).ToArray(), out start, out none));
                Assert.Null(none);
            }
        }

        [Fact]
        public void RealtimeModeStopsTheDiodesMonitoringAndRefusesMirrorMoves()
        {
            using (MTBCtrlRoot root = Host.Start())
            {
                MTBRTCtrlLaserModuleDirac module = root.Module();
                MTBCtrlBase diode = root.Can29().Get<MTBCtrlBase>("MTBLaserModuleMonitorDiode");
                // Monitoring is started under the key "LaserModule" so the test can see that
                // entering realtime mode stops it.
                diode.StartMonitoring("LaserModule");
                object start;
                string[] lists;
                module.GetRealtimeSettings(new IMTBRTLaserModuleSetting[] { Lines(("MTBCSULine3", MTBOn, 40.0)) }, out start, out lists);

                Assert.True(module.StartRealtimeMode(start));

                Assert.False(diode.IsMonitoring);
                Assert.Equal(MTBOn, module.Lasers[2].GetOnOff());
                // In realtime mode the mirror refuses a direct move, and it stays at position 1,
                // the CSU port of the start setting.
                Assert.False(module.LaserMirror.SetPosition(2, MTBCmdSetModes.Synchronous));
                Assert.Equal(1, module.LaserMirror.GetPosition(true));
            }
        }

        [Fact]
        public void AnInteractiveSequenceExecutesItsMatchingStepsUntilARequestMatchesNone()
        {
            using (MTBCtrlRoot root = Host.Start())
            {
                MTBRTCtrlLaserModuleDirac module = root.Module();

                Assert.True(module.StartInteractiveSequence(new IMTBRTLaserModuleSetting[]
                {
                    Lines(("MTBCSULine3", MTBOn, 40.0), ("MTBCSULine5", MTBOff, double.NaN)),
                    Lines(("MTBCSULine3", MTBOn, 40.0), ("MTBCSULine5", MTBOn, 30.0))
                }));
                Assert.True(Shutter(root, 5).IsOpen);

                // A request within a small distance of a step (40.004 against 40.0) counts as that
                // step, and the step's own value is stored, not the requested one.
                Assert.True(module.Execute(Lines(("MTBCSULine3", MTBOn, 40.004), ("MTBCSULine5", MTBOff, double.NaN))));
                Assert.Equal(40.0, Current(root).LineSettings["MTBCSULine3"].Intensity);
                Assert.True(module.Execute(Lines(("MTBCSULine3", MTBOn, 40.0), ("MTBCSULine5", MTBOn, 30.004))));
                Assert.Equal(30.0, Current(root).LineSettings["MTBCSULine5"].Intensity);

                // Intensity 41 matches no step, which ends the sequence; after that, 40.004 is
                // stored exactly as sent.
                module.Execute(Lines(("MTBCSULine3", MTBOn, 41.0)));
                module.Execute(Lines(("MTBCSULine3", MTBOn, 40.004)));
                Assert.Equal(40.004, Current(root).LineSettings["MTBCSULine3"].Intensity);
            }
        }

        /// <summary>
        /// Switches the 488 nm line on; MDS line 2 is moved off its frequency, so that line gets its
        /// channel in the same request. A wait that never ends fails the test instead of hanging it.
        /// </summary>
        private static int ReadingsLeftAfterASetting(bool switching, string simulated, params int[] readings)
        {
            XmlDocument configuration = Host.Configuration();
            // With Simulated set to "false" the Can29 device uses the test node instead of its
            // simulation; "true" keeps the simulation.
            configuration.Node("//Device[@UniqueName='DiracCan29']").SetAttribute("Simulated", simulated);
            configuration.Node("//Line[@MDSLineId='2']").SetAttribute("Frequency", "0");
            // The switch is static and shared by every root, so the finally block always turns it
            // off again, even when an assert fails.
            MTBRTCtrlLaserModuleDirac.MonitorChannelSwitching.Enabled = switching;
            try
            {
                Can29Node node = null;
                // The prepare hook captures the test node from DeviceTests.FillNode before the
                // configuration is loaded, so the readings can be queued on it afterwards.
                using (MTBCtrlRoot root = Host.Start(configuration, r => node = DeviceTests.FillNode(r)))
                {
                    // Readings are queued only after startup, so none is used up before the
                    // request runs.
                    foreach (int reading in readings)
                        node.DiodeReadings.Enqueue(reading);

                    // Execute runs on a task so the test thread can stop waiting after 5000 ms.
                    Task<bool> execute = Task.Run(() => root.Module().Execute(Lines(("MTBCSULine2", MTBOn, 40.0))));
                    bool ended = execute.Wait(5000);
                    if (!ended)
                        node.LastDiodeReading = 500;
                    Assert.True(ended);
                    Assert.True(execute.Result);

                    // The transimpedance is checked only when the switch is on and the test node
                    // is used, since only then are readings taken.
                    if (switching && simulated == "false")
                        Assert.Equal(1, root.Can29().Get<MTBRTCtrlCan29StandAloneMonitorDiode>("MTBLaserModuleMonitorDiode").Transimpedanz);
                    // The number of queued readings that were not used shows how long the wait
                    // lasted.
                    return node.DiodeReadings.Count;
                }
            }
            finally
            {
                MTBRTCtrlLaserModuleDirac.MonitorChannelSwitching.Enabled = false;
            }
        }

        /// <summary>
        /// 14 readings: the settling test expects 2 to remain, so the wait uses the first 12 and
        /// leaves both 777s unread.
        /// </summary>
        private static readonly int[] SettlingReadings = { 0, 500, 503, 501, 502, 500, 503, 501, 502, 500, 503, 501, 777, 777 };

        [Fact]
        public void ASettingWaitsOnTheMonitorDiodeUntilItsReadingsSettle()
        {
            Assert.Equal(2, ReadingsLeftAfterASetting(true, "false", SettlingReadings));
        }

        [Theory]
        [InlineData(0)]
        [InlineData(500, 0)]
        public void ADiodeReadingOnlyZeroEndsTheWaitAfterTheSafetyWait(params int[] readings)
        {
            // A single 0, or 500 followed by 0, is used up completely, leaving nothing in the
            // queue.
            Assert.Equal(0, ReadingsLeftAfterASetting(true, "false", readings));
        }

        [Theory]
        [InlineData(false, "false")]
        [InlineData(true, "true")]
        public void NoDiodeReadingIsTakenWithTheSwitchOffOrWhenSimulated(bool switching, string simulated)
        {
            // With the switch off, or with the Can29 device simulated, no reading is used and all
            // 14 remain.
            Assert.Equal(14, ReadingsLeftAfterASetting(switching, simulated, SettlingReadings));
        }
    }
}
