using System;
using System.Xml;
using System.Xml.Linq;
using System.Threading;
using ZENLELIO.MTB.Api;
using log4net;

namespace ZENLELIO.MTB.MicControl
{
  /// <summary>
  /// This changer represents the laser scanner mirror of the Dirac acousto-optical
  /// scanner. This changer manages the position of the excitation laser scanner mirror.
  /// This changer is managed by a <see cref="MTBRTCtrlLaserModuleDirac"/>.
  /// </summary>
  public class MTBRTCtrlLaserMirrorDirac : MTBCtrlChanger, IMTBRTLaserModuleComponent
  {
    #region members
    private static readonly ILog log =
      LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    private string m_IoPortRtId;
    protected MTBRTCtrlRTWrapperManager.RtIoPort m_IoPort;
    protected uint m_IoPortValue;

    protected uint m_TargetValue;
    protected bool m_ValueIsDirty;
    protected DateTime m_LastSetTime;
    protected double m_SettlingTime;
    protected double m_ResponseDuration;
    protected bool m_AutoBlankingEnabled;
    #endregion
    
    #region constructor
    public MTBRTCtrlLaserMirrorDirac(MTBCtrlDevice device)
      : base(device)
    {
      m_IsCan29 = false;
      m_IoPortRtId = string.Empty;
      m_IoPort = null;
      m_LastSetTime = DateTime.MinValue;
      m_ResponseDuration = 0;
      m_SettlingTime = 2;
      m_ValueIsDirty = true;
      m_IoPortValue = 0;
      m_TargetValue = 0;
      m_AutoBlankingEnabled = true;
      m_UseMonitoringThreads = false; // uses an IO port instead of a CAN message
    }
    #endregion

    #region properties
    /// <summary>
    /// The IO port of the scanner mirror
    /// </summary>
    public MTBRTCtrlRTWrapperManager.RtIoPort IoPort
    {
      get { return m_IoPort; }
    }
    #endregion

    #region methods
    /// <summary>
    /// Calculates the IO port value from the scanner mirror position
    /// </summary>
    /// <param name="MirrorPosition">scanner mirror position</param>
    /// <returns>the corresponding IO port value</returns>
    public uint GetPortValueForMirrorPosition(int MirrorPosition)
    {
      // Only the low two bits carry the position; the remaining bits are a fixed pattern that is
      // always set, including bit 2. Example: position 2 gives 0x3CF4 | 2 = 0x3CF6, and position 5
      // is masked to 1, giving 0x3CF5.
      uint PortValue = 0x3CF4;
      PortValue |= (uint)(MirrorPosition & 3);
      return PortValue;
    }

    /// <summary>
    /// Calculates the scanner mirror position from the IO port value
    /// </summary>
    /// <param name="PortValue">IO port value</param>
    /// <returns>the corresponding scanner mirror position</returns>
    public int GetMirrorPositionFromPortValue(uint PortValue)
    {
      // Bit 2 acts as a valid flag: when it is clear the port value maps to position 0 whatever
      // the low bits hold. Example: 0x3CF6 reads back as 2, while 0x0002 reads back as 0.
      if ((PortValue & 4) != 0)
        return (int)(PortValue & 3);
      return 0;
    }

    /// <summary>
    /// Calls <see cref="SetPositionCmd"/> with the given parameters
    /// </summary>
    /// <param name="position">position to be set</param>
    /// <param name="mode">mode to be used for setting the position</param>
    /// <param name="timeout">time in ms to wait for synchronous operations</param>
    public bool SetMirrorPosition(int position, MTBCmdSetModes mode, int timeout)
    {
      return SetPositionCmd(position, mode, timeout);
    }

    public bool IsAutoBlankingEnabled
    {
      get { return m_AutoBlankingEnabled; }
    }

