namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Ctrl Control of Laser for Dirac
    /// </summary>
    public class MTBRTCtrlLaserPortDirac : MTBRTCtrlLaserPort
    {
        #region Construction
        /// <summary>
        /// Initializes a new instance of the <see cref="MTBRTCtrlLaserPortDirac"/> class.
        /// </summary>
        public MTBRTCtrlLaserPortDirac(MTBCtrlDevice device)
            : base(device)
        {
            // Position starts at zero until a caller sets it.
            MirrorPosition = 0;
            // This port runs without monitoring threads; the base class reads this flag.
            m_UseMonitoringThreads = false;
       }
        #endregion


        #region Properties


        /// <summary>
        /// Gets or sets the mirror position.
        /// </summary>
        /// <value>The mirror position.</value>
        public int MirrorPosition
        {
            // Plain stored value with no range check here.
            get;
            set;
        }
        #endregion Properties
    }
}
