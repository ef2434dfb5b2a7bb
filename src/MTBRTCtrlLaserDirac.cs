/*
 * A laser with on/off capability and no monitoring threads, filled from a laser configuration
 * record; its on/off switch starts as null. FinishInitialization carries a change in the on/off
 * switch into the laser's own change flag.
 */
using System;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.Simulation;

namespace ZENLELIO.MTB.MicControl
{
  public class MTBRTCtrlLaserDirac : MTBRTCtrlLaser
  {
    private ushort m_OnOffSwitchBit;

    public MTBRTCtrlLaserDirac(MTBCtrlDevice device)
      : base(device)
    {
        m_HasOnOff = true;
        m_OnOffSwitchBit = 0;
        m_OnOffSwitch = null;
        m_UseMonitoringThreads = false;
    }

    #region Methods

    /// <summary>
    /// Example: a LaserName of "561 50mW" gives the name "Laser 561 50mW". The power is narrowed to
    /// Int16.
    /// </summary>
    internal bool InitFromLaserConfiguration(MTBRTDiracLaserConfigurationData laserData)
    {
      m_sName = "Laser " + laserData.LaserName;
      m_Power = (Int16)(laserData.LaserPower);
      m_OnOffSwitchBit = laserData.LaserOnOffSwitchBit;

      return true;
    }

    public override bool FinishInitialization()
    {
      // Applies only when the laser itself is unchanged and has both a shutter and an on/off
      // switch whose configuration changed. In that case the laser is flagged as changed and the
      // switch reference is dropped before the base class finishes.
      if ((ConfigurationHasChanged == false) && (m_Shutter!= null) && (m_OnOffSwitch != null) && (m_OnOffSwitch.ConfigurationHasChanged))
      {
          ConfigurationHasChanged = true;
          m_OnOffSwitch = null;
      }

      if (!base.FinishInitialization())
          return false;

      return true;
    }

    #endregion // Methods
  }
}
