using System;
using System.Collections.Generic;
using System.Linq;
using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Class holding information about a DAC calibration curve.
    /// The DAC value is the electrical output signal at the RT DAC. 
    /// The mapped values are denormed output value of the deviceADC calibration, scaled up to 100.0 by the max ADC value.
    /// </summary>
    public class MTBRTDACCalibrationData
    {
        #region fields

        public double[] DACValues;
        protected double m_MinDACValue;
        protected double m_MaxDACValue;
        public double[] MappedDACValues;
        protected double m_MinMappedValue;
        protected double m_MaxMappedValue;
        public string CalibrationIdentifier;
        public Interop.RTWrapperLib.enumRtInterpolationMode InterpolationMode;

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        #endregion fields

        public MTBRTDACCalibrationData(string calibrationIdentifier)
        {
            CalibrationIdentifier = calibrationIdentifier;
            InterpolationMode = Interop.RTWrapperLib.enumRtInterpolationMode.eRtInterpolationMode_None;
            NumberOfEntries = 0;
            m_MinDACValue = 0.0;
            m_MaxDACValue = 0.0;
            m_MinMappedValue = 0.0;
            m_MaxMappedValue = 0.0;
        }

        public MTBRTDACCalibrationData()
        {
            CalibrationIdentifier = String.Empty;
            InterpolationMode = Interop.RTWrapperLib.enumRtInterpolationMode.eRtInterpolationMode_None;
            NumberOfEntries = 0;
            m_MinDACValue = 0.0;
            m_MaxDACValue = 0.0;
            m_MinMappedValue = 0.0;
            m_MaxMappedValue = 0.0;
        }

        public MTBRTDACCalibrationData Clone()
        {
            MTBRTDACCalibrationData data = new MTBRTDACCalibrationData();
            data.CalibrationIdentifier = this.CalibrationIdentifier;
            data.InterpolationMode = this.InterpolationMode;
            data.NumberOfEntries = this.NumberOfEntries;
            if (this.DACValues != null)
            {
                data.DACValues = (double[])this.DACValues.Clone();
            }
            if (this.MappedDACValues != null)
            {
                data.MappedDACValues = (double[])this.MappedDACValues.Clone();
            }
            data.m_MinDACValue = m_MinDACValue;
            data.m_MaxDACValue = m_MaxDACValue;
            data.m_MinMappedValue = m_MinMappedValue;
            data.m_MaxMappedValue = m_MaxMappedValue;

            return data;
        }

        #region properties

        /// <summary>
        /// How many points there are in the calibration curve defined.
        /// </summary>
        public int NumberOfEntries
        {
            get;
            internal set;
        }

        /// <summary>
        /// The minimum value of the range in the DAC Values that is used for the calibration.
        /// </summary>
        public double MinDACValue
        {
            get
            {
                return m_MinDACValue;
            }
        }

        /// <summary>
        /// The maximum value of the range in the DAC Values that is used for the calibration.
        /// </summary>
        public double MaxDACValue
        {
            get
            {
                return m_MaxDACValue;
            }
        }

        /// <summary>
        /// The minimum value of the range in the Mapped Values that is used for the calibration.
        /// </summary>
        public double MinMappedValue
        {
            get
            {
                return m_MinMappedValue;
            }
        }

        /// <summary>
        /// The maximum value of the range in the Mapped Values that is used for the calibration.
        /// </summary>
        public double MaxMappedValue
        {
            get
            {
                return m_MaxMappedValue;
            }
        }

        #endregion

        #region public methods

        /// <summary>
        /// Set up linear calibration values for using with an RT DAC
        /// 0.0 <= DAC value <= 1.0
        /// 0% <= Mapped value <= 100%
        /// </summary>
        /// <returns></returns>
        public bool InitFromDefault()
        {
            // Two-point linear identity curve: DAC 0.0 maps to 0%, and DAC 1.0 maps to 100%.
            return InitFromFileContent("linear" + Environment.NewLine + "2" + Environment.NewLine + "0.0\t0.0" + Environment.NewLine + "1.0\t100.0");
        }
        /// <summary>
        /// Reads file content and stores it as curve value entries.
        /// </summary>
        /// <param name="calibrationFileContent"></param>
        /// <returns></returns>
        public bool InitFromFileContent(string calibrationFileContent)
        {
            NumberOfEntries = 0;
            DACValues = null;
            MappedDACValues = null;
            char[] lineSeparator = new char[] { '\n', '\r' };

            // Splitting on both CR and LF with empty entries removed accepts CRLF, LF and CR line
            // endings alike.
            string[] lines = calibrationFileContent.Split(lineSeparator, StringSplitOptions.RemoveEmptyEntries);

            double minDacValue = Double.MaxValue;
            double maxDacValue = Double.MinValue;

            bool bReadInterpolationMode = false;

            // fill the two collections for analog signal in and out DAC values
            int entries = 0;
            int valuesReadCount = 0;
            SortedList<double, double> values= new SortedList<double, double>();
            for (int lineIndex = 0; lineIndex < lines.Length; lineIndex++)
            {
                char[] splitter = new char[] { ' ', '\t', ',' };
                string[] elements = lines[lineIndex].Split(splitter, StringSplitOptions.RemoveEmptyEntries);
                if (elements != null)
                {
                    // Needs a non-empty first element. Lines starting with ' are comments and are
                    // skipped.
                    if (elements.Length > 0 && elements[0].Substring(0, 1) != "'")
                    {
                        // A mode keyword is only honoured before any count or value line. Later
                        // keywords fall through and fail as a bad line once values exist.
                        if (!bReadInterpolationMode && (entries == 0) && (valuesReadCount == 0))
                        {
                            switch (elements[0])
                            {
                                case "linear":
                                    InterpolationMode = Interop.RTWrapperLib.enumRtInterpolationMode.eRtInterpolationMode_Linear;
                                    bReadInterpolationMode = true;
                                    continue;
                                case "cubic":
                                    InterpolationMode = Interop.RTWrapperLib.enumRtInterpolationMode.eRtInterpolationMode_CubicSpline;
                                    bReadInterpolationMode = true;
                                    continue;
                                case "spline":
                                    InterpolationMode = Interop.RTWrapperLib.enumRtInterpolationMode.eRtInterpolationMode_CubicSpline;
                                    bReadInterpolationMode = true;
                                    continue;
                                case "none":
                                    InterpolationMode = Interop.RTWrapperLib.enumRtInterpolationMode.eRtInterpolationMode_None;
                                    bReadInterpolationMode = true;
                                    continue;
                        }
                        }
                        if ((entries == 0) && (elements.Length == 1) && (valuesReadCount == 0))
                        {
                            // A single token before any values is the expected entry count. If it
                            // fails to parse, entries stays 0, which disables the count check.
                            int.TryParse(elements[0], out entries);
                        }
                        else if (elements.Length == 2)
                        {
                            double mappedValue;
                            double analogSignalInDacValue;
                            if (Double.TryParse(elements[0], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out analogSignalInDacValue) &&
                                Double.TryParse(elements[1], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out mappedValue))
                            {
                                // Keys must be unique. A repeated first-column value fails the
                                // read. Pairs end up sorted by the first column.
                                if (values.ContainsKey(analogSignalInDacValue))
                                {
                                    return false;
                                }
                                values.Add(analogSignalInDacValue, mappedValue);

                                // Despite the names, minDacValue and maxDacValue track the second
                                // column, which becomes DACValues below.
                                if (mappedValue > maxDacValue)
                                {
                                    maxDacValue = mappedValue;
                                }

                                if (mappedValue < minDacValue)
                                {
                                    minDacValue = mappedValue;
                                }

                                valuesReadCount++;

                            }
                            else if (valuesReadCount > 0)
                            {
                                // this is an invalid line
                                if (log.IsErrorEnabled)
                                {
                                    log.Error("MTBRTCtrlRTAttenuator: failed to read calibration data (1) " + (!String.IsNullOrEmpty(CalibrationIdentifier) ? CalibrationIdentifier : ""));
                                }
                                return false;
                            }
                        }
                        else if (valuesReadCount > 0)
                        {
                            if (log.IsErrorEnabled)
                            {
                                log.Error("MTBRTCtrlRTAttenuator: failed to read calibration data (2)" + (!String.IsNullOrEmpty(CalibrationIdentifier) ? CalibrationIdentifier : ""));
                            }
                            return false;
                        }
                    }
                }
            } // for loop end

            if (valuesReadCount == 0)
            {
                // failed to read calibration data
                if (log.IsErrorEnabled)
                {
                    log.Error("MTBRTCtrlRTAttenuator: failed to read calibration data (3)" + (!String.IsNullOrEmpty(CalibrationIdentifier) ? CalibrationIdentifier : ""));
                }
                return false;
            }

            if (entries > 0 && valuesReadCount != entries)
            {
                // the number of values read does not match the announced number of entries
                if (log.IsErrorEnabled)
                {
                    log.Error("MTBRTCtrlRTAttenuator: failed to read calibration data (4)" + (!String.IsNullOrEmpty(CalibrationIdentifier) ? CalibrationIdentifier : ""));
                }
                return false;
            }

            if (InterpolationMode == Interop.RTWrapperLib.enumRtInterpolationMode.eRtInterpolationMode_Unknown)
            {
                InterpolationMode = Interop.RTWrapperLib.enumRtInterpolationMode.eRtInterpolationMode_Linear;
            }

            // After sorting, the first column becomes MappedDACValues with its min and max, and
            // the second column becomes DACValues.
            NumberOfEntries = valuesReadCount;
            m_MinMappedValue = values.ElementAt(0).Key;
            m_MaxMappedValue = values.ElementAt(NumberOfEntries - 1).Key;
            MappedDACValues = values.Keys.ToArray<double>();
            DACValues = values.Values.ToArray<double>();

            // A second-column maximum above 1 is taken as un-normalised and divided down. For
            // example, values 0..200 become 0..1, and a minimum of 20 gives MinDACValue 0.1.
            if (maxDacValue > 1.0)
            {
                // the mapped value range is not normed, do it now
                for (int calibrationIndex = 0; calibrationIndex < NumberOfEntries; ++calibrationIndex)
                {
                    DACValues[calibrationIndex] = (DACValues[calibrationIndex] / maxDacValue);
                }

                m_MaxDACValue = 1.0;
                m_MinDACValue = minDacValue / maxDacValue;
            }
            else
            {
                // range seems to be normed already
                m_MinDACValue = minDacValue;
                m_MaxDACValue = maxDacValue;
            }

            return true;
        }

        #endregion

    }
}
