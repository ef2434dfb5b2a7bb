/*
 * A laser line that only switches off monitoring threads; all other behaviour comes from
 * MTBRTCtrlLaserLine.
 */
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.Simulation;

namespace ZENLELIO.MTB.MicControl
{
  public class MTBRTCtrlLaserLineDirac : MTBRTCtrlLaserLine
  {
    public MTBRTCtrlLaserLineDirac(MTBCtrlDevice device)
      : base(device)
    {
      m_UseMonitoringThreads = false;
    }
  }
}
