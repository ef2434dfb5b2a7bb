/*
 * Drives one AOTF channel through a hardware line of the MDS device, selected by the MDSLineId
 * read from XML. InitFromXML reads the id, Init looks up the matching line on the MDS controller
 * and takes its frequency range, and FinishInitialization reads the line's current frequency and
 * power into the cache. The Set...Cmd methods write to the hardware line only when it is present
 * and available, but they update the cached frequency, power and intensity either way.
 * SetAOTFLaserLine chooses between a full line switch done by SetChannelStateCmd and a plain
 * intensity or on/off change on the current line.
 */
using System;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.MicControl.MDS;
using System.Xml;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Class for controlling one AOTF channel on an AOTF device of the MDS Drive.
    /// </summary>
    public class MTBRTCtrlAOTFChannelDirac : MTBRTCtrlAOTFChannel
    {
        #region constructor/destructor

        public MTBRTCtrlAOTFChannelDirac(MTBRTCtrlLaserModule laserModule)
            : base(laserModule)
        {
            // Stays 0 until InitFromXML reads the configured id, and stays null until Init finds
            // the matching hardware line.
            m_MDSLineId = 0;
            m_MDSChannel = null;
        }
        #endregion constructor/destructor
        #region static members

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        #endregion static members

        #region members
        private int m_MDSLineId;
        protected MTBRTCtrlMDSLine m_MDSChannel;
        #endregion members

        #region properties
        /// <summary>
        /// Configuration attribute. Specifies the id of the MDS line that is controlled by this channel.
        /// </summary>
        public int MDSLineId
        {
            get
            {
                return m_MDSLineId;
            }
        }

        /// <summary>
        /// References the hardware line control of the MDS channel. This is not available befor FinishInitialization is called.
        /// </summary>
        public MTBRTCtrlMDSLine MDSChannel
        {
            get
            {
                return m_MDSChannel;
            }
        }

        #endregion

        #region protected methods

        /// <summary>
        /// Sends the command to the MDS device to set the frequency and power of the channel.
        /// </summary>
        /// <param name="frequency"></param>
        /// <param name="power"></param>
        /// <returns>True if successful set frequency and power on the device, false otherwise.</returns>
        protected override bool SetFrequencyCmd(double frequency, double power)
        {
            if (m_MDSChannel != null && m_MDSChannel.IsAvailable)
            {
                // The line is programmed with its output off, and frequency and power are sent in
                // one call.
                m_MDSChannel.SetLine(frequency, power, MTBOnOff.Off);
            }            
            // The cache is updated even when no hardware line is available, so this method returns
            // true in both cases.
            m_Frequency = frequency;
            m_Power = power;

            return true;
        }

        protected override bool SetFrequencyCmd(double frequency)
        {
            if (m_MDSChannel != null && m_MDSChannel.IsAvailable)
            {
                m_MDSChannel.SetFrequency(frequency);
            }
            m_Frequency = frequency;

            return true;
        }

        protected override bool SetPowerCmd(double power)
        {
            bool success = true;

            if (m_MDSChannel != null && m_MDSChannel.IsAvailable)
            {
                // Only the hardware call can report failure. Without an available line the result
                // stays true.
                success = m_MDSChannel.SetPower(power);
            }
            m_Power = power;

            return success;
        }
        #endregion // protected methods

        #region public methods

        public override void ResetAOTFLaserLine()
        {
            // Switching off before dropping the line means the next SetAOTFLaserLine call, for any
            // line, takes the full switching path.
            SetOnOffCmd(MTBOnOff.Off);
            m_AOTFLaserLine = null;
        }

        /// <summary>
        /// Sets the laser channel with the given parameters.
        /// </summary>
        /// <param name="line">Channel hardware parameter.</param>
        /// <param name="onOff">Laser on-off state.</param>
        /// <param name="intensity">Intensity in percent (0 - 100).</param>
        /// <returns></returns>
        public override bool SetAOTFLaserLine(MTBRTCtrlAOTFLaserLine line, MTBOnOff onOff, double intensity)
        {
            // Only Dirac lines are accepted, because the switch below needs their DAC calibration
            // curve.
            if (!(line is MTBRTCtrlAOTFLaserLineDirac))
            {
                return false;
            }

            // A full reconfiguration happens only when no line is set or the beam id differs. For
            // the same beam, only intensity and on/off are changed.
            if (m_AOTFLaserLine == null || m_AOTFLaserLine.BeamID != line.BeamID)
            {

                // If the base check refuses the line, the current line and the hardware state stay
                // as they are.
                if (!CanSwitchOnLine(line))
                {
                    return false;
                }

                // Intensity is clamped to 0 to 100 only on this path, so 120 becomes 100 and -5
                // becomes 0. The same-line path below passes the value on as given.
                if (intensity < 0.0)
                {
                    intensity = 0.0;
                }

                if (intensity > 100.0)
                {
                    intensity = 100.0;
                }

                SetChannelStateCmd(line.Frequency, line.Power, ((MTBRTCtrlAOTFLaserLineDirac)line).DACCalibrationData, intensity, onOff);
                // Records the time after which the switch counts as settled: the current UTC time
                // plus the configured settling time.
                m_LineSwitchingSettledTime = DateTime.UtcNow.Add(m_LineSwitchingSettlingTime);
                m_AOTFLaserLine = line;
                return true;
            }

            // When switching on, intensity is set before the output turns on, so the light does
            // not first appear at the old intensity. When switching off, the output goes off
            // first. The && skips the second step if the first one fails.
            if (onOff == MTBOnOff.On)
            {
                return SetIntensityCmd(intensity) && SetOnOffCmd(onOff);
            }
            else
            {
                return SetOnOffCmd(onOff) && SetIntensityCmd(intensity);
            }
        }

        /// <summary>
        /// The steps run in this order: switch the output off, load the new line's calibration
        /// curve into the attenuator, program frequency and power with the line off, set the
        /// intensity, and switch on only if On was requested. This keeps the output dark while the
        /// settings change.
        /// </summary>
        protected virtual bool SetChannelStateCmd(double frequency, double power, MTBRTDACCalibrationData calibrationData, double intensity, MTBOnOff onOff)
        {
            if (m_OnOffSwitch != null)
            {
                m_OnOffSwitch.SetOnOff(MTBOnOff.Off);
            }
            // The attenuator must be an MTBRTCtrlAOTFChannelAttenuatorDirac. Any other type makes
            // the cast below throw InvalidCastException.
            if (m_Attenuator != null)
            {
                ((MTBRTCtrlAOTFChannelAttenuatorDirac)m_Attenuator).SetDACCalibrationData(calibrationData);
            }
            if (m_MDSChannel != null && m_MDSChannel.IsAvailable)
            {
                m_MDSChannel.SetLine(frequency, power, MTBOnOff.Off);
            }
            if (m_Attenuator != null)
            {
                m_Attenuator.SetIntensity(intensity);
            }

            if (m_OnOffSwitch != null && onOff == MTBOnOff.On)
            {
                m_OnOffSwitch.SetOnOff(MTBOnOff.On);
            }

            // The cache takes the requested state, and the method returns true whether or not the
            // hardware parts were present.
            m_Frequency = frequency;
            m_Power = power;
            m_Intensity = intensity;
            m_OnOff = onOff;
            return true;
        }

        /// <summary>
        /// Logging errors are swallowed. The finally block always drops the hardware line, so the
        /// command methods stop writing to hardware afterwards because they check it for null.
        /// </summary>
        public override void Uninitialize()
        {
            try
            {
                if (log.IsDebugEnabled)
                {
                    log.Debug("Uninitialize - MTBRTCtrlAOTFChannel");
                }
            }
            catch
            {
            }
            finally
            {
                m_MDSChannel = null;
            }

        }

        /// <summary>
        /// A null node returns at once, so the base configuration is not read either.
        /// </summary>
        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            if (node == null)
            {
                return;
            }

            if (log.IsDebugEnabled)
            {
                log.Debug("InitFromXML - MTBRTCtrlAOTFChannelDirac");
            }

            // The base part of the configuration is read before the MDS line id.
            base.InitFromXML(node, toCompare);

            try
            {
                XmlNode subNode;
                // A missing MDSLineId element makes subNode null. That error, and any id that is
                // not an integer, becomes an MTBException with code BadConfigFile that names this
                // channel.
                subNode = node["MDSLineId"];
                m_MDSLineId = Int32.Parse(subNode.InnerXml, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (Exception e)
            {
                throw new MTBException(MTBResource.Instance.GetResString("errConfigFile"), MTBExceptionCode.BadConfigFile, e, new object[] { "AOTFChannelDirac " + "\"" + Name + "\"" });
            }

        }

        /// <summary>
        /// Initializes every individual laser channel. Sets up the MDS's hardware tree to reference the AOTF devices. 
        /// Retrieves a device instance and sets it up for use by other functions.
        /// </summary>
        public override void Init()
        {
            // Base initialization runs first, then the hardware line is looked up.
            base.Init();

            MTBRTCtrlMDSController mdsController = null;
            // LaserModule.Device must be an MTBRTCtrlDeviceDirac, or the cast throws. A module
            // without an MDS device leaves the controller null and no line is found.
            MTBRTCtrlDeviceMDS mds = ((MTBRTCtrlDeviceDirac)LaserModule.Device).MDSDevice;
            if( mds != null )
            {
                mdsController = mds.Controller;
            }

            if (mdsController != null)
            {
                // The first controller line whose MDSLineId matches is used. If none matches,
                // m_MDSChannel keeps its earlier value.
                for (int ii = 0; ii < mdsController.Channels.Length; ++ii)
                {
                    if (mdsController.Channels[ii].MDSLineId == m_MDSLineId)
                    {
                        m_MDSChannel = mdsController.Channels[ii];
                        break;
                    }
                }
            }

            // The frequency limits come from the hardware line only when one was found. Otherwise
            // the base limits stay in place.
            if (MDSChannel != null)
            {
                m_MinFrequency = MDSChannel.MinFrequency;
                m_MaxFrequency = MDSChannel.MaxFrequency;
            }
        }

        /// <summary>
        /// Fills in some lateron resolveable references.
        /// </summary>
        /// <returns>The result of the base class initialization.</returns>
        public override bool FinishInitialization()
        {
            // Seeds the cache with the values the hardware currently holds before the base class
            // finishes, so the cache matches the device from the start.
            if (MDSChannel != null && MDSChannel.IsAvailable)
            {
                m_Frequency = MDSChannel.Frequency;
                m_Power = MDSChannel.Power;
            }
            return base.FinishInitialization();
        }

        #endregion // public methods
    }
}