    public virtual uint IoPortValue
    {
      get
      {
        if (m_ValueIsDirty)
        {
          // Before the first set, or once the response duration has passed since the last set, the
          // hardware is read. Within that window the requested value is reported instead, since
          // the port may not reflect it yet.
          if (m_LastSetTime == DateTime.MinValue || DateTime.UtcNow.Subtract(m_LastSetTime).TotalMilliseconds >= m_ResponseDuration)
            return ReadIoPortValue();
          return m_TargetValue;
        }
        else
          return m_IoPortValue;
      }
    }
    public virtual uint ReadIoPortValue()
    {
      DateTime readTime = DateTime.UtcNow;
      if (m_IoPort != null)
      {
        uint OldValue = m_IoPortValue;
        m_IoPortValue = m_IoPort.Value;
        if (log.IsDebugEnabled)
        {
          if (m_ValueIsDirty || OldValue != m_IoPortValue)
          {
            log.Debug("ReadIoPortValue() "
              + "read value: " + m_IoPortValue.ToString() + ", "
              + "tDiff(ms): " + readTime.Subtract(m_LastSetTime).TotalMilliseconds.ToString());
          }
        }
      }
      // The cached value is only trusted once the response duration has elapsed after a real set;
      // before any set it stays dirty, so every read goes to the port.
      if (m_LastSetTime != DateTime.MinValue && readTime.Subtract(m_LastSetTime).TotalMilliseconds >= m_ResponseDuration)
        m_ValueIsDirty = false;
      return m_IoPortValue;
    }


    public virtual bool SetIoPortValue(uint ioPortValue)
    {
      // The write is skipped only when a set has happened before, the value is no longer dirty,
      // and the requested value equals the current one. Reading IoPortValue here may itself
      // refresh the cache and clear the dirty flag.
      if (m_LastSetTime == DateTime.MinValue || ioPortValue != IoPortValue || m_ValueIsDirty)
      {
        // The target and dirty flag are recorded even without a port, so IoPortValue keeps
        // reporting the target until a set time exists.
        m_TargetValue = ioPortValue;
        m_ValueIsDirty = true;
        if (m_IoPort != null)
        {
          if (log.IsDebugEnabled)
            log.Debug("SetIoPortValue() "
              + "set value: " + ioPortValue.ToString());
          m_IoPort.Value = ioPortValue;
          // The set time is taken after the write, and both the response and settling windows are
          // measured from it.
          m_LastSetTime = DateTime.UtcNow;
          if (log.IsDebugEnabled)
          {
            log.Debug("SetIoPortValue() "
              + "read value: " + m_IoPort.Value.ToString());
          }
        }
        else
          log.Error("MTBRTCtrlLaserMirrorDirac.SetIoPortValue(): m_IoPort is null!");
      }
      // Always returns true, even when no port is bound, so callers cannot detect a missing port
      // from the result.
      return true;
    }

    /// <summary>
    /// see <see cref="MTBCtrlComponent.GetPosition"/>
    /// Reads the position from the device.
    /// </summary>
    public int GetPosition(bool forceRead)
    {
      // Without forceRead, the cached or target value may be used instead of a port read.
      return GetMirrorPositionFromPortValue(true == forceRead ? ReadIoPortValue() : IoPortValue);
    }

    public void OnStatusSettled()
    {
      // OnPositionSettled compares against the old settled position, so it must run before
      // m_SettledPosition is updated, or the notification would be suppressed.
      OnPositionSettled(m_Position);
      m_SettledPosition = m_Position;
      m_SettledEvent.Set();
      m_Device.UpdateComponentIsBusy(ID, BusyState.BusyIdle);
    }
    #endregion

    #region llp functions
    /// <summary>
    /// creates an XElement that can be used for a low level protocol command node
    /// </summary>
    /// <param name="position">position to move to</param>
    /// <param name="description">cmd description</param>
    /// <returns>the XElement is positioned at the subCmd, use .Parent for the cmd node</returns>
    public virtual XElement CreateLLPNodeForSetPositionCmd(int position, string description)
    {
      uint ioPortValue = GetPortValueForMirrorPosition(position);
      // With a bound port, the port builds the command itself. Otherwise a dummy command carrying
      // the same value is produced, so protocol generation still works without hardware.
      if (m_IoPort != null)
        return m_IoPort.LLPSaveSetValueCmdToXML(description, ioPortValue);

      XElement cmdNode = new XElement("LowLevelProtocolRtIoSetValueCommand");
      cmdNode.SetAttributeValue("Type", "LowLevelProtocolDummySetValueCommand");
      cmdNode.SetAttributeValue("Name", description);
      XElement subNode = new XElement("DummySetIoPortSubCmd");
      subNode.SetAttributeValue("Name", description);
      subNode.SetAttributeValue("Value", ioPortValue);
      cmdNode.Add(subNode);
      return subNode;
    }

    /// <summary>
    /// creates a nodes that can be used by for a low level protocol for waiting the settled state
    /// </summary>
    /// <returns>node that can be directly used by a low level protocol</returns>
    public virtual XElement CreateLLPNodeForWaitSettled()
    {
      // The wait uses the settling time in ms, which matches the time that IsSettled and
      // WaitSettled use.
      return MTBRTCtrlRTWrapperManager.RtIoObject.LLPSaveWaitCmdToXML("wait for mirror", m_SettlingTime);
    }
    #endregion
    
