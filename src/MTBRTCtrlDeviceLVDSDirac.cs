/*
 * An LVDS slave for the Dirac container. It reports a fixed application name and version after a
 * successful hardware read. While its configuration is unchanged, it builds its realtime objects,
 * adding a laser-mirror condition when one applies. On dispose it logs and raises the closing
 * simulation event.
 */
using System;
using System.Collections.Generic;
using ZENLELIO.MTB.Api;
using log4net;

namespace ZENLELIO.MTB.MicControl
{
    public class MTBRTCtrlDeviceLVDSDirac : MTBRTCtrlLVDSDevice
    {
        #region Initialization

        public MTBRTCtrlDeviceLVDSDirac(MTBCtrlRoot root)
            : base(root)
        {
            m_ApplicationNameDefine = "Dirac";
        }

        #endregion // Initialization

        #region Methods

        /// <summary>
        /// Does nothing once the configuration has changed. ContainerDevice must be an
        /// MTBRTCtrlDeviceDirac whose LaserModule is an MTBRTCtrlLaserModuleDirac, or the casts
        /// throw. The LaserMirror condition is added only when that module has a mirror, and the
        /// conditions are applied before the IO objects are added and registered.
        /// </summary>
        public override void OnHardwareTreePrepareEvent(Object sender, EventArgs e)
        {
          if (!ConfigurationHasChanged)
          {
            List<String> usedConditions = new List<string>();
            // Do not connect the laser mirro port, if the laser mirror is not available
              if (((MTBRTCtrlLaserModuleDirac)((MTBRTCtrlDeviceDirac)ContainerDevice).LaserModule).LaserMirror != null)
                usedConditions.Add("LaserMirror");

            UseConditions(RtObjectsNode, usedConditions);
            AddRtIoObjectsConfigXML(RtObjectsNode);
            AddRtObjectsToRtWrapperManager();
          }
        }

        /// <summary>
        /// The name and version are overwritten only when the base read succeeded; on failure the
        /// values set by the base class stay.
        /// </summary>
        protected override bool InitDeviceFromHardware()
        {
            bool bRetVal = base.InitDeviceFromHardware();
            if (bRetVal)
            {
                //Overwrite the application version and name with the internal dirac values
                m_ApplicationVersion = 1.0f;
                m_ApplicationName = "Dirac";
            }
            return bRetVal;
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                if (log.IsDebugEnabled)
                    log.Debug("Dispose - MTBRTCtrlDeviceDirac");
                CallMTBSimDeviceEvent(MTBSimEvent.OnClosingSimEvent);
            }
            catch { }
            finally
            {
                base.Dispose(disposing);
            }
        }
        #endregion // Methods

        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    }
}
