namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Class to control a MonitorDiode in a CAN29 system
    /// </summary>
    public class MTBRTCtrlMonitorDiodeCan29Dirac : MTBRTCtrlCan29StandAloneMonitorDiode
    {
        #region Construction

        /// <summary>
        /// Initializes a new instance of the <see cref="MTBRTCtrlMonitorDiodeCan29Dirac"/> class.
        /// </summary>
        public MTBRTCtrlMonitorDiodeCan29Dirac(MTBCtrlDevice device) : base(device)
        {
        }
        
        #endregion        
    }
}