    #region override
    /// <summary>
    /// see <see cref="MTBCtrlComponent.InitFromXML"/>
    /// initializes the laser mirror specific properties from the given xml node.
    /// </summary>
    public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
    {
      if (null == node)
        return;

      if (log.IsDebugEnabled)
        log.Debug("InitFromXML - MTBRTCtrlLaserMirrorDirac");

      base.InitFromXML(node, toCompare);

      // get the reference values for the changer
      MTBRTCtrlLaserMirrorDirac otherMirror = null;
      if (null != toCompare)
        otherMirror = (MTBRTCtrlLaserMirrorDirac)toCompare;

      // get the specific values for the changer
      try
      {
        XmlNode rtIdNode = node["IoPortRtId"];
        if (rtIdNode != null) m_IoPortRtId = rtIdNode.InnerXml;
      }
      catch (Exception e)
      {
        throw new MTBException(MTBResource.Instance.GetResString("errConfigFile"), MTBExceptionCode.fileerrInvalidEntry, e,
                               new object[] { "LaserMirrorDirac" });
      }
      // check if something changed
      if (null != otherMirror && !ConfigurationHasChanged)
      {
        // The RT id is compared against the previous configuration so that a changed port binding
        // marks the configuration as changed.
        if (m_IoPortRtId != otherMirror.m_IoPortRtId)
          ConfigurationHasChanged = true;
      }
    }

    /// <summary>
    /// see <see cref="MTBCtrlComponent.InitFromHardware"/>
    /// </summary>
    public override bool InitFromHardware()
    {
      if (!base.InitFromHardware())
        return false;
      // After hardware init the position is assumed to be 1; FinishInitialization then drives the
      // mirror there.
      m_Position = 1;
      return true;
    }

    public override bool FinishInitialization()
    {
      // The port can only be resolved through the LVDS container device. If that device or the
      // port id cannot be resolved, the configuration is marked as changed and no initial move is
      // made.
      if(!ConfigurationHasChanged)
      {
        MTBRTCtrlLVDSDevice LVDSDevice = ((MTBRTCtrlLVDSContainerDevice)m_Device).LVDSDevice;
        if (LVDSDevice != null)
        {
          m_IoPort = (MTBRTCtrlRTWrapperManager.RtIoPort)LVDSDevice.RTWrapperManager.GetRtIoObject(m_IoPortRtId);
          if (m_IoPort == null)
            ConfigurationHasChanged = true;
        }
        else
          ConfigurationHasChanged = true;
      }
      if(!ConfigurationHasChanged)
        SetMirrorPosition(1, MTBCmdSetModes.Synchronous, 2000);
      return base.FinishInitialization();
    }

    /// <summary>
    /// see <see cref="MTBCtrlComponent.ReadPosition"/>
    /// </summary>
    public override int ReadPosition()
    {
      return GetMirrorPositionFromPortValue(ReadIoPortValue());
    }

    /// <summary>
    /// see <see cref="MTBCtrlComponent.SetPosition(short,MTBCmdSetModes,int)"/>
    /// </summary>
    public override bool SetPosition(short position, MTBCmdSetModes mode, int timeout)
    {
      // Positioning is routed through the laser module so it can coordinate the mirror with its
      // other components; SetPositionCmd does the actual port write. A timeout of -1 is passed
      // when the caller gives none.
      return ((MTBRTCtrlLaserModuleDirac)LaserModule).SetLaserMirrorPosition(string.Empty, position, mode, timeout);
    }

    public override bool SetPosition(short position, MTBCmdSetModes mode)
    {
      return ((MTBRTCtrlLaserModuleDirac)LaserModule).SetLaserMirrorPosition(string.Empty, position, mode, -1);
    }

    public override bool SetPosition(string clientID, short position, MTBCmdSetModes mode, int timeout)
    {
      return ((MTBRTCtrlLaserModuleDirac)LaserModule).SetLaserMirrorPosition(clientID, position, mode, timeout);
    }

    public override bool SetPosition(string clientID, short position, MTBCmdSetModes mode)
    {
      return ((MTBRTCtrlLaserModuleDirac)LaserModule).SetLaserMirrorPosition(clientID, position, mode, -1);
    }

