/*
 * Coordinates a container device with slave devices of three accepted types (LVDS, Can29, MDS) and
 * a laser module found among its components. InitFromXML reads the component list, marks removable
 * components and compares them with a previous configuration, so that removable components that
 * have disappeared do not by themselves count as a change. InitDeviceFromHardware reads each slave
 * that is not already flagged as changed and folds the slaves' flags into ConfigurationHasChanged.
 * FinishInitialization then uses that flag to take away edit rights and drops changed removable
 * components from the tree. Identity queries such as application, BIOS, CPU and serial number are
 * answered by the Can29 slave when one is present.
 */
using System;
using System.Collections;
using System.Xml;
using System.Linq;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.Simulation;
using log4net;

namespace ZENLELIO.MTB.MicControl
{
    public class MTBRTCtrlDeviceDirac : MTBRTCtrlLVDSContainerDevice
    {
        /// <summary>
        /// Created by CreateSimulationDevice and returned by SimulationDevice; it stays null until
        /// CreateSimulationDevice runs.
        /// </summary>
        private MTBRTSimBase m_SimulationDevice;
        /// <summary>
        /// Cache behind the LaserModule property; Dispose uninitializes the module through it and
        /// then clears it.
        /// </summary>
        private MTBRTCtrlLaserModule m_LaserModule;

        public MTBRTCtrlDeviceMDS MDSDevice { get; protected set; }
        /// <summary>
        /// IDs of active components whose XML marks them Removable. InitFromXML rebuilds the list
        /// on each call and FinishInitialization reads it, so InitFromXML must have run with a
        /// non-null node before FinishInitialization.
        /// </summary>
        protected ArrayList m_RemovableComponentIds = null;

        #region Initialization

        public MTBRTCtrlDeviceDirac(MTBCtrlRoot root)
            : base(root)
        {
            m_ApplicationNameDefine = "Dirac";
            m_LaserModule = null;
        }

        #endregion // Initialization

        #region Properties

        public MTBRTCtrlLaserModule LaserModule
        {
            get
            {
                // On first access, scans the full-config components and caches the first
                // MTBRTCtrlLaserModule it finds. If there is none, the field stays null and every
                // later access scans again.
                if (m_LaserModule == null)
                {
                    for (int i = 0; i < GetComponentCountFullConfig(); i++)
                    {
                        MTBCtrlComponent component = GetComponentFullConfig(i) as MTBCtrlComponent;
                        if (component is MTBRTCtrlLaserModule)
                        {
                            m_LaserModule = component as MTBRTCtrlLaserModule;
                            break;
                        }
                    }
                }
                return m_LaserModule;
            }
        }

        #endregion // Properties

        #region Methods

        /// <summary>
        /// Runs the base parsing directly, so the temporary instance in InitFromXML can parse a
        /// pruned clone without going through this class's removable-component logic again.
        /// </summary>
        protected void BaseInitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            base.InitFromXML(node, toCompare);
        }

        /// <summary>
        /// Assigns a slave device to the matching property by its runtime type, and the first
        /// matching check wins. A device of any other type is left unassigned and the method
        /// returns false.
        /// </summary>
        protected override bool InitSlaveDevice(IMTBDevice device)
        {
            if (device is MTBRTCtrlDeviceLVDSDirac)
            {
                LVDSDevice = device as MTBRTCtrlDeviceLVDSDirac;
                return true;
            }
            if (device is MTBRTCtrlDeviceCan29Dirac)
            {
                Can29Device = device as MTBRTCtrlDeviceCan29Dirac;
                return true;
            }
            if (device is MTBRTCtrlDeviceMDS)
            {
                MDSDevice = (MTBRTCtrlDeviceMDS)device;
                return true;
            }
            return false;
        }

        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            if (node == null)
                return;

            if (log.IsDebugEnabled)
                log.Debug("InitFromXML - MTBRTCtrlDeviceDirac");

            // Recreated on every call, so IDs from an earlier parse do not linger.
            m_RemovableComponentIds = new ArrayList();
            //Init a list of all components in the config XML file.
            System.Collections.ArrayList listComponentIdsConfigFile = new ArrayList();

            XmlNode nodeComponents = node["Components"];
            if (nodeComponents != null)
            {
                //Get all components from the config file and check if they are removable or not.
                XmlNodeList list = nodeComponents.SelectNodes("Component");
                foreach (XmlNode nodeI in list)
                {
                    // A component counts as active unless its Active attribute parses as false,
                    // and a missing Removable attribute means the component is not removable. A
                    // missing MTBId or an attribute value that is not a boolean is rethrown as an
                    // MTBException that names this device.
                    try
                    {
                        // Ignore inactive components
                        if (nodeI.Attributes.GetNamedItem("Active") is XmlNode nodeActive && bool.Parse(nodeActive.InnerXml) == false)
                            continue;

                        string id = nodeI.Attributes["MTBId"].InnerXml;
                        listComponentIdsConfigFile.Add(id);

                        if (nodeI.Attributes.GetNamedItem("Removable") is XmlNode nodeRemovable && bool.Parse(nodeRemovable.InnerXml))
                        {
                            //It is in the removable list --> add to removable list
                            m_RemovableComponentIds.Add(id);
                        }

                    }
                    catch (Exception e)
                    {
                        throw new MTBException(MTBResource.Instance.GetResString("errConfigFile"), MTBExceptionCode.XmlDoesNotMatchXsd, e, new object[] { "Components \"" + Name + "\"" });
                    }
                }
            }

