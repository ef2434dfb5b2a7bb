// Stand-in for the RT wrapper (Interop.RTWrapperLib): a hardware tree that keeps what is set on
// each DAC (range, spline table and mode, value) and each IO port (value). No real RT hardware.
using System.Collections.Generic;

namespace Interop.RTWrapperLib
{
    public enum enumRtInterpolationMode
    {
        eRtInterpolationMode_Unknown = -1,
        eRtInterpolationMode_None = 0,
        eRtInterpolationMode_Linear = 1,
        eRtInterpolationMode_CubicSpline = 2
    }

    public class RtDacState
    {
        public double MinValue, MaxValue, Value;
        public double[] DacValues, MappedValues;
        public enumRtInterpolationMode InterpolationMode;
    }

    public class RtHardwareTree
    {
        private readonly Dictionary<int, RtDacState> m_Dacs = new Dictionary<int, RtDacState>();
        private readonly Dictionary<int, uint> m_IoPorts = new Dictionary<int, uint>();

        public RtDacState GetDac(int dacIndex)
        {
            if (!m_Dacs.ContainsKey(dacIndex))
                m_Dacs[dacIndex] = new RtDacState();
            return m_Dacs[dacIndex];
        }

        public void RtDacsSetSplineInterpolation(int dacIndex, int numberOfEntries, ref double[] dacValues, ref double[] mappedValues, enumRtInterpolationMode mode)
        {
            RtDacState dac = GetDac(dacIndex);
            dac.DacValues = (double[])dacValues.Clone();
            dac.MappedValues = (double[])mappedValues.Clone();
            dac.InterpolationMode = mode;
        }

        public void RtDacsSetMinMaxValue(int dacIndex, double minValue, double maxValue)
        {
            RtDacState dac = GetDac(dacIndex);
            dac.MinValue = minValue;
            dac.MaxValue = maxValue;
        }

        public void RtDacsSetValue(int dacIndex, double value)
        {
            GetDac(dacIndex).Value = value;
        }

        public uint RtIoPortGetValue(int portIndex)
        {
            uint value;
            return m_IoPorts.TryGetValue(portIndex, out value) ? value : 0;
        }

        public void RtIoPortSetValue(int portIndex, uint value)
        {
            m_IoPorts[portIndex] = value;
        }
    }
}