    protected override bool SetPositionCmd(int position, MTBCmdSetModes mode, int timeout)
    {
      if (!base.SetPositionCmd(position, mode, timeout))
        return false;

      // The port write comes before the target position is recorded and the settled event is
      // reset, so waiters only block once a move has really been issued.
      if(!SetIoPortValue(GetPortValueForMirrorPosition(position)))
        return false;
      m_TargetPosition = position;
      m_SettledEvent.Reset();

      if((mode & MTBCmdSetModes.Synchronous) != 0)
        FinishSetPositionCmd(null);
      return true;
    }

    /// <summary>
    /// finish a async set position, used as ThreadPool call back
    /// </summary>
    public void FinishSetPositionCmd(Object param)
    {
      // The timeout argument is passed, but the sleep only runs until the set time plus the
      // settling time.
      WaitSettled(m_SyncTimeout);
      // The cached or target value is used rather than a forced port read.
      UpdateSettled(GetPosition(false));
    }

    protected bool IsSettled
    {
      get
      {
        if (m_LastSetTime == DateTime.MinValue)
          return true;
        return DateTime.UtcNow.Subtract(m_LastSetTime).TotalMilliseconds >= m_SettlingTime;
      }
    }

    /// <summary>
    /// waits for the mirror to settle after the last set position operation
    /// </summary>
    /// <param name="timeout">time in ms to wait</param>
    public bool WaitSettled(int timeout)
    {
      // Before any set there is nothing to wait for.
      if (m_LastSetTime == DateTime.MinValue)
        return true;

      DateTime TFinish = m_LastSetTime.AddMilliseconds(m_SettlingTime);
      DateTime TNow = DateTime.UtcNow;
      if (TNow.CompareTo(TFinish) < 0)
        Thread.Sleep(TFinish.Subtract(TNow));
      return true;
    }

    public override void OnPositionSettled(int position)
    {
      // Listeners, including the laser module, are notified only when the position differs from
      // the last settled one.
      if (position != m_SettledPosition)
      {
        base.OnPositionSettled(position);
        if (LaserModule != null)
          ((MTBRTCtrlLaserModuleDirac)LaserModule).OnMirrorPositionSettled(position);
      }
    }
    /// <summary>
    /// see <see cref="MTBCtrlComponent.Uninitialize"/>
    /// </summary>
    public virtual void Uninitialize()
    {
      try
      {
        if (log.IsDebugEnabled)
          log.Debug("Uninitialize - MTBRTCtrlLaserMirrorDirac");
      }
      catch
      {
        // ignore all error here
      }

      finally
      {
        LaserModule = null;
        m_IoPort = null;
      }
    }

    /// <summary>
    /// <see cref="IMTBRTLaserModuleComponent.LaserModule"/>
    /// </summary>
    public MTBRTCtrlLaserModule LaserModule
    {
      get;
      set;
    }

    /// <summary>
    /// see <see cref="MTBRTCtrlComponent.CreateDefaultSetting"/>
    /// </summary>
    public virtual MTBRTLaserMirrorDiracSetting CreateDefaultSetting()
    {
      return new MTBRTLaserMirrorDiracSetting(ID);
    }

    /// <summary>
    /// see <see cref="MTBRTCtrlComponent.CreateCurrentSetting"/>
    /// </summary>
    public virtual MTBRTLaserMirrorDiracSetting CreateCurrentSetting(bool forceRead)
    {
      MTBRTLaserMirrorDiracSetting result = CreateDefaultSetting();
      ResyncSetting(result, forceRead);
      return result;
    }

    /// <summary>
    /// see <see cref="MTBRTCtrlComponent.ResyncSetting"/>
    /// </summary>
    public virtual void ResyncSetting(MTBRTLaserMirrorDiracSetting setting, bool forceRead)
    {
      setting.Position = GetPosition(forceRead);
      setting.PortID = string.Empty;
      // Position 0 means the valid bit was clear, so no element is looked up and PortID stays
      // empty.
      if (setting.Position != 0)
      {
        for (int i = 0; i < m_Elements.Length; ++i)
        {
          // Element positions are stored relative to MinPosition, so the offset is added before
          // comparing with the absolute position.
          if (m_Elements[i].Position + MinPosition == setting.Position && m_Elements[i].ElementType == "MTBComponentID")
          {
            setting.PortID = ((IMTBComponentID)m_Elements[i]).ComponentID;
            return;
          }
        }
      }
    }
    #endregion
  }
}