            //////////////////////////////////////////////////////////////////////
            // Get the last configuration
            bool bConfigChanged = false;
            // local stays null when there is no previous configuration. A previous object of
            // another type counts as a change outright, and then no per-component comparison takes
            // place.
            MTBRTCtrlDeviceDirac local = null;
            if (toCompare != null)
            {
                if (toCompare is MTBRTCtrlDeviceDirac)
                    local = (MTBRTCtrlDeviceDirac)toCompare;
                else
                    bConfigChanged = true;
            }

            // Check, if a comparison between both devices is possible or
            // if the configuration has changed and the resulting toCompare object is zero.
            bool bNodeRemoved = false;
            if (local != null)
            {
                #region Remove nodes, if needed
                // Pruning is done on a clone, so the real node keeps every component for the base
                // parse below.
                XmlNode nodeClone = node.Clone();
                XmlNode nodeComponentsClone = nodeClone["Components"];

                //Init a list of all components from the last configuration.
                foreach (object id in listComponentIdsConfigFile)
                {
                    // Each active ID that is missing from the previous configuration is either
                    // pruned, if it is removable, or ends the check as a change. IDs that are
                    // present are not compared here.
                    String cid = (String)id;
                    //If any component misses in the last configuration or has changed:
                    if (local.GetComponentFullConfig(cid) == null)
                    {
                        //Check if the missing item is removable.
                        //If the removable list contains the current component --> don't check
                        if (m_RemovableComponentIds.Contains(id))
                        {
                            // If the clone has no matching Component element, the ID cannot be
                            // pruned and is treated as a change.
                            XmlNodeList list = nodeComponentsClone.SelectNodes("Component[@MTBId='" + cid + "']");
                            if (list.Count >= 1)
                            {
                                nodeComponentsClone.RemoveChild(list.Item(0));
                                bNodeRemoved = true;
                            }
                            else
                            {
                                bConfigChanged = true;
                                break;
                            }
                        }
                        else
                        {
                            bConfigChanged = true;
                            break;
                        }
                    }
                }

                // Example: the current XML lists A and a removable B, and the previous
                // configuration held only A. B is pruned from the clone, and a throwaway instance
                // parses the clone, which holds only A, against the previous configuration. Its
                // ConfigurationHasChanged decides whether anything other than B's absence changed,
                // and the instance is disposed straight after.
                if ((bNodeRemoved) && (!bConfigChanged))
                {
                    MTBRTCtrlDeviceDirac dummy = new MTBRTCtrlDeviceDirac(Root);
                    dummy.BaseInitFromXML(nodeClone, toCompare);
                    bConfigChanged = dummy.ConfigurationHasChanged;
                    dummy.Dispose();
                }
                #endregion Remove nodes, if needed
            }
            // When something was pruned, the real node is parsed without the previous
            // configuration, so the base comparison does not treat the missing removable component
            // as a change. The result of the comparison is carried in bConfigChanged instead and
            // ORed in afterwards.
            if (bNodeRemoved)
                base.InitFromXML(node, null);
            else
                base.InitFromXML(node, toCompare);

