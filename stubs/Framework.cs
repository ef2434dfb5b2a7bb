// Stand-in for the microscope-control host framework (ZENLELIO.MTB.MicControl): the identity,
// component and device bases that src/ derives from, with plain working behaviour. Not the real host.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Xml;
using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>Resource strings: the key is given back.</summary>
    public class MTBResource
    {
        public static MTBResource Instance { get; } = new MTBResource();

        public string GetResString(string key)
        {
            return key;
        }
    }

    public class MTBException : Exception
    {
        public const int MTBErrUnknownDeviceAccessibility = 1;
        public const int MTBErrLocked = 2;
        public const int MTBErrSetLockWrongId = 3;

        public MTBException(string message, int errorNumber) : base(message)
        {
            ErrorNumber = errorNumber;
        }

        public MTBException(string message, MTBExceptionCode code, Exception innerException, object[] args)
            : base(message + ": " + string.Join(", ", args), innerException)
        {
            Code = code;
        }

        public int ErrorNumber { get; private set; }
        public MTBExceptionCode Code { get; private set; }
    }

    /// <summary>The real-time control rights of a component.</summary>
    public static class MTBRTCtrlAccessibility
    {
        public const MTBComponentAccessibilities RCU = MTBComponentAccessibilities.RCU;
    }

    public static class MTBTool
    {
        public static string ByteArrayToString(byte[] data)
        {
            return System.Text.Encoding.UTF8.GetString(data);
        }
    }

    /// <summary>Identity and configuration of a device or component.</summary>
    public abstract class MTBCtrlIdent : IDisposable
    {
        protected string m_ID;
        protected string m_sName;
        private string m_ConfigXml;

        public string ID { get { return m_ID; } }
        public string Name { get { return m_sName; } }
        public bool ConfigurationHasChanged { get; set; }

        /// <summary>An attribute of the configuration node, or null.</summary>
        protected static string Attr(XmlNode node, string name)
        {
            XmlAttribute attribute = node.Attributes[name];
            return attribute == null ? null : attribute.Value;
        }

        protected static int IntAttr(XmlNode node, string name, int defaultValue)
        {
            string value = Attr(node, name);
            return value == null ? defaultValue : int.Parse(value, CultureInfo.InvariantCulture);
        }

        /// <summary>The part of the node this object compares with the previous configuration.</summary>
        protected virtual string OwnConfiguration(XmlNode node)
        {
            return node.OuterXml;
        }

        /// <summary>Reads the id and name; a previous configuration that differs marks this changed.</summary>
        public virtual void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            m_ID = Attr(node, "MTBId") ?? Attr(node, "UniqueName");
            m_sName = Attr(node, "Name") ?? m_ID;
            m_ConfigXml = OwnConfiguration(node);
            if (toCompare != null && toCompare.m_ConfigXml != m_ConfigXml)
                ConfigurationHasChanged = true;
        }

        public virtual void Init() { }

        public virtual bool InitFromHardware()
        {
            return !ConfigurationHasChanged;
        }

        public virtual bool FinishInitialization()
        {
            return true;
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing) { }
    }

    /// <summary>Busy state and monitoring clients.</summary>
    public abstract class MTBCtrlBase : MTBCtrlIdent, IMTBBase
    {
        protected ManualResetEvent m_SettledEvent = new ManualResetEvent(true);
        private readonly HashSet<string> m_MonitoringClients = new HashSet<string>();

        public bool IsBusy { get { return !m_SettledEvent.WaitOne(0); } }

        public bool WaitReady(int timeoutMs)
        {
            return m_SettledEvent.WaitOne(Math.Max(timeoutMs, 0));
        }

        public bool IsMonitoring { get { return m_MonitoringClients.Count > 0; } }

        public void StartMonitoring(string clientName)
        {
            m_MonitoringClients.Add(clientName);
        }

        public void StopMonitoring(string clientName)
        {
            m_MonitoringClients.Remove(clientName);
        }
    }

    /// <summary>A component of a device: position bookkeeping, access rights and locks.</summary>
    public abstract class MTBCtrlComponent : MTBCtrlBase, IMTBComponent
    {
        protected MTBCtrlDevice m_Device;
        protected bool m_IsCan29 = true;
        protected bool m_UseMonitoringThreads = true;
        protected int m_Position, m_SettledPosition;
        protected int m_TargetPosition = Int32.MinValue;
        protected int m_SyncTimeout = 5000;
        protected MTBComponentAccessibilities m_Accessibility = MTBComponentAccessibilities.Read | MTBComponentAccessibilities.Control;
        private string m_LockClientID;

        protected MTBCtrlComponent() { }

        protected MTBCtrlComponent(MTBCtrlDevice device)
        {
            m_Device = device;
        }

        public MTBCtrlDevice Device { get { return m_Device; } }
        public MTBComponentAccessibilities Accessibility { get { return m_Accessibility; } }
        public int Position { get { return m_Position; } }

        /// <summary>Creates a part of this component by the type named in its node.</summary>
        internal T CreatePart<T>(XmlNode node, MTBCtrlIdent previous, params object[] args) where T : MTBCtrlComponent
        {
            T part = (T)m_Device.Root.CreateObject(Attr(node, "Type"), args);
            part.m_Device = m_Device;
            part.InitFromXML(node, previous);
            return part;
        }

        /// <summary>The previous configuration's part with the id that the node names.</summary>
        internal static T Previous<T>(IEnumerable<T> previousParts, XmlNode node) where T : MTBCtrlIdent
        {
            return previousParts == null ? null : previousParts.FirstOrDefault(part => part.ID == Attr(node, "MTBId"));
        }

        /// <summary>An RT object registered by the LVDS device of this component's container.</summary>
        internal MTBRTCtrlRTWrapperManager.RtIoObject GetRtObject(string rtId)
        {
            MTBRTCtrlLVDSContainerDevice container = m_Device as MTBRTCtrlLVDSContainerDevice;
            return container == null || container.LVDSDevice == null ? null : container.LVDSDevice.RTWrapperManager.GetRtIoObject(rtId);
        }

        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            base.InitFromXML(node, toCompare);
            string access = Attr(node, "Accessibility");
            if (access != null)
                m_Accessibility = (MTBComponentAccessibilities)Enum.Parse(typeof(MTBComponentAccessibilities), access);
            m_SyncTimeout = IntAttr(node, "SyncTimeout", m_SyncTimeout);
        }

        public bool IsLocked { get { return m_LockClientID != null; } }

        public bool IsLockedForOtherClient(string clientID)
        {
            return IsLocked && m_LockClientID != clientID;
        }

        public void Lock(string clientID)
        {
            m_LockClientID = clientID;
        }

        public virtual int ReadPosition()
        {
            return m_Position;
        }

        public virtual void OnPositionSettled(int position)
        {
            m_Position = position;
        }

        /// <summary>Starts a move: the component is busy until it settles.</summary>
        protected virtual bool SetPositionCmd(int position, MTBCmdSetModes mode, int timeout)
        {
            m_SettledEvent.Reset();
            if (m_Device != null)
                m_Device.UpdateComponentIsBusy(ID, BusyState.MTBBusy);
            return true;
        }

        public virtual bool SetPosition(short position, MTBCmdSetModes mode, int timeout)
        {
            return SetPositionCmd(position, mode, timeout);
        }

        public virtual bool SetPosition(short position, MTBCmdSetModes mode)
        {
            return SetPositionCmd(position, mode, -1);
        }

        public virtual bool SetPosition(string clientID, short position, MTBCmdSetModes mode, int timeout)
        {
            if (IsLockedForOtherClient(clientID))
                throw new MTBException(MTBResource.Instance.GetResString("errWrongLockingID"), MTBException.MTBErrSetLockWrongId);
            return SetPositionCmd(position, mode, timeout);
        }

        public virtual bool SetPosition(string clientID, short position, MTBCmdSetModes mode)
        {
            return SetPosition(clientID, position, mode, -1);
        }

        /// <summary>The move has ended at the given position.</summary>
        public void UpdateSettled(int position)
        {
            m_TargetPosition = Int32.MinValue;
            m_Position = position;
            OnPositionSettled(position);
            m_SettledPosition = position;
            m_SettledEvent.Set();
            if (m_Device != null)
                m_Device.UpdateComponentIsBusy(ID, BusyState.eOff);
        }

        /// <summary>Ends a move that failed: the component settles where it is.</summary>
        public void ForceUpdateSettled()
        {
            m_TargetPosition = Int32.MinValue;
            m_SettledPosition = m_Position;
            m_SettledEvent.Set();
            if (m_Device != null)
                m_Device.UpdateComponentIsBusy(ID, BusyState.eOff);
        }
    }

    /// <summary>A component with a continuous value.</summary>
    public abstract class MTBCtrlContinual : MTBCtrlComponent
    {
        protected MTBCtrlContinual(MTBCtrlDevice device) : base(device) { }
    }

    public class MTBCtrlChangerElement : IMTBChangerElement, IMTBComponentID
    {
        public string ElementType { get; set; }
        public int Position { get; set; }
        public string ComponentID { get; set; }
    }

    /// <summary>A changer whose positions are its elements, from MinPosition on.</summary>
    public abstract class MTBCtrlChanger : MTBCtrlComponent
    {
        protected MTBCtrlChangerElement[] m_Elements = new MTBCtrlChangerElement[0];

        protected MTBCtrlChanger(MTBCtrlDevice device) : base(device) { }

        public int MinPosition { get; private set; }
        public int MaxPosition { get { return MinPosition + m_Elements.Length - 1; } }

        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            base.InitFromXML(node, toCompare);
            MinPosition = IntAttr(node, "MinPosition", 1);
            m_Elements = node.SelectNodes("Elements/Element").Cast<XmlNode>().Select(element => new MTBCtrlChangerElement
            {
                ElementType = Attr(element, "Type"),
                Position = IntAttr(element, "Position", 0),
                ComponentID = Attr(element, "ComponentID")
            }).ToArray();
        }

        public int GetElementCount()
        {
            return m_Elements.Length;
        }

        public IMTBChangerElement GetElement(int index)
        {
            return m_Elements[index];
        }

        protected override bool SetPositionCmd(int position, MTBCmdSetModes mode, int timeout)
        {
            if (position < MinPosition || position > MaxPosition)
                return false;
            return base.SetPositionCmd(position, mode, timeout);
        }
    }
}
