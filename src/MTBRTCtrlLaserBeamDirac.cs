/*
 * A laser beam that runs without monitoring threads and takes its wavelength, narrowed to Int16,
 * from a laser configuration record; InitFromLaserConfiguration returns true after setting it.
 */
using System;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.Simulation;

namespace ZENLELIO.MTB.MicControl
{
  public class MTBRTCtrlLaserBeamDirac : MTBRTCtrlLaserBeam
  {
    public MTBRTCtrlLaserBeamDirac(MTBCtrlDevice device)
      : base(device)
    {
      m_UseMonitoringThreads = false;
    }
    internal bool InitFromLaserConfiguration(MTBRTDiracLaserConfigurationData laserData)
    {
      m_Wavelength = (Int16)(laserData.LaserWavelength);
      return true;
    }
  }
}
