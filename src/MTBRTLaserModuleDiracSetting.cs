namespace ZENLELIO.MTB.MicControl
{
    using ZENLELIO.MTB.Api;

    /// <summary>
    /// Laser Modul Setting für Dirac
    /// </summary>
    public class MTBRTLaserModuleDiracSetting : MTBRTLaserModuleSetting
    {
        #region Member

        /// <summary>
        /// Laser mirror
        /// </summary>
        public MTBRTLaserMirrorDiracSetting LaserMirror;
        #endregion Member

        #region Construction

        /// <summary>
        /// Initializes a new instance of the <see cref="MTBRTLaserModuleDiracSetting"/> class.
        /// </summary>
        public MTBRTLaserModuleDiracSetting()
        {
        }
        
        /// <summary>
        /// Initializes a new instance of the <see cref="MTBRTLaserModuleDiracSetting"/> class.
        /// </summary>
        /// <param name="laserModuleSetting">The laser module setting.</param>
        public MTBRTLaserModuleDiracSetting(MTBRTLaserModuleDiracSetting laserModuleSetting)
            : base(laserModuleSetting)
        {
            // The mirror is optional, so a source without one leaves LaserMirror null in the copy
            // and HasLaserMirror stays false.
            if(laserModuleSetting.LaserMirror != null)
            {
                // Cloning gives the copy its own mirror setting, so changes to one copy's mirror
                // do not reach the other; the cast assumes Clone returns the Dirac mirror type.
                LaserMirror = (MTBRTLaserMirrorDiracSetting)laserModuleSetting.LaserMirror.Clone();
            }
        }

        #endregion Construction

        #region Properties

        /// <summary>
        /// Gets a value indicating whether this instance has laser mirror.
        /// </summary>
        /// <value><c>true</c> if this instance has laser mirror; otherwise, <c>false</c>.</value>
        public bool HasLaserMirror
        {
            get { return LaserMirror != null; }
        }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Clones this instance.
        /// </summary>
        public override IMTBRTLaserModuleSetting Clone()
        {
            // Goes through the copy constructor so the base settings and the mirror are copied
            // together.
            return new MTBRTLaserModuleDiracSetting(this);
        }

        #endregion Methods
    }
}
