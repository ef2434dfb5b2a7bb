// Jobs 1-3: rack presets, the AOTF calibration file and the DAC calibration curve.
using System;
using System.Linq;
using Interop.RTWrapperLib;
using Xunit;
using ZENLELIO.MTB.MicControl;

namespace ZENLELIO.MTB.Tests
{
    /// <summary>
    /// Feeds file content to the calibration data classes as strings, so no host, CAN node or file
    /// is involved.
    /// </summary>
    public class CalibrationDataTests
    {
        /// <summary>
        /// Each rack name gives its laser count, and the unrecognised name anything gives 6. Every
        /// preset laser is expected to carry the two-point curve 0 to 1 for both mapped and DAC
        /// values. Its identifier is RtLine plus the first space-separated word of LaserName plus
        /// .cal, so a LaserName starting with 488 needs RtLine488.cal. The blanking curve is
        /// FadingRtAOM9.cal with 4 entries for every rack.
        /// </summary>
        [Theory]
        [InlineData("Tower", 2)]
        [InlineData("Rack_3", 3)]
        [InlineData("Rack_4", 4)]
        [InlineData("Rack_5", 5)]
        [InlineData("anything", 6)]
        public void RackPresetsGiveTheirLasersWithLinearCurvesAndTheBlankingCurve(string rack, int lasers)
        {
            MTBRTDiracConfigurationData data = new MTBRTDiracConfigurationData(rack);

            Assert.Equal(lasers, data.NumberOfLaserConfigurations());
            Assert.Equal(lasers, data.GetAvailableLaserConfigurations().Count);
            foreach (MTBRTDiracLaserConfigurationData laser in data.GetAvailableLaserConfigurations())
            {
                Assert.Equal(new[] { 0.0, 1.0 }, laser.DACCalibrationData.MappedDACValues);
                Assert.Equal(new[] { 0.0, 1.0 }, laser.DACCalibrationData.DACValues);
                Assert.Equal("RtLine" + laser.LaserName.Split(' ')[0] + ".cal", laser.CalibrationIdentifier);
            }
            Assert.Equal("FadingRtAOM9.cal", data.AOTFDACCalibrationData.CalibrationIdentifier);
            Assert.Equal(4, data.AOTFDACCalibrationData.NumberOfEntries);
        }

        [Fact]
        public void UnavailableLasersAreLeftOutAndStairIndicesAreUnique()
        {
            // The 561 configuration is counted by NumberOfLaserConfigurations but is expected to
            // be left out of GetAvailableLaserConfigurations, so the counts are 2 against 1;
            // Cast<object>().Single() also asserts that exactly one is listed. No configuration
            // answers stair index 4.
            MTBRTDiracConfigurationData data = new MTBRTDiracConfigurationData(new[]
            {
                new MTBRTDiracLaserConfigurationData(0, 17, "488", 488, 10, 5, "a.cal", 79.3, 15.0, 2),
                new MTBRTDiracLaserConfigurationData(1, 18, "561", 561, 10, 3, "b.cal", 65.1, 16.0, 1)
            });

            Assert.Equal(2, data.NumberOfLaserConfigurations());
            Assert.Equal(488, ((MTBRTDiracLaserConfigurationData)data.GetAvailableLaserConfigurations().Cast<object>().Single()).LaserWavelength);
            Assert.Null(data.GetLaserConfigurationForStairIndex(4));
            // A configuration built from 1 and 18, the same leading arguments as the 561 one, must
            // be refused with ArgumentException.
            Assert.Throws<ArgumentException>(() => data.AddLaserConfiguration(new MTBRTDiracLaserConfigurationData(1, 18)));
        }

        [Fact]
        public void AotfCalibrationFileReadsTabSeparatedLasers()
        {
            MTBRTAOTFCalibrationData data = new MTBRTAOTFCalibrationData();

            Assert.True(data.InitFromFileContent("' wavelength\tfrequency\tpower\n488\t79.34\t15.45\n561\tbad\t16.1\r\n638\t54.06\t18.45\tMDS\t4\t7\n"));

            Assert.Equal(new ushort[] { 488, 638 }, data.Lasers.Keys);
            Assert.Equal(79.34, data.Lasers[488].Frequency);
            Assert.Equal(0, data.Lasers[488].Channel);
            Assert.Equal(4, data.Lasers[638].Channel);
            Assert.Equal(7, data.Lasers[638].Line);
            Assert.Equal("MDS", data.Lasers[638].Driver);
            // Content that yields no laser makes InitFromFileContent return false.
            Assert.False(data.InitFromFileContent("' only a comment\n"));
        }

        [Fact]
        public void DacCurveIsReadSortedAndNormalised()
        {
            MTBRTDACCalibrationData data = new MTBRTDACCalibrationData("RtLine488.cal");

            // Worked example: the mode word cubic, the declared count 3, then one mapped value and
            // one raw DAC value per line, out of order and separated by tab or space. The pairs
            // are expected sorted by mapped value. The raw values 20, 100 and 200 are expected as
            // 0.1, 0.5 and 1.0, each divided by 200, and these set MinDACValue and MaxDACValue.
            Assert.True(data.InitFromFileContent("' curve\r\ncubic\r\n3\r\n1.0\t200\r\n0.0\t20\r\n0.5 100\r\n"));

            Assert.Equal(enumRtInterpolationMode.eRtInterpolationMode_CubicSpline, data.InterpolationMode);
            Assert.Equal(new[] { 0.0, 0.5, 1.0 }, data.MappedDACValues);
            Assert.Equal(new[] { 0.1, 0.5, 1.0 }, data.DACValues);
            Assert.Equal(0.1, data.MinDACValue);
            Assert.Equal(1.0, data.MaxDACValue);
            // Clone must copy the DACValues array rather than share it: writing 0.9 into the copy
            // leaves the original at 0.1, and the identifier carries over.
            MTBRTDACCalibrationData copy = data.Clone();
            copy.DACValues[0] = 0.9;
            Assert.Equal(0.1, data.DACValues[0]);
            Assert.Equal("RtLine488.cal", copy.CalibrationIdentifier);
        }

        /// <summary>
        /// The first case declares 3 entries but gives 2. The second has a second mode word between
        /// the pairs, and the third has no pairs. Each must make InitFromFileContent return false.
        /// </summary>
        [Theory]
        [InlineData("linear\n3\n0.0\t0.0\n1.0\t1.0\n")]
        [InlineData("linear\n0.0\t0.0\nlinear\n1.0\t1.0\n")]
        [InlineData("' nothing\n")]
        public void DacCurveRefusesACountMismatchABadLineOrNoValues(string content)
        {
            Assert.False(new MTBRTDACCalibrationData().InitFromFileContent(content));
        }

        [Fact]
        public void DefaultDacCurveIsLinearFromZeroToFull()
        {
            MTBRTDACCalibrationData data = new MTBRTDACCalibrationData();

            // InitFromDefault needs no file content and gives the same two points the rack presets
            // carry, with linear interpolation.
            Assert.True(data.InitFromDefault());

            Assert.Equal(enumRtInterpolationMode.eRtInterpolationMode_Linear, data.InterpolationMode);
            Assert.Equal(new[] { 0.0, 1.0 }, data.MappedDACValues);
            Assert.Equal(new[] { 0.0, 1.0 }, data.DACValues);
        }
    }
}