            // THE ORIGINAL BASECLASS INITFROMXML WILL SET THE CONFIGURATIONHASCHANGED STATE WHILE XML AND CAN VERSION CHECK
            // THE RESULTING CONFIGURATIONHASCHANGED MUST BE REUPDATED IF A COMPARED VERSION IS AVAIABLE
            ConfigurationHasChanged |= bConfigChanged;
        }

        /// <summary>
        /// The Can29 and LVDS slaves are required, so a missing one flags a change, while the MDS
        /// slave is optional. Each slave that is present is read from hardware only if it is not
        /// already flagged as changed, and its flag is then copied up. One changed slave makes the
        /// method return false, but the remaining slaves are still processed.
        /// </summary>
        protected override bool InitDeviceFromHardware()
        {
            if (Can29Device != null)
            {
                if (!Can29Device.ConfigurationHasChanged)
                {
                    Can29Device.InitFromHardware();
                }
                if (Can29Device.ConfigurationHasChanged)
                {
                    ConfigurationHasChanged = true;
                }
            }
            else
            {
                ConfigurationHasChanged = true;
            }
            if (LVDSDevice != null)
            {
                if (!LVDSDevice.ConfigurationHasChanged)
                {
                    LVDSDevice.InitFromHardware();
                }
                if (LVDSDevice.ConfigurationHasChanged)
                {
                    ConfigurationHasChanged = true;
                }
            }
            else
            {
                ConfigurationHasChanged = true;
            }
            if (MDSDevice != null)
            {
                if (!MDSDevice.ConfigurationHasChanged)
                {
                    MDSDevice.InitFromHardware();
                }
                if (MDSDevice.ConfigurationHasChanged)
                {
                    ConfigurationHasChanged = true;
                }
            }
            return !ConfigurationHasChanged;
        }

        /// <summary>
        /// Marks a change when the MDS slave has changed or holds neither edit right. Any change
        /// strips both edit rights from this device before the base class finishes.
        /// </summary>
        public override bool FinishInitialization()
        {
            if (MDSDevice != null)
            {
                if (MDSDevice.ConfigurationHasChanged || ((MDSDevice.Accessibility & (MTBAccessibility.EditConfiguration | MTBAccessibility.EditRunConfig)) == 0))
                {
                    ConfigurationHasChanged = true;
                }
            }
            if (ConfigurationHasChanged)
            {
                // Clear edit configuration and edit run configuration
                m_Accessibility &= ~(MTBAccessibility.EditConfiguration | MTBAccessibility.EditRunConfig);
            }
            // If the base class fails, the laser module is not told to finish and no components
            // are removed.
            if (!base.FinishInitialization())
                return false;

            // Tell the laser module that the runtime configuration was applied 

            if (LaserModule != null)
                LaserModule.FinishRuntimeConfiguration();

            //Remove the not available but removable devices from the config so that
            //the hardware tree won't show them
            if (m_RemovableComponentIds.Count > 0)
            {
                // Only removable components whose own configuration changed are dropped, so
                // removable components that are present and match stay in the tree.
                // GetComponentFullConfig must find every listed ID.
                foreach (String id in m_RemovableComponentIds)
                {
                    if (GetComponentFullConfig(id).ConfigurationHasChanged)
                        RemoveComponent(id);
                }
            }
            return true;
        }

        protected override void CreateSimulationDevice(XmlNode node)
        {
            // The node is ignored; a plain simulation base object is created whatever the
            // configuration is.
            m_SimulationDevice = new MTBRTSimBase();

        }

        public override IMTBSimDevice SimulationDevice
        {
            get { return m_SimulationDevice; }
        }

        #region MTBDevice interface

        /// <summary>
        /// Each identity getter below prefers the Can29 slave's value and falls back to the base
        /// implementation when InitSlaveDevice assigned no Can29 slave.
        /// </summary>
        public override string GetApplicationName()
        {
            if (Can29Device != null)
            {
                return Can29Device.GetApplicationName();
            }
            else 
                return base.GetApplicationName();
        }
        public override string GetApplicationVersion()
        {
            if (Can29Device != null)
            {
                return Can29Device.GetApplicationVersion();
            }
            else 
                return base.GetApplicationVersion();
        }
        public override string GetApplicationDate()
        {
            if (Can29Device != null)
            {
                return Can29Device.GetApplicationDate();
            }
            else 
                return base.GetApplicationDate();
        }
        public override string GetBIOSName()
        {
            if (Can29Device != null)
            {
                return Can29Device.GetBIOSName();
            }
            else 
                return base.GetBIOSName();
        }
        public override string GetBIOSVersion()
        {
            if (Can29Device != null)
            {
                return Can29Device.GetBIOSVersion();
            }
            else 
                return base.GetBIOSVersion();
        }
        public override string GetBIOSDate()
        {
            if (Can29Device != null)
            {
                return Can29Device.GetBIOSDate();
            }
            else 
                return base.GetBIOSDate();
        }
        public override string GetCPUType(bool subBus)
        {
            if (Can29Device != null)
            {
                return Can29Device.GetCPUType(subBus);
            }
            else 
                return base.GetCPUType(subBus);
        }
        public override string GetSerialNumber()
        {
            if (Can29Device != null)
            {
                return Can29Device.GetSerialNumber();
            }
            else 
                return base.GetSerialNumber();
        }
        #endregion


        /// <summary>
        /// Exceptions raised while firing the closing event or uninitializing the laser module are
        /// swallowed, so the cache is still cleared and base.Dispose always runs. The field is used
        /// rather than LaserModule, so no component scan is started and a module that was never
        /// resolved is not uninitialized.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (log.IsDebugEnabled)
                    log.Debug("Dispose - MTBRTCtrlDeviceDirac");
                CallMTBSimDeviceEvent(MTBSimEvent.OnClosingSimEvent);

                if (m_LaserModule != null)
                {
                    m_LaserModule.Uninitialize();
                }
            }
            catch { }
            finally
            {
                m_LaserModule = null;
                base.Dispose(disposing);
            }
        }
        #endregion // Methods

        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    }
}
