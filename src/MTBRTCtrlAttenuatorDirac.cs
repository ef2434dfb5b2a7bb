/*
 * Provides attenuators that turn a DAC calibration curve into an intensity control for AOTF lines.
 * MTBRTCtrlRTAttenuatorDirac holds the curve and gives a do-nothing SetDACCalibrationData for
 * subclasses to override. MTBRTCtrlAOTFChannelAttenuatorDirac builds an intensity table from the
 * curve and loads the curve into the RT DAC as spline interpolation. MTBRTCtrlAOTFAttenuatorDirac
 * limits its DAC range to 0 to 1 at hardware init. It keeps a table of intensity and DAC value
 * pairs: a single 100% to 1.0 point by default, or the fading curve when UseFadingCalibration is
 * set in XML. It converts either way by exact or nearest match.
 */
using System;
using System.Linq;
using ZENLELIO.MTB.Api;
using Interop.RTWrapperLib;
using ZENLELIO.MTB.MicControl;
using ZENLELIO.MTB.MicControl.MDS;
using System.Xml;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Base for the Dirac attenuators. It stores a DAC calibration curve that subclasses fill in
    /// through SetDACCalibrationData.
    /// </summary>
    public class MTBRTCtrlRTAttenuatorDirac : MTBRTCtrlRTAttenuator
    {
        #region members

        protected MTBRTDACCalibrationData m_DACCalibrationData;

        #endregion members

        /// <summary>
        /// No curve is held until a subclass stores one.
        /// </summary>
        public MTBRTCtrlRTAttenuatorDirac()
        {
            m_DACCalibrationData = null;
        }

        #region static members

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        #endregion static members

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

        /// <summary>
        /// Does nothing here, so calling it on this class keeps the current curve.
        /// </summary>
        public virtual void SetDACCalibrationData(MTBRTDACCalibrationData data)
        {
        }

        #endregion public methods

        #region protected methods

        /// <summary>
        /// Logging failures are swallowed. The base teardown and the release of the curve always
        /// run, in that order.
        /// </summary>
        public override void Uninitialize()
        {
            try
            {
                if (log.IsDebugEnabled)
                {
                    log.Debug("Uninitialize - MTBRTCtrlRTAttenuatorDirac");
                }
            }
            catch
            {
            }
            finally
            {
                base.Uninitialize();
                m_DACCalibrationData = null;
            }
        }
        #endregion protected methods

    }

    internal class MTBRTCtrlAOTFChannelAttenuatorDirac:MTBRTCtrlRTAttenuatorDirac
    {
        public MTBRTCtrlAOTFChannelAttenuatorDirac()
        {


        }
        #region static members

        /// <summary>
        /// The new modifier hides the inherited logger, so this class logs under its own type name.
        /// </summary>
        private static readonly new log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        #endregion static members

        #region public methods
        public override void SetDACCalibrationData(MTBRTDACCalibrationData data)
        {
            // Data is taken only when it is non-null, has at least one entry and has positive
            // maximum mapped and DAC values. Otherwise the current curve and table stay as they
            // are.
            if (data != null && data.NumberOfEntries > 0 && data.MaxMappedValue > 0.0 && data.MaxDACValue > 0.0)
            {
                if (log.IsDebugEnabled)
                {
                    log.Debug("SetDACCalibrationData( " + this.RtId + "): Entries = " + data.NumberOfEntries);
                }

                // Stores the caller's object itself, not a copy.
                m_DACCalibrationData = data;
                m_MaxDacValue = (data.MaxDACValue);
                m_MinDacValue = data.MinDACValue;
                m_Intensities = new double[data.NumberOfEntries];
                for (int i = 0; i < data.NumberOfEntries; ++i)
                {
                    if (data.MaxDACValue != 100.0)
                    {
                        // Each DAC value becomes a percentage of the maximum DAC value. For
                        // example, 0.25 with a maximum of 0.5 gives 50.
                        m_Intensities[i] = (data.DACValues[i] / data.MaxDACValue  * 100.0);
                    }
                    else
                    {
                        m_Intensities[i] = data.DACValues[i];
                    }
                }
                // Pushes the new curve to the RT DAC right away.
                LoadCalibrationData();
                // Both time stamps are set to the earliest possible value, so they count as older
                // than any real time.
                m_LastGetTime = DateTime.MinValue;
                m_LastSetTime = DateTime.MinValue;
            }
        }
        #endregion public methods
        #region protected methods
        /// <summary>
        /// Does nothing and returns false unless the DAC, its hardware tree and a curve are all
        /// present.
        /// </summary>
        protected bool LoadCalibrationData()
        {
            bool success = false;

            if (m_Dac != null && m_Dac.HardwareTree != null && m_DACCalibrationData != null)
            {
                try
                {
                    // The arrays are passed by ref to the RT hardware tree together with the entry
                    // count and the interpolation mode. An exception is logged and reported as
                    // false.
                    m_Dac.HardwareTree.RtDacsSetSplineInterpolation((int)m_Dac.Index, m_DACCalibrationData.NumberOfEntries, ref m_DACCalibrationData.DACValues, ref m_DACCalibrationData.MappedDACValues, m_DACCalibrationData.InterpolationMode);

                    success = true;
                }
                catch (Exception e)
                {
                    log.Error("MTBRtCtrlRTAttenuator: " + "Exception while calling " + "HardwareTree.RtDacsSetSplineInterpolation: " + e.Message, e);
                    success = false;
                }
                return success;
            }

            return success;
        }
        #endregion protected methods 
    }

    /// <summary>
    /// This attenuator is part of the MTBRTCtrlAOTFChannelDirac class. 
    /// It controls the AOTF RT DAC to switch on or off the individual lines.
    /// </summary>
    public class MTBRTCtrlAOTFAttenuatorDirac : MTBRTCtrlRTAttenuatorDirac
    {
        /// <summary>
        /// Runs parallel to m_Intensities: entry i is the DAC value for intensity i.
        /// </summary>
        private double[] m_DacValues;
        /// <summary>
        /// Off unless UseFadingCalibration is given in XML. While off, every curve is ignored.
        /// </summary>
        private bool m_UseFadingCalibration;

        #region constructors

        /// <summary>
        /// The default table has one point, 100% at DAC 1.0, so every intensity maps to full
        /// output.
        /// </summary>
        public MTBRTCtrlAOTFAttenuatorDirac()
        {
            m_AttenuationCapability = MTBRTAttenuationCapability.FixedGainOnly;
            m_Intensities = new double[] { 100.0 };
            m_DacValues = new double[] { 1.0 };
            m_MinDacValue = 1.0;
            m_MaxDacValue = 1.0;
            m_UseFadingCalibration = false;
        }
        #endregion constructors

        #region static members

        private static readonly new log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        #endregion static members


        #region public methods
        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            if (node == null)
            {
                return;
            }

            if (log.IsDebugEnabled)
            {
                log.Debug("InitFromXML - MTBRTCtrlAOTFAttenuatorDirac");
            }

            base.InitFromXML(node, toCompare);

            // The element is optional. When present, Boolean.Parse accepts "true" or "false" in
            // any case and throws FormatException for anything else.
            XmlNode subNode = node["UseFadingCalibration"];
            if (subNode != null)
            {
                m_UseFadingCalibration = Boolean.Parse(subNode.InnerXml);
            }
        }

        /// <summary>
        /// Sets up the RT DAC controller with the information from the config file, then checks the current settings with the RT component
        /// and updates the internal variables with the data read from the RT component.
        /// </summary>
        /// <returns></returns>
        public override bool InitFromHardware()
        {
            // Base hardware init must succeed before the DAC range is set.
            if (!base.InitFromHardware())
            {
                return false;
            }

            // make sure we are connected to the hardware
            if (m_Dac.HardwareTree == null)
            {
                // no link to RT component
                ConfigurationHasChanged = true;
                // Without a hardware tree the configuration is marked as changed and false is
                // returned.
                return false;
            }

            bool success = false;
            try
            {

                // use DAC value's min and max range to control the line attenuation from 0% - 100%
                m_Dac.HardwareTree.RtDacsSetMinMaxValue((int)m_Dac.Index, 0.0, 1.0);

                // The DAC is limited to 0 to 1, which matches the normalized values in
                // m_DacValues.
                success = true;
            }
            catch (Exception e)
            {
                log.Error("MTBRtCtrlRTAttenuatorDirac: " + "Exception while calling " + "HardwareTree.RtDacsSetMinMaxValue: " + e.Message, e);

                // A failing hardware call also marks the configuration as changed.
                ConfigurationHasChanged = true;

                success = false;
            }
            return success;
        }

        /// <summary>
        /// set DAC data for fading calibration purpose
        /// </summary>
        /// <param name="data"></param>
        public override void SetDACCalibrationData(MTBRTDACCalibrationData data)
        {
            // With fading on, a valid curve replaces the table. With fading off, the table is
            // reset to the single default point whatever data is passed.
            if (m_UseFadingCalibration)
            {
                // Invalid data leaves the earlier table in place, but the time stamps below are
                // still reset.
                if (data != null && data.NumberOfEntries > 0 && data.MaxMappedValue > 0.0 && data.MaxDACValue > 0.0)
                {
                    m_AttenuationCapability = MTBRTAttenuationCapability.FixedGainOnly;
                    m_DACCalibrationData = data;
                    m_MaxDacValue = (data.MaxDACValue);
                    m_MinDacValue = data.MinDACValue;
                    m_Intensities = new double[data.NumberOfEntries];
                    m_DacValues = new double[data.NumberOfEntries];
                    for (int i = 0; i < data.NumberOfEntries; ++i)
                    {
                        if (data.MaxMappedValue != 100.0)
                        {
                            // Mapped values are scaled to percent of their maximum. For example,
                            // 25 with a maximum of 50 gives 50%.
                            m_Intensities[i] = (data.MappedDACValues[i] / data.MaxMappedValue  * 100.0);

                        }
                        else
                        {
                            m_Intensities[i] = data.MappedDACValues[i];
                        }

                        if (data.MaxDACValue != 1.0)
                        {
                            // DAC values are scaled to a fraction of their maximum. For example,
                            // 0.4 with a maximum of 0.8 gives 0.5.
                            m_DacValues[i] = (data.DACValues[i] / data.MaxDACValue);
                        }
                        else
                        {
                            m_DacValues[i] = data.DACValues[i];
                        }
                    }
                }
            }
            else
            {
                m_AttenuationCapability = MTBRTAttenuationCapability.FixedGainOnly;
                m_Intensities = new double[] { 100.0 };
                m_DacValues = new double[] { 1.0 };
                m_MinDacValue = 1.0;
                m_MaxDacValue = 1.0;
            }

            m_LastGetTime = DateTime.MinValue;
            m_LastSetTime = DateTime.MinValue;
        }


        /// <summary>
        /// An exact table match is tried first. Otherwise the entry with the smallest absolute
        /// difference wins, and on a tie the earlier entry wins because of the strict &lt;. With
        /// intensities {0, 50, 100} and DAC values {0, 0.4, 1}, an input of 70 is 20 from 50 and 30
        /// from 100, so it returns 0.4.
        /// </summary>
        public override double GetDacValueFromIntensity(double intensity)
        {
            int i = 0;
            for (i = 0; i < m_Intensities.Length; i++)
            {
                if (intensity == m_Intensities[i])
                {
                    return m_DacValues[i];
                }
            }

            double delta = Double.MaxValue;
            // The maximum DAC value is returned only when the table has no entries.
            double newDacValue = m_MaxDacValue;
            for (i = 0; i < m_Intensities.Length; i++)
            {
                double difference = Math.Abs(intensity - m_Intensities[i]);
                if (difference < delta)
                {
                    delta = difference;
                    newDacValue = m_DacValues[i];
                }
            }
            return newDacValue;
        }

        /// <summary>
        /// Works the other way, picking the intensity of the nearest DAC value and stopping early
        /// when it is within 1e-7. With the table above, 0.45 is nearest to 0.4 and returns 50. An
        /// empty table returns 100.
        /// </summary>
        public override double GetIntensityFromDacValue(double dacValue)
        {
            double delta = Double.MaxValue;
            double intensity = 100.0;

            for (int i = 0; i < m_DacValues.Length; i++)
            {
                double difference = Math.Abs(dacValue - m_DacValues[i]);
                if (difference < delta)
                {
                    delta = difference;
                    intensity = m_Intensities[i];
                    if (delta < 0.0000001)
                    {
                        break;
                    }
                }
            }
            return intensity;
        }
        #endregion public methods

    }
}
