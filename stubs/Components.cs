// Stand-in for the host framework's device components (ZENLELIO.MTB.MicControl): lasers, beams,
// lines, ports, RT attenuators and on/off switches, the coupling-module shutters and the CAN29
// monitor diode. Each answers at once from what the configuration and the device stand-ins hold.
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
    public abstract class MTBRTCtrlLaser : MTBCtrlComponent
    {
        protected bool m_HasOnOff;
        protected MTBRTCtrlOnOffSwitch m_OnOffSwitch;
        protected short m_Power;
        protected IMTBRTLaserModuleShutter m_Shutter;
        private string[] m_BeamIDs;
        private MTBRTCtrlLaserBeam[] m_LaserBeams = new MTBRTCtrlLaserBeam[0];
        private MTBOnOff m_OnOff;
        private DateTime m_SwitchedOnTime;
        private TimeSpan m_WarmUpTime;

        protected MTBRTCtrlLaser(MTBCtrlDevice device) : base(device) { }

        public short Power { get { return m_Power; } }
        public MTBRTCtrlLaserBeam[] LaserBeams { get { return m_LaserBeams; } }
        public IMTBRTLaserModuleShutter LaserShutter { get { return m_Shutter; } set { m_Shutter = value; } }
        public IMTBRTLaserModuleShutter Shutter { get { return m_Shutter; } }
        public bool HasShutter { get { return m_Shutter != null; } }
        public MTBRTCtrlOnOffSwitch OnOffSwitch { get { return m_OnOffSwitch; } set { m_OnOffSwitch = value; } }

        internal TimeSpan RemainingWarmUpTime
        {
            get
            {
                TimeSpan remaining = m_WarmUpTime - DateTime.UtcNow.Subtract(m_SwitchedOnTime);
                return GetOnOff() == MTBOnOff.MTBOn && remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
            }
        }

        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            base.InitFromXML(node, toCompare);
            m_BeamIDs = Attr(node, "Beams").Split(';');
            m_WarmUpTime = TimeSpan.FromSeconds(IntAttr(node, "WarmUpTime", 0));
        }

        public override void Init()
        {
            m_LaserBeams = m_BeamIDs.Select(id => (MTBRTCtrlLaserBeam)m_Device.GetComponentFullConfig(id)).ToArray();
        }

        public MTBOnOff GetOnOff()
        {
            return m_OnOffSwitch != null ? m_OnOffSwitch.GetOnOff() : m_OnOff;
        }

        /// <summary>Switches the laser directly, through its on/off switch when it has one.</summary>
        public bool InternalSetOnOff(MTBOnOff onOff)
        {
            if (onOff == MTBOnOff.MTBOn && GetOnOff() != MTBOnOff.MTBOn)
                m_SwitchedOnTime = DateTime.UtcNow;
            m_OnOff = onOff;
            return m_OnOffSwitch == null || m_OnOffSwitch.SetOnOff(onOff);
        }

        public MTBRTLaserSetting CreateDefaultSetting()
        {
            return new MTBRTLaserSetting(ID, m_HasOnOff, MTBOnOff.MTBOff, HasShutter ? m_Shutter.CreateDefaultSetting() : null);
        }

        public MTBRTLaserSetting CreateCurrentSetting(bool forceRead)
        {
            MTBRTLaserSetting setting = CreateDefaultSetting();
            ResyncSetting(setting, forceRead);
            return setting;
        }

        public void ResyncSetting(MTBRTLaserSetting setting, bool forceRead)
        {
            setting.OnOff = GetOnOff();
            if (HasShutter && setting.HasShutter)
                m_Shutter.ResyncSetting(setting.Shutter, forceRead);
        }

        public void OnStatusSettled()
        {
            m_SettledEvent.Set();
        }
    }

    public abstract class MTBRTCtrlLaserBeam : MTBCtrlComponent
    {
        protected short m_Wavelength;

        protected MTBRTCtrlLaserBeam(MTBCtrlDevice device) : base(device) { }

        public short Wavelength { get { return m_Wavelength; } }
    }

    /// <summary>A laser line: the beam of a laser routed to a port.</summary>
    public abstract class MTBRTCtrlLaserLine : MTBCtrlComponent, IMTBRTLaserLine
    {
        protected MTBRTCtrlLaserLine(MTBCtrlDevice device) : base(device) { }

        public string PortID { get; private set; }
        public string BeamID { get; private set; }
        public string LaserID { get; private set; }
        public MTBRTCtrlAOTFLaserLine AOTFLaserLine { get; set; }

        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            base.InitFromXML(node, toCompare);
            PortID = Attr(node, "PortID");
            BeamID = Attr(node, "BeamID");
            LaserID = Attr(node, "LaserID");
        }

        public MTBRTLaserLineSetting CreateDefaultSetting()
        {
            return new MTBRTLaserLineSetting { OnOff = MTBOnOff.MTBOff, Intensity = 0.0 };
        }

        public void OnStatusSettled()
        {
            m_SettledEvent.Set();
        }
    }

    /// <summary>A laser port: its lines are the device's lines that name it.</summary>
    public abstract class MTBRTCtrlLaserPort : MTBCtrlComponent
    {
        private MTBRTCtrlLaserLine[] m_LaserLines = new MTBRTCtrlLaserLine[0];

        protected MTBRTCtrlLaserPort(MTBCtrlDevice device) : base(device) { }

        public MTBRTCtrlLaserLine[] LaserLines { get { return m_LaserLines; } }
        public int NumberOfLaserLines { get { return m_LaserLines.Length; } }
        public MTBRTCtrlAOTF AOTF { get; set; }

        public override void Init()
        {
            m_LaserLines = m_Device.ComponentsOf<MTBRTCtrlLaserLine>().Where(line => line.PortID == ID).ToArray();
        }
    }

    /// <summary>An attenuator driven by an RT DAC of the LVDS device, named by RtId.</summary>
    public abstract class MTBRTCtrlRTAttenuator : MTBCtrlComponent
    {
        protected double m_MaxDacValue = 1.0, m_MinDacValue = 0.0;
        protected double[] m_Intensities = { 0.0, 100.0 };
        protected DateTime m_LastGetTime, m_LastSetTime;
        protected MTBRTCtrlRTWrapperManager.RtDac m_Dac;
        protected MTBRTAttenuationCapability m_AttenuationCapability;
        private string m_RtId;
        private double m_Intensity;

        public string RtId { get { return m_RtId; } }
        internal double Intensity { get { return m_Intensity; } }

        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            base.InitFromXML(node, toCompare);
            m_RtId = Attr(node, "RtId");
            m_Dac = new MTBRTCtrlRTWrapperManager.RtDac(m_RtId);
        }

        /// <summary>Binds the DAC registered in the RT tree; an unknown one stays without hardware tree.</summary>
        public override bool InitFromHardware()
        {
            MTBRTCtrlRTWrapperManager.RtDac dac = GetRtObject(m_RtId) as MTBRTCtrlRTWrapperManager.RtDac;
            if (dac != null)
                m_Dac = dac;
            return !ConfigurationHasChanged;
        }

        public virtual double GetDacValueFromIntensity(double intensity)
        {
            return m_MinDacValue + (m_MaxDacValue - m_MinDacValue) * intensity / 100.0;
        }

        public virtual double GetIntensityFromDacValue(double dacValue)
        {
            return m_MaxDacValue == m_MinDacValue ? 100.0 : (dacValue - m_MinDacValue) * 100.0 / (m_MaxDacValue - m_MinDacValue);
        }

        /// <summary>Sets the intensity (0..100 %) as a DAC value.</summary>
        public bool SetIntensity(double intensity)
        {
            m_Intensity = Math.Max(0.0, Math.Min(100.0, intensity));
            if (m_Dac != null && m_Dac.HardwareTree != null)
                m_Dac.HardwareTree.RtDacsSetValue((int)m_Dac.Index, GetDacValueFromIntensity(m_Intensity));
            m_LastSetTime = DateTime.UtcNow;
            return true;
        }

        public XElement CreateLLPNodeForSetIntensityCmd(double intensity, string description)
        {
            return new XElement("LowLevelProtocolRtDacSetValueCommand", new XAttribute("Name", description), new XAttribute("RtId", m_RtId),
                new XAttribute("Value", GetDacValueFromIntensity(intensity).ToString("R", CultureInfo.InvariantCulture)));
        }

        public virtual void Uninitialize()
        {
            m_Dac = null;
        }
    }

    public abstract class MTBRTCtrlOnOffSwitch : MTBCtrlComponent
    {
        public abstract MTBOnOff GetOnOff();
        public abstract bool SetOnOff(MTBOnOff onOff);
    }

    /// <summary>An on/off switch that drives one bit of an RT IO port of the LVDS device.</summary>
    public class MTBRTCtrlRTOnOffSwitch : MTBRTCtrlOnOffSwitch
    {
        private string m_RtId;
        private MTBRTCtrlRTWrapperManager.RtIoPort m_Port;
        private MTBOnOff m_OnOff;

        public ushort OnOffSwitchBit { get; private set; }

        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            base.InitFromXML(node, toCompare);
            m_RtId = Attr(node, "RtId");
            OnOffSwitchBit = (ushort)IntAttr(node, "OnOffSwitchBit", 0);
        }

        public override bool InitFromHardware()
        {
            m_Port = GetRtObject(m_RtId) as MTBRTCtrlRTWrapperManager.RtIoPort;
            if (m_Port == null)
                ConfigurationHasChanged = true;
            return !ConfigurationHasChanged;
        }

        public override MTBOnOff GetOnOff()
        {
            if (m_Port == null)
                return m_OnOff;
            return (m_Port.Value & (1u << OnOffSwitchBit)) != 0 ? MTBOnOff.MTBOn : MTBOnOff.MTBOff;
        }

        public override bool SetOnOff(MTBOnOff onOff)
        {
            m_OnOff = onOff;
            if (m_Port != null)
                m_Port.Value = onOff == MTBOnOff.MTBOn ? m_Port.Value | (1u << OnOffSwitchBit) : m_Port.Value & ~(1u << OnOffSwitchBit);
            return true;
        }

        public XElement CreateLLPNodeForSetOnOffCmd(MTBOnOff onOff, string description)
        {
            return new XElement("LowLevelProtocolRtIoSetBitCommand", new XAttribute("Name", description), new XAttribute("RtId", m_RtId),
                new XAttribute("Bit", OnOffSwitchBit), new XAttribute("Value", onOff == MTBOnOff.MTBOn ? 1 : 0));
        }
    }

    /// <summary>
    /// A shutter of the coupling module. The device answers at once; with a SettlingTime in the
    /// configuration an asynchronous move settles that many milliseconds later.
    /// </summary>
    public abstract class MTBRTCtrlMainShutterKoppelmodul : MTBCtrlComponent
    {
        private int m_SettlingTime;
        private Timer m_MoveTimer;

        protected MTBRTCtrlMainShutterKoppelmodul(MTBCtrlDevice device) : base(device) { }

        public int OpenPosition { get; private set; }
        public int ClosedPosition { get; private set; }

        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            base.InitFromXML(node, toCompare);
            OpenPosition = IntAttr(node, "OpenPosition", 2);
            ClosedPosition = IntAttr(node, "ClosedPosition", 1);
            m_SettlingTime = IntAttr(node, "SettlingTime", 0);
            m_Position = m_SettledPosition = IntAttr(node, "Position", ClosedPosition);
        }

        /// <summary>Fails when the device is not connected; the move then stays unsettled.</summary>
        protected override bool SetPositionCmd(int position, MTBCmdSetModes mode, int timeout)
        {
            if (position != OpenPosition && position != ClosedPosition)
                return false;
            base.SetPositionCmd(position, mode, timeout);
            m_TargetPosition = position;
            if (!m_Device.IsConnected)
                return false;
            if (m_SettlingTime > 0 && (mode & MTBCmdSetModes.Synchronous) == 0)
                m_MoveTimer = new Timer(state => UpdateSettled(position), null, m_SettlingTime, Timeout.Infinite);
            else
            {
                Thread.Sleep(m_SettlingTime);
                UpdateSettled(position);
            }
            return true;
        }
    }

    public abstract class MTBRTCtrlLaserShutterKoppelmodul : MTBRTCtrlMainShutterKoppelmodul
    {
        protected MTBRTCtrlLaserShutterKoppelmodul(MTBCtrlDevice device) : base(device) { }

        /// <summary>The laser slot (0..5) this shutter belongs to.</summary>
        public int StairIndex { get; private set; }

        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            base.InitFromXML(node, toCompare);
            StairIndex = IntAttr(node, "StairIndex", 0);
        }
    }

    /// <summary>A monitor diode on a CAN29 device: its readings come from the device's node.</summary>
    public abstract class MTBRTCtrlCan29StandAloneMonitorDiode : MTBCtrlContinual
    {
        protected MTBRTCtrlCan29StandAloneMonitorDiode(MTBCtrlDevice device) : base(device) { }

        public int Transimpedanz { get; set; }

        public override int ReadPosition()
        {
            m_Position = ((MTBRTCtrlLVDSCan29Device)m_Device).ReadMonitorDiode();
            return m_Position;
        }
    }
}
