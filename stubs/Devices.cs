// Stand-in for the host framework's devices and its root (ZENLELIO.MTB.MicControl): the root loads
// a configuration XML, builds the device tree by type name and runs the host's init sequence; the
// device bases hold components, slave devices, the CAN29 link and the RT objects. Not the real host.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using CZCANSRVLib;
using Interop.RTWrapperLib;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.MicControl.MDS;
using ZENLELIO.MTB.Simulation;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>The host: loads a configuration, builds the tree and initialises it.</summary>
    public class MTBCtrlRoot : IDisposable
    {
        private readonly List<Assembly> m_Assemblies = new List<Assembly> { typeof(MTBCtrlRoot).Assembly };

        /// <summary>The CAN server port through which the CAN29 devices reach their nodes.</summary>
        public CanPort CanPort { get; } = new CanPort();
        public List<MTBCtrlDevice> Devices { get; } = new List<MTBCtrlDevice>();
        public event EventHandler HardwareTreePrepare;

        /// <summary>Builds the devices of a configuration; previous is the tree loaded before, or null.</summary>
        public void LoadConfiguration(XmlDocument configuration, MTBCtrlRoot previous)
        {
            foreach (string plugIn in (configuration.DocumentElement.GetAttribute("PlugIns")).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                m_Assemblies.Add(Assembly.Load(plugIn));
            foreach (XmlNode node in configuration.SelectNodes("/MTBConfiguration/Devices/Device"))
            {
                MTBCtrlDevice device = (MTBCtrlDevice)CreateObject(node.Attributes["Type"].Value, this);
                device.InitFromXML(node, previous == null ? null : previous.GetDevice(node.Attributes["UniqueName"].Value));
                Devices.Add(device);
            }
        }

        public MTBCtrlDevice GetDevice(string uniqueName)
        {
            return Devices.FirstOrDefault(device => device.UniqueName == uniqueName);
        }

        /// <summary>Creates a framework or plug-in class by its name.</summary>
        public object CreateObject(string typeName, params object[] args)
        {
            string fullName = typeName.Contains('.') ? typeName : "ZENLELIO.MTB.MicControl." + typeName;
            Type type = m_Assemblies.Select(assembly => assembly.GetType(fullName)).FirstOrDefault(t => t != null);
            if (type == null)
                throw new MTBException(MTBResource.Instance.GetResString("errConfigFile"), MTBExceptionCode.BadConfigFile, null, new object[] { typeName });
            return Activator.CreateInstance(type, args);
        }

        /// <summary>Init, hardware-tree preparation, InitFromHardware and FinishInitialization.</summary>
        public void Startup()
        {
            Devices.ForEach(device => device.Init());
            if (HardwareTreePrepare != null)
                HardwareTreePrepare(this, EventArgs.Empty);
            Devices.ForEach(device => device.InitFromHardware());
            Devices.ForEach(device => device.FinishInitialization());
        }

        public void Dispose()
        {
            Devices.ForEach(device => device.Dispose());
        }
    }

    public abstract class MTBCtrlDevice : MTBCtrlIdent, IMTBDevice
    {
        private readonly List<MTBCtrlComponent> m_Components = new List<MTBCtrlComponent>();
        private readonly HashSet<string> m_RemovedComponents = new HashSet<string>();
        private readonly Dictionary<string, BusyState> m_BusyStates = new Dictionary<string, BusyState>();
        private IMTBSimDevice m_SimDevice;
        protected MTBAccessibility m_Accessibility = MTBAccessibility.Read | MTBAccessibility.EditConfiguration | MTBAccessibility.EditRunConfig;
        protected string m_ApplicationNameDefine = string.Empty, m_ApplicationName = string.Empty, m_ApplicationDate = string.Empty;
        protected string m_BIOSName = string.Empty, m_BIOSVersion = string.Empty, m_BIOSDate = string.Empty;
        protected string m_CPUType = string.Empty, m_SerialNumber = string.Empty;
        protected float m_ApplicationVersion;

        protected MTBCtrlDevice(MTBCtrlRoot root)
        {
            Root = root;
        }

        public MTBCtrlRoot Root { get; private set; }
        public string UniqueName { get { return ID; } }
        public bool Simulated { get; private set; }
        public MTBAccessibility Accessibility { get { return m_Accessibility; } }
        public virtual bool IsConnected { get { return true; } }
        public virtual IMTBSimDevice SimulationDevice { get { return m_SimDevice; } }

        protected override string OwnConfiguration(XmlNode node)
        {
            XmlNode own = node.Clone();
            foreach (XmlNode child in own.SelectNodes("Components|SlaveDevices"))
                own.RemoveChild(child);
            return own.OuterXml;
        }

        /// <summary>
        /// Reads the device and creates its active components; a component that differs from the
        /// previous configuration, or is new in it, marks itself and the device changed.
        /// </summary>
        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            base.InitFromXML(node, toCompare);
            Simulated = bool.Parse(Attr(node, "Simulated") ?? "false");
            string access = Attr(node, "Accessibility");
            if (access != null)
                m_Accessibility = (MTBAccessibility)Enum.Parse(typeof(MTBAccessibility), access);
            if (Simulated)
                CreateSimulationDevice(node);
            MTBCtrlDevice previous = toCompare as MTBCtrlDevice;
            foreach (XmlNode componentNode in node.SelectNodes("Components/Component"))
            {
                if (string.Equals(Attr(componentNode, "Active"), "false", StringComparison.OrdinalIgnoreCase))
                    continue;
                MTBCtrlComponent component = (MTBCtrlComponent)Root.CreateObject(Attr(componentNode, "Type"), this);
                MTBCtrlIdent previousComponent = previous == null ? null : (MTBCtrlIdent)previous.GetComponentFullConfig(Attr(componentNode, "MTBId"));
                component.InitFromXML(componentNode, previousComponent);
                if (previous != null && previousComponent == null)
                    component.ConfigurationHasChanged = true;
                ConfigurationHasChanged |= component.ConfigurationHasChanged;
                m_Components.Add(component);
            }
            if (previous != null && previous.m_Components.Any(component => GetComponentFullConfig(component.ID) == null))
                ConfigurationHasChanged = true;
        }

        protected virtual void CreateSimulationDevice(XmlNode node)
        {
            m_SimDevice = new MTBRTSimBase();
        }

        protected void CallMTBSimDeviceEvent(MTBSimEvent simEvent)
        {
            if (SimulationDevice != null)
                SimulationDevice.OnSimEvent(simEvent);
        }

        public override void Init()
        {
            m_Components.ForEach(component => component.Init());
        }

        /// <summary>The device's own hardware first, then its components'.</summary>
        public override bool InitFromHardware()
        {
            if (!InitDeviceFromHardware())
                return false;
            foreach (MTBCtrlComponent component in m_Components)
                if (!component.ConfigurationHasChanged)
                    component.InitFromHardware();
            return true;
        }

        protected virtual bool InitDeviceFromHardware()
        {
            if (!IsConnected)
                ConfigurationHasChanged = true;
            return !ConfigurationHasChanged;
        }

        public override bool FinishInitialization()
        {
            m_Components.ForEach(component => component.FinishInitialization());
            return true;
        }

        protected override void Dispose(bool disposing)
        {
            m_Components.ForEach(component => component.Dispose());
        }

        public int GetComponentCountFullConfig()
        {
            return m_Components.Count;
        }

        public IMTBComponent GetComponentFullConfig(int index)
        {
            return m_Components[index];
        }

        public IMTBComponent GetComponentFullConfig(string id)
        {
            return m_Components.FirstOrDefault(component => component.ID == id);
        }

        internal IEnumerable<T> ComponentsOf<T>()
        {
            return m_Components.OfType<T>();
        }

        /// <summary>A component of the hardware tree; removed ones are not.</summary>
        public IMTBComponent GetComponent(string id)
        {
            return m_RemovedComponents.Contains(id) ? null : GetComponentFullConfig(id);
        }

        /// <summary>Takes a component out of the hardware tree; the full configuration keeps it.</summary>
        public void RemoveComponent(string id)
        {
            m_RemovedComponents.Add(id);
        }

        public void UpdateComponentIsBusy(string componentID, BusyState state)
        {
            m_BusyStates[componentID] = state;
        }

        public virtual string GetApplicationName() { return m_ApplicationName; }
        public virtual string GetApplicationVersion() { return m_ApplicationVersion.ToString("0.0##", CultureInfo.InvariantCulture); }
        public virtual string GetApplicationDate() { return m_ApplicationDate; }
        public virtual string GetBIOSName() { return m_BIOSName; }
        public virtual string GetBIOSVersion() { return m_BIOSVersion; }
        public virtual string GetBIOSDate() { return m_BIOSDate; }
        /// <summary>The stand-in's nodes have one CPU, so the sub-bus flag selects nothing.</summary>
        public virtual string GetCPUType(bool subBus) { return m_CPUType; }
        public virtual string GetSerialNumber() { return m_SerialNumber; }
    }

    /// <summary>A device owning LVDS, CAN29 and MDS slave devices.</summary>
    public abstract class MTBRTCtrlLVDSContainerDevice : MTBCtrlDevice
    {
        private readonly List<MTBCtrlDevice> m_SlaveDevices = new List<MTBCtrlDevice>();

        protected MTBRTCtrlLVDSContainerDevice(MTBCtrlRoot root) : base(root) { }

        public MTBRTCtrlLVDSDevice LVDSDevice { get; protected set; }
        public MTBRTCtrlLVDSCan29Device Can29Device { get; protected set; }

        protected abstract bool InitSlaveDevice(IMTBDevice device);

        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            base.InitFromXML(node, toCompare);
            MTBRTCtrlLVDSContainerDevice previous = toCompare as MTBRTCtrlLVDSContainerDevice;
            foreach (XmlNode slaveNode in node.SelectNodes("SlaveDevices/Device"))
            {
                MTBCtrlDevice slave = (MTBCtrlDevice)Root.CreateObject(Attr(slaveNode, "Type"), Root);
                if (slave is MTBRTCtrlLVDSDevice)
                    ((MTBRTCtrlLVDSDevice)slave).ContainerDevice = this;
                slave.InitFromXML(slaveNode, previous == null ? null : previous.m_SlaveDevices.FirstOrDefault(d => d.UniqueName == Attr(slaveNode, "UniqueName")));
                ConfigurationHasChanged |= slave.ConfigurationHasChanged;
                m_SlaveDevices.Add(slave);
                InitSlaveDevice(slave);
            }
        }

        public override void Init()
        {
            m_SlaveDevices.ForEach(slave => slave.Init());
            base.Init();
        }

        public override bool FinishInitialization()
        {
            m_SlaveDevices.ForEach(slave => slave.FinishInitialization());
            return base.FinishInitialization();
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            m_SlaveDevices.ForEach(slave => slave.Dispose());
        }
    }

    /// <summary>A device reached over CAN29 (through the root's CAN port) that also has LVDS registers.</summary>
    public abstract class MTBRTCtrlLVDSCan29Device : MTBCtrlDevice
    {
        protected CanPort m_CanPort;
        protected int m_CanNodeAddress;
        protected int m_CanProcID;

        protected MTBRTCtrlLVDSCan29Device(MTBCtrlRoot root) : base(root)
        {
            m_CanPort = root.CanPort;
        }

        public int CanNodeAddress { get { return m_CanNodeAddress; } }
        public int CanProcID { get { return m_CanProcID; } }
        private Can29Node Node { get { return m_CanPort.GetNode((short)m_CanNodeAddress); } }
        public override bool IsConnected { get { return Simulated || Node != null; } }

        public abstract bool ReadLVDSRegister(ushort fpgaOffsetAddress, out ushort fpgaValue);

        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            base.InitFromXML(node, toCompare);
            m_CanNodeAddress = IntAttr(node, "CanNodeAddress", 0);
            m_CanProcID = IntAttr(node, "CanProcID", 0);
        }

        /// <summary>Firmware strings come from the node.</summary>
        protected override bool InitDeviceFromHardware()
        {
            if (!base.InitDeviceFromHardware())
                return false;
            Can29Node node = Node;
            if (node != null)
            {
                m_ApplicationName = node.ApplicationName;
                m_ApplicationVersion = float.Parse(node.ApplicationVersion == string.Empty ? "0" : node.ApplicationVersion, CultureInfo.InvariantCulture);
                m_ApplicationDate = node.ApplicationDate;
                m_BIOSName = node.BIOSName;
                m_BIOSVersion = node.BIOSVersion;
                m_BIOSDate = node.BIOSDate;
                m_CPUType = node.CPUType;
                m_SerialNumber = node.SerialNumber;
            }
            return true;
        }

        /// <summary>Reads one descriptor field of the node; throws when it has none.</summary>
        protected object ReadDescriptorCmd(bool fromDevice, ushort descriptorAddress, ushort descriptorOffset, Type valueType, bool[] flags)
        {
            Can29Node node = Node;
            object value;
            if (node == null || !node.Descriptors.TryGetValue(Tuple.Create(descriptorAddress, descriptorOffset), out value))
                throw new InvalidOperationException("no descriptor field " + descriptorAddress + "/" + descriptorOffset);
            return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
        }

        /// <summary>The node's next monitor-diode reading; the last one stays.</summary>
        internal int ReadMonitorDiode()
        {
            Can29Node node = Node;
            if (node != null && node.DiodeReadings.Count > 0)
                node.LastDiodeReading = node.DiodeReadings.Dequeue();
            return node == null ? 0 : node.LastDiodeReading;
        }
    }

    /// <summary>A device reached over the LVDS link; it registers the RT objects of its XML.</summary>
    public abstract class MTBRTCtrlLVDSDevice : MTBCtrlDevice
    {
        protected MTBRTCtrlLVDSDevice(MTBCtrlRoot root) : base(root)
        {
            root.HardwareTreePrepare += OnHardwareTreePrepareEvent;
        }

        public MTBRTCtrlRTWrapperManager RTWrapperManager { get; } = new MTBRTCtrlRTWrapperManager();
        public MTBRTCtrlLVDSContainerDevice ContainerDevice { get; internal set; }
        protected XmlNode RtObjectsNode { get; private set; }

        public abstract void OnHardwareTreePrepareEvent(object sender, EventArgs e);

        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            base.InitFromXML(node, toCompare);
            RtObjectsNode = node["RtObjects"].Clone();
        }

        /// <summary>Drops the RT objects whose condition is not among the given ones.</summary>
        protected void UseConditions(XmlNode rtObjectsNode, List<string> conditions)
        {
            foreach (XmlNode rtObject in rtObjectsNode.SelectNodes("*[@Condition]"))
                if (!conditions.Contains(rtObject.Attributes["Condition"].Value))
                    rtObjectsNode.RemoveChild(rtObject);
        }

        protected void AddRtIoObjectsConfigXML(XmlNode rtObjectsNode)
        {
            RTWrapperManager.AddConfiguration(rtObjectsNode);
        }

        protected void AddRtObjectsToRtWrapperManager()
        {
            RTWrapperManager.Connect();
        }

        protected override void Dispose(bool disposing)
        {
            Root.HardwareTreePrepare -= OnHardwareTreePrepareEvent;
            base.Dispose(disposing);
        }
    }

    /// <summary>The RT objects (DACs and IO ports) of an LVDS device and its hardware tree.</summary>
    public class MTBRTCtrlRTWrapperManager
    {
        private readonly List<RtIoObject> m_Configured = new List<RtIoObject>();
        private readonly Dictionary<string, RtIoObject> m_Registered = new Dictionary<string, RtIoObject>();

        public RtHardwareTree HardwareTree { get; private set; }

        internal void AddConfiguration(XmlNode rtObjectsNode)
        {
            foreach (XmlNode node in rtObjectsNode.SelectNodes("RtDac|RtIoPort"))
            {
                RtIoObject rtObject = node.Name == "RtDac" ? (RtIoObject)new RtDac(node.Attributes["RtId"].Value) : new RtIoPort(node.Attributes["RtId"].Value);
                rtObject.Index = uint.Parse(node.Attributes["Index"].Value, CultureInfo.InvariantCulture);
                m_Configured.Add(rtObject);
            }
        }

        internal void Connect()
        {
            HardwareTree = HardwareTree ?? new RtHardwareTree();
            foreach (RtIoObject rtObject in m_Configured)
            {
                rtObject.HardwareTree = HardwareTree;
                m_Registered[rtObject.RtId] = rtObject;
            }
        }

        public RtIoObject GetRtIoObject(string rtId)
        {
            RtIoObject rtObject;
            return rtId != null && m_Registered.TryGetValue(rtId, out rtObject) ? rtObject : null;
        }

        public class RtIoObject
        {
            public RtIoObject(string rtId) { RtId = rtId; }
            public string RtId { get; private set; }
            public uint Index { get; internal set; }
            /// <summary>Null until the object is registered in the hardware tree.</summary>
            public RtHardwareTree HardwareTree { get; internal set; }

            public static XElement LLPSaveWaitCmdToXML(string description, double waitMs)
            {
                return new XElement("LowLevelProtocolWaitCommand", new XAttribute("Name", description), new XAttribute("WaitTime", waitMs));
            }
        }

        public class RtDac : RtIoObject
        {
            public RtDac(string rtId) : base(rtId) { }
        }

        public class RtIoPort : RtIoObject
        {
            public RtIoPort(string rtId) : base(rtId) { }

            public uint Value
            {
                get { return HardwareTree.RtIoPortGetValue((int)Index); }
                set { HardwareTree.RtIoPortSetValue((int)Index, value); }
            }

            /// <summary>The sub-command that sets the value; its Parent is the command node.</summary>
            public XElement LLPSaveSetValueCmdToXML(string description, uint value)
            {
                XElement subCmd = new XElement("RtIoSetValueSubCmd", new XAttribute("Name", description), new XAttribute("RtId", RtId), new XAttribute("Value", value));
                new XElement("LowLevelProtocolRtIoSetValueCommand", new XAttribute("Name", description), subCmd);
                return subCmd;
            }
        }
    }

    /// <summary>The MDS AOTF drive as a device: its controller comes from the device's XML.</summary>
    public class MTBRTCtrlDeviceMDS : MTBCtrlDevice
    {
        public MTBRTCtrlDeviceMDS(MTBCtrlRoot root) : base(root) { }

        public MTBRTCtrlMDSController Controller { get; private set; }

        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            base.InitFromXML(node, toCompare);
            XmlNode controller = node["Controller"];
            Controller = controller == null ? null : new MTBRTCtrlMDSController(controller);
        }
    }
}
