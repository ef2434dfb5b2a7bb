/*
 * Turns a tab-separated laser calibration text into one record per wavelength, and copies a record
 * onto an AOTF laser line. MTBRTAOTFCalibrationData.InitFromFileContent splits the text into lines
 * and skips lines that start with an apostrophe. It gives each other line to
 * MTBRTAOTFLaserCalibrationData.InitFromLineContent and stores each record that parses in Lasers,
 * keyed by wavelength. MTBRTCtrlAOTFLaserLineDirac takes one record through
 * InitFromCalibrationData and keeps its own copy of a DAC calibration curve, set through
 * SetDACCalibrationData.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// This class holds the calibration data for a set of lasers. Is read from a file and handed
    /// to the appropriate laser lines.
    /// </summary>
    public class MTBRTAOTFCalibrationData
    {
        public MTBRTAOTFCalibrationData()
        {
            CalibrationIdentifier = String.Empty;
            // Being a SortedList keyed by wavelength, Lasers is enumerated in ascending wavelength
            // order, whatever the line order in the file.
            Lasers = new SortedList<UInt16, MTBRTAOTFLaserCalibrationData>();
        }

        #region public properties

        public string CalibrationIdentifier
        {
            get;
            set;
        }

        public SortedList<UInt16, MTBRTAOTFLaserCalibrationData> Lasers
        {
            get;
            private set;
        }

        #endregion public properties

        #region public methods

        public bool InitFromFileContent(string calibrationFileContent)
        {
            // Clearing first means each call replaces the earlier content rather than merging with
            // it, and a call that parses nothing leaves Lasers empty.
            Lasers.Clear();

            char[] lineSeparator = new char[] { '\n', '\r' };

            // Splitting on both '\r' and '\n' with RemoveEmptyEntries handles both LF and CRLF
            // endings and drops blank lines, so no empty line reaches the parser.
            string[] lines = calibrationFileContent.Split(lineSeparator, StringSplitOptions.RemoveEmptyEntries);

            // split first row values, hand over the following as fading description
            for (int lineIndex = 0; lineIndex < lines.Length; lineIndex++)
            {
                char[] splitter = new char[] { '\t' };
                string[] elements = lines[lineIndex].Split(splitter, StringSplitOptions.RemoveEmptyEntries);
                
                // A line whose first character is an apostrophe is a comment line and is skipped.
                if (!String.IsNullOrEmpty(lines[lineIndex]) && lines[lineIndex].Substring(0, 1) != "'")
                {
                    MTBRTAOTFLaserCalibrationData data = new MTBRTAOTFLaserCalibrationData();
                    // A line that fails to parse is dropped without notice, so one bad line does
                    // not stop the other lasers from loading.
                    if (data.InitFromLineContent(lines[lineIndex]))
                    {
                        // add this laser to the list; a repeated wavelength replaces the earlier line
                        Lasers[data.Wavelength] = data;

                    }
                }
            }

            // Returns true when at least one laser line parsed, for example a file with one valid
            // line and two malformed ones.
            return Lasers.Count > 0;
        }

        #endregion public methods

    }

    /// <summary>
    /// Represents an AOTF laser line that carries its own DAC calibration data.
    /// </summary>
    public class MTBRTCtrlAOTFLaserLineDirac : MTBRTCtrlAOTFLaserLine
    {
        #region constructor

        public MTBRTCtrlAOTFLaserLineDirac(MTBRTCtrlLaserModule laserModule)
            : base(laserModule)
        {
            m_DACCalibrationData = null;
        }

        #endregion constructor

        #region members

        protected MTBRTDACCalibrationData m_DACCalibrationData;

        #endregion members

        #region properties

        public MTBRTDACCalibrationData DACCalibrationData
        {
            get
            {
                return m_DACCalibrationData;
            }
        }

        #endregion properties

        #region public methods

        public void SetDACCalibrationData(MTBRTDACCalibrationData dacCalibrationData)
        {
            if (dacCalibrationData != null)
            {
                // Clone copies both value arrays, so later changes to the caller's object do not
                // change this line's curve.
                m_DACCalibrationData = dacCalibrationData.Clone();
            }
            else
            {
                // Passing null removes any curve held so far.
                m_DACCalibrationData = null;
            }
        }


        /// <summary>
        /// Copies wavelength, frequency, power, channel and line from the record and returns false
        /// only when the record is null. The DAC calibration curve is left as it was.
        /// </summary>
        public bool InitFromCalibrationData(MTBRTAOTFLaserCalibrationData laserData)
        {
            if (laserData != null)
            {
                // The UInt16 wavelength is cast down to the Int16 type of the base property.
                Wavelength = (Int16)laserData.Wavelength;
                Frequency = laserData.Frequency;
                Power = laserData.Power;
                Channel = laserData.Channel;
                Line = laserData.Line;

                return true;
            }

            return false;
        }

        #endregion public methods

    }

    /// <summary>
    /// Holds information about a laser used in the AOTF, e.g. frequency to set the AOTF to, dedicated RT DAC controller, 
    /// and fixed power, if anny.
    /// </summary>
    public class MTBRTAOTFLaserCalibrationData
    {
        public MTBRTAOTFLaserCalibrationData()
        {
            Wavelength = 0;
            Frequency = 0.0;
            Power = 0.0;
            Channel = 0;
            Line = 0;
            Driver = String.Empty;
        }

        public MTBRTAOTFLaserCalibrationData(UInt16 wavelength)
        {
            Wavelength = wavelength;
            Frequency = 0.0;
            Power = 0.0;
            Channel = 0;
            Line = 0;
            Driver = String.Empty;
        }

        public MTBRTAOTFLaserCalibrationData(UInt16 wavelength, double frequency, double power, UInt16 channel, UInt16 line)
        {
            Wavelength = wavelength;
            Frequency = frequency;
            Power = power;
            Channel = channel;
            Line = line;
            Driver = String.Empty;
        }

        void Reset()
        {
            Wavelength = 0;
            Frequency = 0.0;
            Power = 0.0;
            Channel = 0;
            Line = 0;
            Driver = String.Empty;
        }

        public bool InitFromLineContent(string lineContent)
        {
            char[] splitter = new char[] { '\t' };
            string[] elements = lineContent.Split(splitter, StringSplitOptions.RemoveEmptyEntries);


            // quick emergency abort
            if (elements.Length < 3)
            {
                return false;
            }

            // TryParse writes straight into the fields and sets a field to 0 when it fails, so a
            // false return can leave the record partly overwritten. Frequency and power use the
            // invariant culture, so '.' is the decimal separator.
            if (!UInt16.TryParse(elements[0], out Wavelength) || 
                !double.TryParse(elements[1], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out Frequency)  ||
                !double.TryParse(elements[2], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out Power))
            {
                    return false;
            }
            // With three to five columns, only the first three values are taken.
            if (elements.Length < 6) // without the full column set the channel, line and driver are not read
            {
                return true;
            }

            // Channel and line must fit UInt16 (0 to 65535). The driver column is taken as plain
            // text and is stored only after both numbers parse.
            if( !UInt16.TryParse(elements[4], out Channel) || !UInt16.TryParse(elements[5], out Line) )
            {
                return false;
            }
            Driver = elements[3];
            return true;
        }

        #region public members 

        /// <summary>
        /// Because these are fields, InitFromLineContent can pass them directly as out arguments to
        /// TryParse. A property could not be passed that way.
        /// </summary>
        public UInt16 Wavelength;
        public double Frequency;
        public double Power;
        public UInt16 Channel;
        public UInt16 Line;
        public string Driver;

        #endregion public members
    }
}
