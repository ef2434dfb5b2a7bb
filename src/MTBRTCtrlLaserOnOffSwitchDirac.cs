/*
 * An on/off switch for a laser that adds nothing to MTBRTCtrlRTOnOffSwitch except a parameterless
 * constructor.
 */
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.Simulation;

namespace ZENLELIO.MTB.MicControl
{
  public class MTBRTCtrlLaserOnOffSwitchDirac : MTBRTCtrlRTOnOffSwitch
  {
    #region Initialization

	public MTBRTCtrlLaserOnOffSwitchDirac()
	{
	}
    #endregion // Initialization

  }
}
