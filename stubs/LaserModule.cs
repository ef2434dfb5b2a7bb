// Stand-in for the host framework's laser-module base (ZENLELIO.MTB.MicControl): the module, its
// AOTF with channels and AOTF laser lines, and the settings queue. Plain working behaviour only.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting;
using System.Xml;
using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
    public abstract class MTBRTCtrlLaserModule : MTBCtrlComponent
    {
        protected Dictionary<string, MTBCmdSetModes> m_AvailableCmdSetModes = new Dictionary<string, MTBCmdSetModes>();
        protected MTBRTLaserShutterClosingCondition m_LaserShutterClosingCondition;
        protected List<MTBRTCtrlAOTF> m_CtrlAOTFs = new List<MTBRTCtrlAOTF>();
        protected bool m_InRealtimeMode;
        protected MTBRTCtrlLaserPort[] m_LaserPorts = new MTBRTCtrlLaserPort[0];
        protected SortedList<string, MTBRTCtrlLaserLine> m_CtrlLaserLines = new SortedList<string, MTBRTCtrlLaserLine>();
        protected MTBRTLaserModuleSetting m_CurrentSetting;
        protected IMTBRTLaserModuleShutter m_MainShutter;
        private MTBRTCtrlLaser[] m_Lasers = new MTBRTCtrlLaser[0];
        private readonly List<MTBRTCtrlOnOffSwitch> m_LaserOnOffSwitches = new List<MTBRTCtrlOnOffSwitch>();
        private string m_MainShutterID;

        protected MTBRTCtrlLaserModule(MTBCtrlDevice device) : base(device) { }

        protected object SyncObject { get; } = new object();
        public int NumberOfLaserPorts { get { return m_LaserPorts.Length; } }
        public MTBRTCtrlLaserPort[] LaserPorts { get { return m_LaserPorts; } }
        public int NumberOfLasers { get { return m_Lasers.Length; } }
        public MTBRTCtrlLaser[] Lasers { get { return m_Lasers; } }
        public bool HasMainShutter { get { return m_MainShutter != null; } }
        public IMTBRTLaserModuleShutter MainShutter { get { return m_MainShutter; } }
        public List<MTBRTCtrlOnOffSwitch> LaserOnOffSwitches { get { return m_LaserOnOffSwitches; } }

        public TimeSpan RemainingLaserWarmUpTime
        {
            get { return m_Lasers.Select(laser => laser.RemainingWarmUpTime).DefaultIfEmpty(TimeSpan.Zero).Max(); }
        }

        /// <summary>A copy of the setting the module last applied.</summary>
        public MTBRTLaserModuleSetting CurrentSetting
        {
            get { lock (SyncObject) return (MTBRTLaserModuleSetting)m_CurrentSetting.Clone(); }
        }

        /// <summary>Creates the AOTFs and the laser on/off switches from the module's own node.</summary>
        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            base.InitFromXML(node, toCompare);
            MTBRTCtrlLaserModule previous = toCompare as MTBRTCtrlLaserModule;
            m_MainShutterID = Attr(node, "MainShutter");
            foreach (XmlNode aotfNode in node.SelectNodes("AOTF"))
                m_CtrlAOTFs.Add(CreatePart<MTBRTCtrlAOTF>(aotfNode, Previous(previous == null ? null : previous.m_CtrlAOTFs, aotfNode), this));
            foreach (XmlNode switchNode in node.SelectNodes("OnOffSwitches/OnOffSwitch"))
                m_LaserOnOffSwitches.Add(CreatePart<MTBRTCtrlOnOffSwitch>(switchNode, Previous(previous == null ? null : previous.m_LaserOnOffSwitches, switchNode)));
        }

        /// <summary>Gathers the lasers, ports, lines and main shutter of the device.</summary>
        public override void Init()
        {
            m_Lasers = m_Device.ComponentsOf<MTBRTCtrlLaser>().ToArray();
            m_LaserPorts = m_Device.ComponentsOf<MTBRTCtrlLaserPort>().ToArray();
            m_CtrlLaserLines = new SortedList<string, MTBRTCtrlLaserLine>(m_Device.ComponentsOf<MTBRTCtrlLaserLine>().ToDictionary(line => line.ID));
            m_MainShutter = m_MainShutterID == null ? null : (IMTBRTLaserModuleShutter)m_Device.GetComponentFullConfig(m_MainShutterID);
            if (m_MainShutter != null)
                m_MainShutter.LaserModule = this;
            m_CtrlAOTFs.ForEach(aotf => aotf.Init());
            m_LaserOnOffSwitches.ForEach(onOffSwitch => onOffSwitch.Init());
        }

        public override bool InitFromHardware()
        {
            m_CtrlAOTFs.ForEach(aotf => aotf.InitFromHardware());
            m_LaserOnOffSwitches.ForEach(onOffSwitch => onOffSwitch.InitFromHardware());
            return !ConfigurationHasChanged;
        }

        public override bool FinishInitialization()
        {
            m_CtrlAOTFs.ForEach(aotf => aotf.FinishInitialization());
            return true;
        }

        /// <summary>The runtime configuration is in place: the current setting is read from the parts.</summary>
        public void FinishRuntimeConfiguration()
        {
            lock (SyncObject)
            {
                m_CurrentSetting = CreateDefaultSetting();
                ResyncSetting(m_CurrentSetting, true);
            }
        }

        /// <summary>Lets go of the parts that refer to this module.</summary>
        public void Uninitialize()
        {
            foreach (MTBRTCtrlLaser laser in m_Lasers.Where(laser => laser.HasShutter))
                laser.LaserShutter.Uninitialize();
            foreach (IMTBRTLaserModuleComponent component in m_Device.ComponentsOf<IMTBRTLaserModuleComponent>().Where(component => component.LaserModule == this))
                component.Uninitialize();
            foreach (MTBRTCtrlAOTF aotf in m_CtrlAOTFs)
            {
                aotf.Channels.ForEach(channel => channel.Uninitialize());
                aotf.Attenuator.Uninitialize();
            }
        }

        protected override void Dispose(bool disposing)
        {
            m_CtrlAOTFs.ForEach(aotf => aotf.Dispose());
            m_LaserOnOffSwitches.ForEach(onOffSwitch => onOffSwitch.Dispose());
        }

        public abstract MTBRTLaserModuleSetting CreateDefaultSetting();
        public abstract void ResyncSetting(MTBRTLaserModuleSetting laserModuleSetting, bool forceRead);
        protected abstract void ResyncLineSettings(MTBRTLaserModuleSetting laserModuleSetting);
        protected abstract void TraceSetting(MTBRTLaserModuleSetting laserModuleSetting);
        public abstract MTBRTValidationResult Validate(IMTBRTLaserModuleSetting laserModuleSetting);
        public abstract MTBRTValidationResult Validate(IMTBRTLaserModuleSetting[] laserModuleSettings);
        public abstract MTBRTValidationResult GetResultingSetting(IMTBRTLaserModuleSetting laserModuleSetting, out IMTBRTLaserModuleSetting resultingSetting);
        public abstract MTBRTValidationResult GetResultingSetting(IMTBRTLaserModuleSetting startSetting, IMTBRTLaserModuleSetting laserModuleSetting, out IMTBRTLaserModuleSetting resultingSetting);
        public abstract MTBRTValidationResult GetRealtimeSettings(System.Collections.IList laserModuleSettingsList, out object startSetting, out System.Collections.IList realtimeSettingsList);
        public abstract MTBRTValidationResult GetRealtimeSettings(IMTBRTLaserModuleSetting[] laserModuleSettings, out object startSetting, out string[] realtimeSettings);
        protected abstract bool ValidateAndMergeSetting(MTBRTLaserModuleSetting startSetting, object setting, out MTBRTLaserModuleSetting mergedSetting);
        protected abstract bool ExecuteSetting(MTBRTLaserModuleSetting targetSetting);
        protected abstract bool WaitSettingSettled(MTBRTLaserModuleSetting targetSetting);
        public abstract void OnStatusSettled();
        protected abstract bool StartInteractiveSequenceCmd(IMTBRTLaserModuleSetting[] laserModuleSettings);

        /// <summary>Client entry: applies a setting (line request, laser, shutter or mirror setting).</summary>
        public bool Execute(object setting)
        {
            return QueueCommand(setting, m_AvailableCmdSetModes["EXECUTE"], -1);
        }

        /// <summary>Client entry: starts an interactive sequence.</summary>
        public bool StartInteractiveSequence(IMTBRTLaserModuleSetting[] laserModuleSettings)
        {
            return StartInteractiveSequenceCmd(laserModuleSettings);
        }

        /// <summary>Client entry: enters realtime mode with the start setting of GetRealtimeSettings.</summary>
        public bool StartRealtimeMode(object startSetting)
        {
            return StartRealtimeModeCmd(startSetting);
        }

        protected virtual bool StartRealtimeModeCmd(object startSetting)
        {
            bool queued = QueueCommand(startSetting, MTBCmdSetModes.MTBCmdSetModeless, -1);
            m_InRealtimeMode |= queued;
            return queued;
        }

        /// <summary>Merges, executes and waits for a setting at once, in the caller's thread.</summary>
        protected bool QueueCommand(object setting, MTBCmdSetModes mode, int timeout)
        {
            lock (SyncObject)
            {
                MTBRTLaserModuleSetting mergedSetting;
                if (!ValidateAndMergeSetting(m_CurrentSetting, setting, out mergedSetting))
                    return false;
                bool executed = ExecuteSetting(mergedSetting);
                WaitSettingSettled(mergedSetting);
                OnStatusSettled();
                m_CurrentSetting = mergedSetting;
                if (log4net.LogManager.GetLogger(GetType()).IsDebugEnabled)
                    TraceSetting(m_CurrentSetting);
                return executed;
            }
        }

        public MTBRTCtrlLaserPort GetLaserPort(string portID)
        {
            return m_LaserPorts.FirstOrDefault(port => portID != null && port.ID == portID);
        }

        /// <summary>A remoting proxy becomes a local copy.</summary>
        protected IMTBRTLaserModuleSetting GetInprocSetting(IMTBRTLaserModuleSetting setting)
        {
            if (setting == null || !RemotingServices.IsTransparentProxy(setting))
                return setting;
            MTBRTLaserModuleSetting local = new MTBRTLaserModuleSetting();
            local.InitFromXmlString(setting.GetXmlString());
            return local;
        }

        /// <summary>Opens or closes a shutter through the module's queue.</summary>
        public bool SetShutterState(IMTBRTLaserModuleShutter shutter, string clientID, bool open, MTBCmdSetModes mode, int timeout)
        {
            if (IsLockedForOtherClient(clientID ?? string.Empty))
                throw new MTBException(MTBResource.Instance.GetResString("errWrongLockingID"), MTBException.MTBErrSetLockWrongId);
            MTBRTLaserShutterSetting setting = shutter.CreateDefaultSetting();
            setting.IsOpen = open;
            return QueueCommand(setting, mode, timeout);
        }

        public void OnShutterPositionSettled(string shutterID, bool isOpen)
        {
            if (m_CurrentSetting == null)
                return;
            foreach (MTBRTLaserSetting laserSetting in m_CurrentSetting.LaserSettings.Values.Where(laser => laser.HasShutter && laser.Shutter.ID == shutterID))
                laserSetting.Shutter.IsOpen = isOpen;
            ResyncLineSettings(m_CurrentSetting);
        }

        public void OnMainShutterPositionSettled(bool isOpen)
        {
            if (m_CurrentSetting == null || !m_CurrentSetting.HasMainShutter)
                return;
            m_CurrentSetting.MainShutter.IsOpen = isOpen;
            ResyncLineSettings(m_CurrentSetting);
        }
    }

    /// <summary>The AOTF: its channels, its laser lines (beams), a blanking attenuator and switch.</summary>
    public abstract class MTBRTCtrlAOTF : MTBCtrlComponent
    {
        protected SortedList<string, int> m_fixedChannelAllocation = new SortedList<string, int>();
        protected List<MTBRTCtrlAOTFLaserLine> m_AOTFLaserLines = new List<MTBRTCtrlAOTFLaserLine>();
        protected List<MTBRTCtrlAOTFChannel> m_AOTFChannels = new List<MTBRTCtrlAOTFChannel>();
        private MTBRTCtrlRTAttenuator m_Attenuator;
        private MTBRTCtrlRTOnOffSwitch m_OnOffSwitch;

        protected MTBRTCtrlAOTF(MTBRTCtrlLaserModule laserModule) : base(laserModule.Device)
        {
            LaserModule = laserModule;
        }

        public MTBRTCtrlLaserModule LaserModule { get; private set; }
        public List<MTBRTCtrlAOTFLaserLine> LaserLines { get { return m_AOTFLaserLines; } }
        public List<MTBRTCtrlAOTFChannel> Channels { get { return m_AOTFChannels; } }
        public MTBRTCtrlRTAttenuator Attenuator { get { return m_Attenuator; } }
        public MTBRTCtrlRTOnOffSwitch OnOffSwitch { get { return m_OnOffSwitch; } }

        private IEnumerable<MTBCtrlComponent> Parts
        {
            get { return m_AOTFChannels.Cast<MTBCtrlComponent>().Concat(m_AOTFLaserLines).Concat(new MTBCtrlComponent[] { m_Attenuator, m_OnOffSwitch }); }
        }

        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            base.InitFromXML(node, toCompare);
            MTBRTCtrlAOTF previous = toCompare as MTBRTCtrlAOTF;
            foreach (XmlNode channelNode in node.SelectNodes("Channels/Channel"))
                m_AOTFChannels.Add(CreatePart<MTBRTCtrlAOTFChannel>(channelNode, Previous(previous == null ? null : previous.m_AOTFChannels, channelNode), LaserModule));
            foreach (XmlNode lineNode in node.SelectNodes("LaserLines/LaserLine"))
                m_AOTFLaserLines.Add(CreatePart<MTBRTCtrlAOTFLaserLine>(lineNode, Previous(previous == null ? null : previous.m_AOTFLaserLines, lineNode), LaserModule));
            m_Attenuator = CreatePart<MTBRTCtrlRTAttenuator>(node["Attenuator"], previous == null ? null : previous.m_Attenuator);
            m_OnOffSwitch = CreatePart<MTBRTCtrlRTOnOffSwitch>(node["OnOffSwitch"], previous == null ? null : previous.m_OnOffSwitch);
        }

        public override void Init()
        {
            foreach (MTBCtrlComponent part in Parts)
                part.Init();
        }

        public override bool InitFromHardware()
        {
            foreach (MTBCtrlComponent part in Parts)
                part.InitFromHardware();
            return !ConfigurationHasChanged;
        }

        /// <summary>The parts finish first, so that the channels hold their hardware state.</summary>
        public override bool FinishInitialization()
        {
            foreach (MTBCtrlComponent part in Parts)
                part.FinishInitialization();
            return true;
        }

        protected override void Dispose(bool disposing)
        {
            foreach (MTBCtrlComponent part in Parts)
                part.Dispose();
        }

        public MTBRTAOTFSetting CreateDefaultSetting()
        {
            MTBRTAOTFSetting setting = new MTBRTAOTFSetting { OnOff = MTBOnOff.MTBOff };
            foreach (MTBRTCtrlAOTFLaserLine line in m_AOTFLaserLines)
                setting.LineSettings.Add(line.BeamID, new MTBRTAOTFLaserLineSetting { BeamID = line.BeamID });
            for (int i = 0; i < m_AOTFChannels.Count; i++)
                setting.ChannelSettings.Add(i, new MTBRTAOTFChannelSetting { AOTFChannelId = m_AOTFChannels[i].AOTFChannelId });
            return setting;
        }

        public MTBRTAOTFSetting CreateCurrentSetting(bool forceRead)
        {
            MTBRTAOTFSetting setting = CreateDefaultSetting();
            ResyncSetting(setting, forceRead);
            return setting;
        }

        /// <summary>Reads blanking, beams and channels from the parts.</summary>
        public void ResyncSetting(MTBRTAOTFSetting setting, bool forceRead)
        {
            setting.OnOff = m_OnOffSwitch.GetOnOff();
            setting.Intensity = m_Attenuator.Intensity;
            foreach (MTBRTCtrlAOTFLaserLine line in m_AOTFLaserLines)
            {
                MTBRTAOTFLaserLineSetting beam = setting.LineSettings[line.BeamID];
                beam.AOTFChannelId = line.AOTFChannel == null ? 0 : line.AOTFChannel.AOTFChannelId;
                beam.OnOff = line.AOTFChannel == null ? MTBOnOff.MTBOff : line.AOTFChannel.OnOff;
                if (line.AOTFChannel != null)
                    beam.Intensity = line.AOTFChannel.Intensity;
            }
            for (int i = 0; i < m_AOTFChannels.Count; i++)
            {
                MTBRTAOTFChannelSetting channel = setting.ChannelSettings[i];
                channel.BeamID = m_AOTFChannels[i].AOTFLaserLine == null ? null : m_AOTFChannels[i].AOTFLaserLine.BeamID;
                channel.OnOff = m_AOTFChannels[i].OnOff;
                channel.Intensity = m_AOTFChannels[i].Intensity;
            }
        }

        /// <summary>
        /// Applies a request keyed by beam ID. A lit beam keeps its channel, else takes a free one,
        /// else one of an unlit beam; no channel left is Invalidated. Blanking is on while a beam is lit.
        /// </summary>
        public MTBRTValidationResult GetResultingSetting(MTBRTAOTFSetting startSetting, IMTBRTLaserModuleSetting lineRequest, out MTBRTAOTFSetting resultingSetting)
        {
            MTBRTAOTFSetting result = new MTBRTAOTFSetting(startSetting);
            resultingSetting = result;
            foreach (string beamID in lineRequest.GetLineIDs())
            {
                MTBRTAOTFLaserLineSetting beam;
                if (!result.LineSettings.TryGetValue(beamID, out beam))
                    return MTBRTValidationResult.Invalidated;
                MTBOnOff onOff;
                double intensity;
                if (lineRequest.GetLineOnOff(beamID, out onOff))
                    beam.OnOff = onOff;
                if (lineRequest.GetLineIntensity(beamID, out intensity))
                    beam.Intensity = intensity;
            }
            IList<MTBRTAOTFLaserLineSetting> beams = result.LineSettings.Values;
            foreach (MTBRTAOTFLaserLineSetting beam in beams.Where(b => b.OnOff == MTBOnOff.MTBOn && b.AOTFChannelId == 0))
            {
                int channelId = m_AOTFChannels.Select(channel => channel.AOTFChannelId).FirstOrDefault(id => beams.All(b => b.AOTFChannelId != id));
                if (channelId == 0)
                {
                    MTBRTAOTFLaserLineSetting unlit = beams.FirstOrDefault(b => b.OnOff != MTBOnOff.MTBOn && b.AOTFChannelId != 0);
                    if (unlit == null)
                        return MTBRTValidationResult.Invalidated;
                    channelId = unlit.AOTFChannelId;
                    unlit.AOTFChannelId = 0;
                }
                beam.AOTFChannelId = channelId;
            }
            for (int i = 0; i < m_AOTFChannels.Count; i++)
            {
                MTBRTAOTFLaserLineSetting beam = beams.FirstOrDefault(b => b.AOTFChannelId == m_AOTFChannels[i].AOTFChannelId);
                MTBRTAOTFChannelSetting channel = result.ChannelSettings[i];
                channel.BeamID = beam == null ? null : beam.BeamID;
                channel.OnOff = beam == null ? MTBOnOff.MTBOff : beam.OnOff;
                channel.Intensity = beam == null ? 0.0 : beam.Intensity;
            }
            bool lit = beams.Any(b => b.OnOff == MTBOnOff.MTBOn);
            result.OnOff = lit ? MTBOnOff.MTBOn : MTBOnOff.MTBOff;
            result.Intensity = lit ? 100.0 : 0.0;
            return MTBRTValidationResult.FullyValidated;
        }

        /// <summary>Hands each channel its line or frees it, then sets blanking.</summary>
        public bool Execute(MTBRTAOTFSetting setting)
        {
            bool success = true;
            for (int i = 0; i < m_AOTFChannels.Count; i++)
            {
                MTBRTCtrlAOTFChannel channel = m_AOTFChannels[i];
                MTBRTAOTFChannelSetting channelSetting = setting.ChannelSettings[i];
                MTBRTCtrlAOTFLaserLine line = m_AOTFLaserLines.FirstOrDefault(l => channelSetting.BeamID != null && l.BeamID == channelSetting.BeamID);
                if (channel.AOTFLaserLine != null && channel.AOTFLaserLine != line)
                {
                    channel.AOTFLaserLine.AOTFChannel = null;
                    channel.ResetAOTFLaserLine();
                }
                if (line == null)
                    continue;
                success &= channel.SetAOTFLaserLine(line, channelSetting.OnOff, channelSetting.Intensity);
                if (channel.AOTFLaserLine == line)
                    line.AOTFChannel = channel;
            }
            m_Attenuator.SetIntensity(setting.Intensity);
            m_OnOffSwitch.SetOnOff(setting.OnOff);
            return success;
        }

        public void SwitchAllLinesOff()
        {
            m_AOTFChannels.ForEach(channel => channel.SetOnOffCmd(MTBOnOff.MTBOff));
        }

        public void GetChannelAllocation(MTBRTAOTFSetting setting, out SortedList<string, int> allocation)
        {
            allocation = new SortedList<string, int>();
            foreach (MTBRTAOTFLaserLineSetting beam in setting.LineSettings.Values.Where(b => b.AOTFChannelId != 0))
                allocation.Add(beam.BeamID, beam.AOTFChannelId);
        }
    }

    /// <summary>One AOTF channel with its switch and attenuator.</summary>
    public abstract class MTBRTCtrlAOTFChannel : MTBCtrlComponent
    {
        protected double m_Frequency, m_Power, m_Intensity;
        protected double m_MinFrequency, m_MaxFrequency = double.MaxValue;
        protected MTBOnOff m_OnOff;
        protected MTBRTCtrlAOTFLaserLine m_AOTFLaserLine;
        protected DateTime m_LineSwitchingSettledTime = DateTime.MinValue;
        protected TimeSpan m_LineSwitchingSettlingTime;
        protected MTBRTCtrlRTOnOffSwitch m_OnOffSwitch;
        protected MTBRTCtrlRTAttenuator m_Attenuator;

        protected MTBRTCtrlAOTFChannel(MTBRTCtrlLaserModule laserModule) : base(laserModule.Device)
        {
            LaserModule = laserModule;
        }

        public MTBRTCtrlLaserModule LaserModule { get; private set; }
        public int AOTFChannelId { get; private set; }
        public MTBRTCtrlAOTFLaserLine AOTFLaserLine { get { return m_AOTFLaserLine; } }
        public double Frequency { get { return m_Frequency; } }
        public DateTime LineSwitchingSettledTime { get { return m_LineSwitchingSettledTime; } }
        public MTBRTCtrlRTOnOffSwitch OnOffSwitch { get { return m_OnOffSwitch; } }
        public MTBRTCtrlRTAttenuator Attenuator { get { return m_Attenuator; } }
        internal MTBOnOff OnOff { get { return m_OnOff; } }
        internal double Intensity { get { return m_Intensity; } }

        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            base.InitFromXML(node, toCompare);
            MTBRTCtrlAOTFChannel previous = toCompare as MTBRTCtrlAOTFChannel;
            AOTFChannelId = IntAttr(node, "AOTFChannelId", 0);
            m_LineSwitchingSettlingTime = TimeSpan.FromMilliseconds(IntAttr(node, "LineSwitchingSettlingTime", 0));
            m_Attenuator = CreatePart<MTBRTCtrlRTAttenuator>(node["Attenuator"], previous == null ? null : previous.m_Attenuator);
            m_OnOffSwitch = CreatePart<MTBRTCtrlRTOnOffSwitch>(node["OnOffSwitch"], previous == null ? null : previous.m_OnOffSwitch);
        }

        public override void Init()
        {
            m_Attenuator.Init();
            m_OnOffSwitch.Init();
        }

        public override bool InitFromHardware()
        {
            m_Attenuator.InitFromHardware();
            m_OnOffSwitch.InitFromHardware();
            return !ConfigurationHasChanged;
        }

        protected override void Dispose(bool disposing)
        {
            m_Attenuator.Dispose();
            m_OnOffSwitch.Dispose();
        }

        public abstract bool SetAOTFLaserLine(MTBRTCtrlAOTFLaserLine line, MTBOnOff onOff, double intensity);
        public abstract void ResetAOTFLaserLine();
        protected abstract bool SetFrequencyCmd(double frequency, double power);
        protected abstract bool SetFrequencyCmd(double frequency);
        protected abstract bool SetPowerCmd(double power);
        public abstract void Uninitialize();

        /// <summary>The client entries for the channel's frequency and power.</summary>
        public bool SetFrequency(double frequency, double power) { return SetFrequencyCmd(frequency, power); }
        public bool SetFrequency(double frequency) { return SetFrequencyCmd(frequency); }
        public bool SetPower(double power) { return SetPowerCmd(power); }

        protected internal bool SetOnOffCmd(MTBOnOff onOff)
        {
            m_OnOffSwitch.SetOnOff(onOff);
            m_OnOff = onOff;
            return true;
        }

        protected bool SetIntensityCmd(double intensity)
        {
            m_Attenuator.SetIntensity(intensity);
            m_Intensity = intensity;
            return true;
        }

        /// <summary>The line's frequency must lie in the channel's range.</summary>
        protected bool CanSwitchOnLine(MTBRTCtrlAOTFLaserLine line)
        {
            return line.Frequency >= m_MinFrequency && line.Frequency <= m_MaxFrequency;
        }
    }

    /// <summary>A laser line (beam) as the AOTF sees it.</summary>
    public abstract class MTBRTCtrlAOTFLaserLine : MTBCtrlComponent
    {
        protected MTBRTCtrlAOTFLaserLine(MTBRTCtrlLaserModule laserModule) : base(laserModule.Device) { }

        public short Wavelength { get; set; }
        public double Frequency { get; set; }
        public double Power { get; set; }
        public ushort Channel { get; set; }
        public ushort Line { get; set; }
        public string BeamID { get; private set; }
        public MTBRTCtrlAOTFChannel AOTFChannel { get; set; }
        public MTBRTAOTFLaserLineSetting CurrentSetting { get; } = new MTBRTAOTFLaserLineSetting();

        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            base.InitFromXML(node, toCompare);
            BeamID = Attr(node, "BeamID");
            CurrentSetting.BeamID = BeamID;
        }

        /// <summary>True when a channel's frequency is this line's calibrated one.</summary>
        public bool IsMyAOTFFrequency(double frequency)
        {
            return Frequency > 0.0 && Math.Abs(frequency - Frequency) < 0.001;
        }
    }
}
