/*
 * Binds the configured AOTF laser lines to AOTF channels once initialization is finished. Init
 * picks up the MDS controller. FinishInitialization then either places each line on the channel
 * whose id equals the line's Channel (when there is no controller), or, for a controllable
 * controller, runs up to three passes: match by current frequency, then by configured channel id,
 * then the first free channel. Each binding is made on both sides, through SetAOTFLaserLine on the
 * channel and AOTFChannel on the line, and is recorded in m_fixedChannelAllocation keyed by beam
 * id. At the end, assigned lines are numbered with consecutive allocation indices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Interop.RTWrapperLib;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.MicControl.MDS;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// This class is a device component. It represents the virtual bond of the individual AOTF's in m_AOTFChannels.
    /// </summary>
    public class MTBRTCtrlAOTFDirac : MTBRTCtrlAOTF
    {
        #region constructor/destructor

        public MTBRTCtrlAOTFDirac(MTBRTCtrlLaserModule laserModule)
            : base(laserModule)
        {
            // Stays null until Init finds an MDS device, and the allocation path in
            // FinishInitialization depends on that.
            m_MDSController = null;
        }
        #endregion constructor/destructor

        #region members
        protected MTBRTCtrlMDSController m_MDSController;

        #endregion members



        #region properties

        public MTBRTCtrlMDSController MDSController
        {
            get
            {
                return m_MDSController;
            }
        }

        #endregion properties


        #region public methods

        /// <summary>
        /// Sets up references to the RT wrapper object the MDS device represents.
        /// </summary>
        public override void Init()
        {
            // The base class is initialized first, then the MDS controller reference is taken.
            base.Init();

            // LaserModule.Device must be an MTBRTCtrlDeviceDirac, or the cast throws.
            MTBRTCtrlDeviceMDS mds = ((MTBRTCtrlDeviceDirac)LaserModule.Device).MDSDevice;
            if (mds != null)
            {
                m_MDSController = mds.Controller;
            }
        }

        public override bool FinishInitialization()
        {
            // If the base class fails, no allocation is done and false is returned.
            bool success = base.FinishInitialization();
            if (success == false)
            {
                return false;
            }

            // With no controller, lines go by configured channel id. With a controller that is
            // present but not controllable, neither branch runs and only the numbering at the end
            // takes place.
            if( m_MDSController == null )
            {
                // Keyed by beam id, so adding the same beam id twice throws ArgumentException.
                m_fixedChannelAllocation = new SortedList<string, int>();
                for (int lineIndex = 0; lineIndex < m_AOTFLaserLines.Count; lineIndex++)
                {
                    // Every line must be a MTBRTCtrlAOTFLaserLineDirac, or the cast throws
                    // InvalidCastException.
                    MTBRTCtrlAOTFLaserLine line = (MTBRTCtrlAOTFLaserLineDirac)m_AOTFLaserLines[lineIndex];

                    //only assign those lines to AOTF channels, which do have an assigned module id, i.e. which are described in the hardware
                    if (line.Channel != 0)
                    {
                        // This loop has no break, so it goes through every channel whose id equals
                        // the line's Channel.
                        for (int channelIndex = 0; channelIndex < m_AOTFChannels.Count; channelIndex++)
                        {
                            if (m_AOTFChannels[channelIndex].AOTFChannelId == line.Channel)
                            {
                                m_fixedChannelAllocation.Add(line.BeamID, m_AOTFChannels[channelIndex].AOTFChannelId);
                                // Binding with Off and 0% intensity leaves the new line dark.
                                m_AOTFChannels[channelIndex].SetAOTFLaserLine(line, MTBOnOff.Off, 0.0);
                                line.AOTFChannel = m_AOTFChannels[channelIndex];
                            }
                        }
                    }
                }
            }
            else if (m_MDSController.IsControllable)
            {
                // Mix lines by frequency so that a hardware configured laser line can get higher priority than
                // a confocal laser line    
                    for (int lineIndex = 0; lineIndex < m_AOTFLaserLines.Count; lineIndex++)
                {
                    // Lines that already have a channel are skipped, so this pass, and each pass
                    // after it, only fills what is still open.
                    if (m_AOTFLaserLines[lineIndex].AOTFChannel == null)
                    {
                        for (int channelIndex = 0; channelIndex < m_AOTFChannels.Count; channelIndex++)
                        {
                            // A channel qualifies when it is free and its current frequency
                            // belongs to this line. The first such channel in list order is taken.
                            if (m_AOTFChannels[channelIndex].AOTFLaserLine == null && m_AOTFLaserLines[lineIndex].IsMyAOTFFrequency(m_AOTFChannels[channelIndex].Frequency))
                            {
                                m_AOTFChannels[channelIndex].SetAOTFLaserLine(m_AOTFLaserLines[lineIndex], MTBOnOff.Off, 0.0);
                                m_AOTFLaserLines[lineIndex].AOTFChannel = m_AOTFChannels[channelIndex];
                                break;
                            }
                        }
                    }
                }

                // If the number of channels is equal or more to the number of lines configured
                // the following algorithm is sufficient
                if (m_AOTFLaserLines.Count <= m_AOTFChannels.Count)
                {
                    // The allocation list is rebuilt only when there are at least as many channels
                    // as lines. Otherwise the frequency pass is the only binding in this branch.
                    m_fixedChannelAllocation = new SortedList<string, int>();
                    for (int lineIndex = 0; lineIndex < m_AOTFLaserLines.Count; lineIndex++)
                    {
                        if (m_AOTFLaserLines[lineIndex].AOTFChannel != null)
                        {
                            // Records the bindings made by the frequency pass before the next
                            // passes add to the list.
                            m_fixedChannelAllocation.Add(m_AOTFLaserLines[lineIndex].BeamID, m_AOTFLaserLines[lineIndex].AOTFChannel.AOTFChannelId);
                        }
                    }
                    
                    // next, associate lines with channels according to their channel configuration

                    if (m_fixedChannelAllocation.Count < m_AOTFLaserLines.Count)
                    {
                        // some lines are not assigned yet
                        // Warning: Occupies channels even if they aren't used
                        for (int lineIndex = 0; lineIndex < m_AOTFLaserLines.Count; lineIndex++)
                        {
                            // Second pass: a line still without a channel goes to the free channel
                            // whose id equals its configured Channel.
                            if (m_AOTFLaserLines[lineIndex].AOTFChannel == null)
                            {
                                for (int channelIndex = 0; channelIndex < m_AOTFChannels.Count; channelIndex++)
                                {
                                    if (m_AOTFChannels[channelIndex].AOTFLaserLine == null && m_AOTFChannels[channelIndex].AOTFChannelId == m_AOTFLaserLines[lineIndex].Channel)
                                    {
                                        m_fixedChannelAllocation.Add(m_AOTFLaserLines[lineIndex].BeamID, m_AOTFChannels[channelIndex].AOTFChannelId);
                                        m_AOTFChannels[channelIndex].SetAOTFLaserLine(m_AOTFLaserLines[lineIndex], MTBOnOff.Off, 0.0);
                                        m_AOTFLaserLines[lineIndex].AOTFChannel = m_AOTFChannels[channelIndex];
                                        break;
                                    }
                                }
                            }
                        }
                    }             
                    
                    // next, fill holes in the allocation with the first free channels
                    if (m_fixedChannelAllocation.Count < m_AOTFLaserLines.Count)
                    {
                        // some lines are not assigned yet
                        for (int lineIndex = 0; lineIndex < m_AOTFLaserLines.Count; lineIndex++)
                        {
                            // Third pass: every remaining line takes the first free channel in
                            // list order. For example, with channels 1 to 4, line A matched by
                            // frequency to 2 and line B configured for 1, an unconfigured line C
                            // gets channel 3.
                            if (m_AOTFLaserLines[lineIndex].AOTFChannel == null)
                            {
                                for (int channelIndex = 0; channelIndex < m_AOTFChannels.Count; channelIndex++)
                                {
                                    if (m_AOTFChannels[channelIndex].AOTFLaserLine == null)
                                    {
                                        m_fixedChannelAllocation.Add(m_AOTFLaserLines[lineIndex].BeamID, m_AOTFChannels[channelIndex].AOTFChannelId);
                                        m_AOTFChannels[channelIndex].SetAOTFLaserLine(m_AOTFLaserLines[lineIndex], MTBOnOff.Off, 0.0);
                                        m_AOTFLaserLines[lineIndex].AOTFChannel = m_AOTFChannels[channelIndex];
                                        break;
                                    }
                                }
                            }
                        }
                    }
                
                }
                // The control mode is set to Yag whenever the controller is controllable,
                // including when there are more lines than channels.
                m_MDSController.SetControlMode(MTBAOTFControlMode.Yag);
            }

            // Allocation indices start at 1 and run without gaps over assigned lines in list
            // order. If A and C are assigned and B is not, A gets 1 and C gets 2.
            int allocationIndex = 1;
            for (int lineIndex = 0; lineIndex < m_AOTFLaserLines.Count; lineIndex++)
            {
                if (m_AOTFLaserLines[lineIndex].AOTFChannel != null)
                {
                    m_AOTFLaserLines[lineIndex].CurrentSetting.AllocationIndex = allocationIndex++;
                }
            }

            // Returns true even when some lines are left without a channel.
            return true;
        }

        #endregion // public methods

    }
}
