/*
 * Controls a laser module whose laser lines reach their ports through a single AOTF and, when one
 * exists, a deflection mirror that selects the port. A request for line on/off and intensity is
 * checked first: known lines, lit lines on one port only, intensities from 0 to 100, and no more
 * lit lines than AOTF channels. It is then merged into a clone of the current module setting,
 * which fixes port, mirror position, AOTF channels, laser switches and shutters. ExecuteSetting
 * drives the hardware in a close, switch, move, open order, and WaitSettingSettled waits for it
 * under one deadline. For real-time mode the merged steps become XML command groups, and for
 * interactive sequences they are precomputed and replayed when matching requests arrive. Init and
 * InitFromHardware bind mirror, lasers, beams, AOTF lines and ports, and the rest of the class
 * relies on that binding.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Runtime.Remoting;

using System.Reflection;

using System.Threading;
using System.Xml.Linq;
using log4net;
using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl {

	///<summary>
	/// Klasse MTBRTCtrlLaserModuleDirac
	///</summary>
	public class MTBRTCtrlLaserModuleDirac : MTBRTCtrlLaserModule
	{
        /// <summary>
        /// Logger for the class. Most traces are wrapped in IsDebugEnabled checks, so their strings
        /// are only built when debug output is on.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Gates WaitWithMonitorDiode. While this switch is off, that method returns false at once,
        /// and WaitSettingSettled then gives the AOTF the remaining deadline in its own WaitReady.
        /// </summary>
        public static readonly BooleanSwitch MonitorChannelSwitching = new BooleanSwitch("MonitorChannelSwitching", "Polls MonitorDiode after reprogramming AOTF channels");

        /// <summary>
        /// Deflection mirror looked up in Init under "MTBDiracLaserMirror". It stays null on a
        /// device without a mirror, and each method here that uses it checks for null or relies on
        /// a flag that is false in that case.
        /// </summary>
        private MTBRTCtrlLaserMirrorDirac m_LaserMirror;
        /// <summary>
        /// Executable snapshots precomputed by ValidateSettingsForInteractiveSequence and stored by
        /// StartInteractiveSequenceCmd. While non-null, ValidateAndMergeSetting tries to match each
        /// incoming request against them first, and the first request that matches none sets this
        /// back to null.
        /// </summary>
        protected MTBRTLaserModuleDiracSetting[] m_InteractiveSequence;
        /// <summary>
        /// Index where the next search in m_InteractiveSequence starts. After a match it points one
        /// past the matched snapshot, wrapping to 0 at the end.
        /// </summary>
        protected int m_InteractiveSequenceIndex;

		#region constructor/destructor
        /// <summary>
        /// Only sets defaults. The mirror is bound later in Init, so m_LaserMirror is null until
        /// Init has run. The two closing flags set here are the ones the merge code tests when a
        /// line ends up unlit.
        /// </summary>
        public MTBRTCtrlLaserModuleDirac(MTBCtrlDevice device) : base(device)
        {
            m_IsCan29 = false;
            // EXECUTE commands are registered for modeless execution only.
            m_AvailableCmdSetModes["EXECUTE"] = MTBCmdSetModes.MTBCmdSetModeless;
            m_UseMonitoringThreads = false;
            m_LaserMirror = null;
            m_LaserShutterClosingCondition = MTBRTLaserShutterClosingCondition.MTBRTLaserShutterClosedAfterLaserOff | MTBRTLaserShutterClosingCondition.MTBRTLaserShutterClosedWhenLineIntens0;
            // No interactive sequence is active until StartInteractiveSequenceCmd succeeds.
            m_InteractiveSequence = null;
            m_InteractiveSequenceIndex = 0;
        }
		#endregion

		#region public methods

        /// <summary>
        /// Null on a device without a mirror, or before Init has run.
        /// </summary>
        public MTBRTCtrlLaserMirrorDirac LaserMirror
        {
            get { return m_LaserMirror; }
        }
        public MTBRTCtrlAOTFDirac AOTF
        {
            // Every AOTF access in the class goes through entry 0 of m_CtrlAOTFs. The cast throws
            // if that entry is not a MTBRTCtrlAOTFDirac.
            get { return (MTBRTCtrlAOTFDirac)m_CtrlAOTFs[0]; }
        }

        /// <summary>
        /// Only writes a debug trace with the settled position. Nothing else reacts to the call
        /// here.
        /// </summary>
        public void OnMirrorPositionSettled(int MirrorPosition)
        {
            if (log.IsDebugEnabled)
            {
                log.Debug("OnMirrorPositionSettled() position: " + MirrorPosition.ToString());
            }
        }

        /// <summary>
        /// Moves the mirror by queueing a mirror setting as a laser module command. It returns
        /// false without a mirror, while m_InRealtimeMode is set, or for a position outside
        /// MinPosition..MaxPosition. It throws MTBException when mirror or module lacks control
        /// access or is locked against the caller. Otherwise it returns whether QueueCommand
        /// accepted the setting.
        /// </summary>
        public virtual bool SetLaserMirrorPosition(string clientID, int position, MTBCmdSetModes mode, int timeout)
        {
            if(m_LaserMirror == null)
            {
                return false;
            }
            // check accessibility and control rights
            if( (LaserMirror.Accessibility & MTBComponentAccessibilities.ControlMask) == MTBComponentAccessibilities.None ||
                (m_Accessibility & MTBComponentAccessibilities.ControlMask) == MTBComponentAccessibilities.None )
            {
                throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"), MTBException.MTBErrUnknownDeviceAccessibility);
            }

            // An empty clientID marks a local call, which any lock on mirror or module refuses. A
            // named client is refused only when the lock is held for another client, so the lock
            // owner itself passes.
            if(string.IsNullOrEmpty(clientID))
            {
                // the call is made by the local MTB or MC application !
                if (LaserMirror.IsLocked || IsLocked)
                {
                    throw new MTBException(MTBResource.Instance.GetResString("errLocked"), MTBException.MTBErrLocked);
                }
            }
            else
            {
                if (LaserMirror.IsLockedForOtherClient(clientID) || IsLockedForOtherClient(clientID))
                {
                    throw new MTBException(MTBResource.Instance.GetResString("errWrongLockingID"), MTBException.MTBErrSetLockWrongId);
                }
            }

            // The real-time check comes after the access and lock checks, so a locked module
            // throws even while real-time mode is on.
            if (m_InRealtimeMode)
            {
                return false;
            }
            
            // The range is inclusive at both ends. With MinPosition 1 and MaxPosition 4, positions
            // 0 and 5 return false, and 1 and 4 pass.
            if(position > m_LaserMirror.MaxPosition || position < m_LaserMirror.MinPosition)
            {
                return false;
            }
            if(log.IsDebugEnabled)
            {
                log.Debug("SetLaserMirrorPosition position = " + position.ToString());
            }
            // The mirror setting records the port whose MirrorPosition equals the target, first
            // match wins. MirrorPosition is written by Init from the mirror's changer elements.
            MTBRTLaserMirrorDiracSetting setting = LaserMirror.CreateDefaultSetting();
            setting.Position = position;
            for(int i = 0; i < this.NumberOfLaserPorts; i++)
            {
                if(((MTBRTCtrlLaserPortDirac)m_LaserPorts[i]).MirrorPosition == position)
                {
                    setting.PortID = m_LaserPorts[i].ID;
                    break;
                }
            }
            // A position bound to no port gets the port ID "MTBNone". ResyncLineSettings matches
            // no port for it, so every line of a setting carrying it reads as off.
            if(string.IsNullOrEmpty(setting.PortID))
            {
                setting.PortID = "MTBNone";
            }
            // The mirror is flagged busy before the command is queued, whatever QueueCommand then
            // returns.
            LaserMirror.Device.UpdateComponentIsBusy(LaserMirror.ID, BusyState.MTBBusy);
            bool queued = QueueCommand(setting, mode, timeout);
            if (log.IsDebugEnabled)
            {
                log.Debug("SetLaserMirrorPosition position = " + position.ToString() + " queued = " + queued.ToString());
            }
            return queued;
        }

        /// <summary>
        /// Chooses where the mirror goes when the FRAP port ends with all lines off. Order of
        /// preference: a "None" element, or one whose component ID is "MTBNone", but only when the
        /// mirror has more elements than there are laser ports; then the element for
        /// "MTBCSULaserPort"; then the one for "MTBTIRFLaserPort". The result is element.Position
        /// plus MinPosition, with portID set to the matched ID. With no mirror or no match, portID
        /// is String.Empty and 0 is returned, which the caller in
        /// _ValidateAndMergeLaserModuleSetting turns into an exception.
        /// </summary>
        protected int GetDefaultMirrorDeflectionPosition(out string portID)
        {
            // priority is given to ports referenced as default
            if(m_LaserMirror != null)
            {
                // first test the "None"/empty position
                portID = "MTBNone";
                int count = m_LaserMirror.GetElementCount();
                // A spare no-port slot can only exist when there are more elements than ports, for
                // example 3 elements for 2 ports. With equal counts this first search is skipped.
                if(count > NumberOfLaserPorts)
                {
                    for(int pos = 0; pos < count; pos++)
                    {
                        MTBCtrlChangerElement element = (MTBCtrlChangerElement)m_LaserMirror.GetElement(pos);
                        if(element.ElementType == "MTBComponentID")
                        {
                            if(portID == ((IMTBComponentID)element).ComponentID)
                            {
                                // Element positions are offset by MinPosition. With MinPosition 1,
                                // an element at Position 2 gives mirror position 3.
                                return element.Position + m_LaserMirror.MinPosition;
                            }
                        }
                        else if(element.ElementType == "None")
                        {
                            // A "None" element wins immediately, and portID is still "MTBNone" at
                            // this point, so that is what the caller receives.
                            return element.Position + m_LaserMirror.MinPosition;
                        }
                    }
                }
                // Only elements of type "MTBComponentID" carry a component ID, so only they can
                // match a port here and in the TIRF search below.
                portID = "MTBCSULaserPort";
                for(int pos = 0; pos < count; pos++)
                {
                    MTBCtrlChangerElement element = (MTBCtrlChangerElement)m_LaserMirror.GetElement(pos);
                    if(element.ElementType == "MTBComponentID")
                    {
                        if(portID == ((IMTBComponentID)element).ComponentID)
                        {
                            return element.Position + m_LaserMirror.MinPosition;
                        }
                    }
                }
                portID = "MTBTIRFLaserPort";
                for(int pos = 0; pos < count; pos++)
                {
                    MTBCtrlChangerElement element = (MTBCtrlChangerElement)m_LaserMirror.GetElement(pos);
                    if(element.ElementType == "MTBComponentID")
                    {
                        if(portID == ((IMTBComponentID)element).ComponentID)
                        {
                            return element.Position + m_LaserMirror.MinPosition;
                        }
                    }
                }
            }
            // else set the default setting !
            portID = String.Empty;
            return 0;
        }

        /// <summary>
        /// Turns any queued object into a full merged setting. A MTBRTLaserModuleDiracSetting is
        /// cloned as it is, with no checks. While an interactive sequence is active, a request that
        /// matches a precomputed step is replaced by a clone of that step. Everything else ends the
        /// interactive sequence and is merged into a clone of startSetting, dispatched by type. The
        /// result is false for unknown types, for an invalid request, and, for laser, shutter and
        /// mirror settings, also when nothing changed.
        /// </summary>
        protected override bool ValidateAndMergeSetting(MTBRTLaserModuleSetting startSetting, object setting, out MTBRTLaserModuleSetting mergedSetting)
        {
            if (setting is MTBRTLaserModuleDiracSetting)
            {
                // StartInteractiveSequenceCmd queues its already merged start setting, which is of
                // this type, so it takes this path unchanged.
                mergedSetting = (MTBRTLaserModuleSetting)((MTBRTLaserModuleSetting)setting).Clone();
                return true;
            }
            MTBRTLaserModuleDiracSetting diracMergedSetting;
            // The match is only tried for line-level requests. Any other type, or a request with
            // no matching step, falls through to the else branch and clears the sequence.
            if (m_InteractiveSequence != null && (setting is IMTBRTLaserModuleSetting) && GetExecutableSettingFromInteractiveSequence((IMTBRTLaserModuleSetting)setting, out diracMergedSetting))
            {
                mergedSetting = (MTBRTLaserModuleSetting)diracMergedSetting.Clone();
                return true;
            }
            else
            {
                // The sequence is dropped for good. Later requests, even ones that would have
                // matched, go through full merging until a new sequence is started.
                m_InteractiveSequence = null;
                mergedSetting = (MTBRTLaserModuleSetting)startSetting.Clone();
                // IMTBRTLaserModuleSetting is tested first, so an object that also implements one
                // of the other types is merged as a line-level request.
                if (setting is IMTBRTLaserModuleSetting)
                {
                    return ValidateAndMergeLaserModuleSetting(mergedSetting, (IMTBRTLaserModuleSetting)setting);
                }
                else if(setting is MTBRTLaserMirrorDiracSetting)
                {
                    return ValidateAndMergeLaserMirrorSetting(mergedSetting, (MTBRTLaserMirrorDiracSetting)setting);
                }
                else if(setting is MTBRTLaserSetting)
                {
                    return ValidateAndMergeLaserSetting(mergedSetting, (MTBRTLaserSetting)setting);
                }
                else if(setting is MTBRTLaserShutterSetting)
                {
                    return ValidateAndMergeLaserShutterSetting(mergedSetting, (MTBRTLaserShutterSetting)setting);
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Core merge. It applies a line-level request to mergeSetting in place and returns
        /// Invalidated or PartiallyValidated. It settles the target port and mirror, rewrites
        /// on/off and intensity of every line, builds a beam-keyed request for the AOTF, and lets
        /// AOTF.GetResultingSetting allocate channels. From the AOTF result it derives laser
        /// switches, laser shutters and the main shutter. Inconsistent port data in mergeSetting
        /// throws. On Invalidated from the AOTF, line changes already made stay in mergeSetting, so
        /// callers work on clones.
        /// </summary>
        protected MTBRTValidationResult _ValidateAndMergeLaserModuleSetting(MTBRTLaserModuleDiracSetting mergeSetting, IMTBRTLaserModuleSetting laserModuleSetting)
        {
            if(mergeSetting == null)
            {
                throw new Exception("MTBRTCtrlLaserModuleDirac.GetResultingInternalSettings: startsetting is null");
            }
            string portID;
            // portID comes back null when the request switches no line on. Lit lines on two ports
            // already fail here, before mergeSetting is touched.
            if(InternalValidate(laserModuleSetting, out portID, null) == MTBRTValidationResult.Invalidated)
            {
                return MTBRTValidationResult.Invalidated;
            }
            MTBRTCtrlLaserPortDirac startPort = null;
            string startPortID = string.Empty;
            // With a mirror part, the start port is the one the mirror points at. "MTBNone" leaves
            // startPort null and is handled as no port further down.
            if(mergeSetting.LaserMirror != null)
            {
                startPortID = mergeSetting.LaserMirror.PortID;
                if(string.IsNullOrEmpty(startPortID))
                {
                    throw new Exception("MTBRTCtrlLaserModuleDirac.GetResultingInternalSettings: inconsistent startsetting, failed to determine starting laser port for setting (1)");
                }
                if(startPortID != "MTBNone")
                {
                    startPort = (MTBRTCtrlLaserPortDirac)GetLaserPort(startPortID);
                    if(startPort == null)
                    {
                        throw new Exception("MTBRTCtrlLaserModuleDirac.GetResultingInternalSettings: inconsistent startsetting, failed to determine starting laser port for setting (2)");
                    }
                }
            }
            else
            {
                // Without a mirror part the first laser port is the start port. m_LaserPorts must
                // not be empty for this.
                startPort = (MTBRTCtrlLaserPortDirac)m_LaserPorts[0];
                startPortID = startPort.ID;
                if(string.IsNullOrEmpty(startPortID))
                {
                    throw new Exception("MTBRTCtrlLaserModuleDirac.GetResultingInternalSettings: inconsistent startsetting, failed to determine starting laser port for setting (3)");
                }
            }
            
            // newLaserLine collects what the AOTF is asked for, keyed by beam ID, while
            // mergeSetting is keyed by line ID.
            MTBRTCtrlLaserPortDirac mergePort = null;
            IMTBRTLaserModuleSetting newLaserLine = new MTBRTLaserModuleSetting();
            bool defaultPortSet = false;
            if(string.IsNullOrEmpty(portID))
            {
                // inspect setting: if all lines off for startport, we will set the default portID:
                //    valid use cases for detection port are:
                //        A) Single or Multiple Linesettings for a single port (sometimes the port is also specified )
                //              -> nothings needs to be done !!
                //        B) Complete LaserSetting with portId
                //              -> nothings needs to be done !!
                //        C) All lines off and/or no other port specified
                //              -> we will select the default port
                portID = startPortID;
                defaultPortSet = true;
                // A start-port line keeps the port when the request does not mention it and it is
                // on in mergeSetting. Example: line A is on; a request that only switches line B
                // off keeps the port and clears defaultPortSet. If the request also switches A
                // off, the default port applies.
                for(int i = 0; i < m_CtrlLaserLines.Count; i++)
                {
                    KeyValuePair<string, MTBRTCtrlLaserLine> pair = m_CtrlLaserLines.ElementAt(i);
                    MTBRTCtrlLaserLine line = pair.Value;
                    MTBOnOff lineOnOff;
                    if((line.PortID == startPortID) && (!laserModuleSetting.GetLineOnOff(line.ID, out lineOnOff)) && (mergeSetting.LineSettings[line.ID].OnOff == MTBOnOff.MTBOn))
                    {
                        // at least one line of the current port is on, don't select default
                        defaultPortSet = false;
                        break;
                    }
                }
                // Only the FRAP port is moved away from when all its lines are off; other start
                // ports stay selected. The chosen deflection position replaces the mirror position
                // and port ID, and portID now names that port or "MTBNone".
                if(defaultPortSet && portID == "MTBFRAPLaserPort" && LaserMirror != null)
                {
                    mergeSetting.LaserMirror.Position = GetDefaultMirrorDeflectionPosition(out portID);
                    if(string.IsNullOrEmpty(portID))
                    {
                        throw new Exception("MTBRTCtrlLaserModuleDirac.GetResultingInternalSettings: failed to determine deflection mirror position");
                    }
                    mergeSetting.LaserMirror.PortID = portID;
                }
            }
            if(portID != "MTBNone")
            {
                // A non-"MTBNone" port ID that GetLaserPort cannot resolve throws. Without a
                // mirror the port is resolved but no mirror state is written.
                mergePort = (MTBRTCtrlLaserPortDirac)GetLaserPort(portID);
                if(mergePort == null)
                {
                    throw new Exception("MTBRTCtrlLaserModuleDirac.GetResultingInternalSettings: unexpected, failed to determine resulting laser port for setting (5)");
                }
                if(LaserMirror != null)
                {
                    mergeSetting.LaserMirror.PortID = portID;
                    // The mirror position is always taken from the port's MirrorPosition as bound
                    // in Init, also when the port was just chosen by
                    // GetDefaultMirrorDeflectionPosition.
                    mergeSetting.LaserMirror.Position = mergePort.MirrorPosition;
                }

                // OnOff settings of all lines of the current port must be queried, even if there is no rtSetting,
                // because they may be needed for the reconfigure process of the AOTF
                for (int lineindex = 0; lineindex < m_CtrlLaserLines.Count; lineindex++)
                {
                    KeyValuePair<string, MTBRTCtrlLaserLine> pair = m_CtrlLaserLines.ElementAt(lineindex);
                    MTBRTCtrlLaserLine line = pair.Value;

                    if (line.PortID == portID)
                    {
                        MTBOnOff newLaserLineOnOff;
                        // Both lookups report whether the request mentions the line. Only
                        // mentioned values are treated as requested below.
                        bool lineSettingsHasLaserLine = laserModuleSetting.GetLineOnOff(line.ID, out newLaserLineOnOff);
                        double laserLineIntensity;
                        bool lineSettingsHasLaserIntensity = laserModuleSetting.GetLineIntensity(line.ID, out laserLineIntensity);

                        // On a port change every line of the new port is sent to the AOTF with an
                        // explicit state. An unmentioned line is sent off, and an intensity
                        // missing from the request falls back to the stored one. Example: the
                        // request turns on line X of the new port and says nothing of line Y; Y is
                        // sent off with its stored intensity.
                        if (startPortID != portID)
                        {
                            //ready to reconfigure the system to new port
                            if (!lineSettingsHasLaserLine)
                            {
                                newLaserLineOnOff = MTBOnOff.MTBOff;
                            }

                            newLaserLine.SetLineOnOff(line.BeamID, newLaserLineOnOff);
                            mergeSetting.SetLineOnOff(line.ID, newLaserLineOnOff);

                            if(lineSettingsHasLaserIntensity)
                            { 
                                mergeSetting.SetLineIntensity(line.ID, laserLineIntensity);
                            }
                            else
                            {
                                mergeSetting.GetLineIntensity(line.ID, out laserLineIntensity);
                            }

                            // OnOff and Intensity set in newLaserLine, even if line is off, needed for AOTF reconfigure
                            newLaserLine.SetLineIntensity(line.BeamID, laserLineIntensity);
                        }
                        else
                        {
                            // only OnOff or/and Intensity stay
                            if (lineSettingsHasLaserLine)
                            {
                                // On the same port only values present in the request are
                                // forwarded. A line the request switches on without an intensity
                                // still gets its stored intensity sent along.
                                newLaserLine.SetLineOnOff(line.BeamID, newLaserLineOnOff);
                                mergeSetting.SetLineOnOff(line.ID, newLaserLineOnOff);
                            }
                            if (lineSettingsHasLaserIntensity)
                            {
                                newLaserLine.SetLineIntensity(line.BeamID, laserLineIntensity);
                                mergeSetting.SetLineIntensity(line.ID, laserLineIntensity);
                            }
                            else if (newLaserLineOnOff == MTBOnOff.MTBOn)
                            {
                                // needed for Reconfigure AOTF -> queried of all lines even if no rtSettings present
                                mergeSetting.GetLineIntensity(line.ID, out laserLineIntensity);
                                newLaserLine.SetLineIntensity(line.BeamID, laserLineIntensity);
                            }
                        }
                    }
                    else
                    {
                        // switch line off in mergeSetting too, will be switched on again in the next step, if valid !!
                        mergeSetting.SetLineOnOff(line.ID, MTBOnOff.MTBOff);
                        double laserLineIntensity;
                        if (laserModuleSetting.GetLineIntensity(line.ID, out laserLineIntensity))
                        {
                            mergeSetting.SetLineIntensity(line.ID, laserLineIntensity);
                        }
                    }
                }

            }
            else
            {
                // lines seam to be not selected, set all off !
                for (int lineindex = 0; lineindex < m_CtrlLaserLines.Count; lineindex++)
                {
                    KeyValuePair<string, MTBRTCtrlLaserLine> pair = m_CtrlLaserLines.ElementAt(lineindex);
                    MTBRTCtrlLaserLine line = pair.Value;

                    // Target "MTBNone": every line goes off, keeping any intensity the request
                    // gives.
                    mergeSetting.SetLineOnOff(line.ID, MTBOnOff.MTBOff);
                    double laserLineIntensity;
                    if (laserModuleSetting.GetLineIntensity(line.ID, out laserLineIntensity))
                    {
                        mergeSetting.SetLineIntensity(line.ID, laserLineIntensity);
                    }
                }
                // With a known start port, that port's lines are forwarded in their now-off state.
                // With start port "MTBNone", every AOTF line is forwarded with the values already
                // in the AOTF setting. Both variants send the AOTF a request even though no line
                // stays on.
                if(startPortID != "MTBNone")
                {
                    // if all lines off in start and end setting pass these settings to newLaserLine to force AOTF reconfiguration !
                    for(int i = 0; i < startPort.NumberOfLaserLines; i++)
                    {
                        IMTBRTLaserLine line = startPort.LaserLines[i];
                        newLaserLine.SetLineIntensity(line.BeamID, mergeSetting.LineSettings[line.ID].Intensity);
                        newLaserLine.SetLineOnOff(line.BeamID, mergeSetting.LineSettings[line.ID].OnOff);
                    }
                }
                else
                {
                    // mergeSetting.PortID == null ==> all AOTF channels off is used
                    for(int i = 0; i < AOTF.LaserLines.Count; i++)
                    {
                        string beamID = AOTF.LaserLines[i].BeamID;
                        newLaserLine.SetLineIntensity(beamID, mergeSetting.AOTFSettings[0].LineSettings[beamID].Intensity);
                        newLaserLine.SetLineOnOff(beamID, mergeSetting.AOTFSettings[0].LineSettings[beamID].OnOff);
                    }
                }

            }
            
            // merge AOTFSetting
            MTBRTAOTFSetting outAOTFSetting;
            // The AOTF merges the beam-keyed request into its current setting. Invalidated here
            // ends the merge with the line changes above already written into mergeSetting.
            if (AOTF.GetResultingSetting(mergeSetting.AOTFSettings[0], newLaserLine, out outAOTFSetting) == MTBRTValidationResult.Invalidated)
            {
                return MTBRTValidationResult.Invalidated;
            }
            // update the laser shutter
            mergeSetting.AOTFSettings[0] = outAOTFSetting;
            // The AOTF result overrides the merge. A line it left on takes the AOTF intensity, and
            // a line it left off is switched off in mergeSetting.
            if(mergePort != null)
            {
                for(int i = 0; i < mergePort.NumberOfLaserLines; i++)
                {
                    IMTBRTLaserLine line = mergePort.LaserLines[i];
                    MTBOnOff lineOnOff = outAOTFSetting.LineSettings[line.BeamID].OnOff;
                    if(lineOnOff == MTBOnOff.MTBOn)
                    {
                        mergeSetting.SetLineIntensity(line.ID, outAOTFSetting.LineSettings[line.BeamID].Intensity);
                    }
                    else
                    {
                        mergeSetting.SetLineOnOff(line.ID, lineOnOff);
                    }
                }
                // For each line's laser: a lit line switches the laser on and opens both its
                // shutter and the main shutter. For an unlit line the first set closing flag
                // decides: after-shutdown always closes; intensity-zero closes when the beam's
                // AOTFChannelId is 0; after-laser-off closes when the laser has a switch and is
                // off. A laser switched on by one lit line is never switched off in this loop.
                for(int i = 0; i < mergePort.NumberOfLaserLines; i++)
                {
                    IMTBRTLaserLine line = mergePort.LaserLines[i];
                    // update laser settings
                    MTBOnOff newLaserOnOff = mergeSetting.LineSettings[line.ID].OnOff;
                    MTBRTLaserSetting laserSetting = mergeSetting.LaserSettings[line.LaserID];
                    if(newLaserOnOff == MTBOnOff.MTBOn)
                    {
                        laserSetting.OnOff = MTBOnOff.MTBOn;
                        // set shutter open
                        laserSetting.Shutter.IsOpen = true;
                    }
                    else if((m_LaserShutterClosingCondition & MTBRTLaserShutterClosingCondition.MTBRTLaserShutterClosedAfterMTBShutdown) == MTBRTLaserShutterClosingCondition.MTBRTLaserShutterClosedAfterMTBShutdown)
                    {
                        // close all shutter
                        laserSetting.Shutter.IsOpen = false;
                    }
                    else if((m_LaserShutterClosingCondition & MTBRTLaserShutterClosingCondition.MTBRTLaserShutterClosedWhenLineIntens0) == MTBRTLaserShutterClosingCondition.MTBRTLaserShutterClosedWhenLineIntens0)
                    {
                        if(outAOTFSetting.LineSettings[line.BeamID].AOTFChannelId == 0)
                        {
                            // AOTF Blanking is or will be set off -> close all shutter !
                            laserSetting.Shutter.IsOpen = false;
                        }
                    }
                    else if((m_LaserShutterClosingCondition & MTBRTLaserShutterClosingCondition.MTBRTLaserShutterClosedAfterLaserOff) == MTBRTLaserShutterClosingCondition.MTBRTLaserShutterClosedAfterLaserOff)
                    {
                        if( laserSetting.HasOnOff &&
                            laserSetting.OnOff == MTBOnOff.MTBOff)
                        {
                            // close shutter linked with laser on/off switch
                            laserSetting.Shutter.IsOpen = false;
                        }
                    }
                    // The main shutter is only ever opened here, never closed, so a main shutter
                    // that is already open stays open even when no line is lit.
                    if(newLaserOnOff == MTBOnOff.MTBOn)
                    {
                        // MTBRTLaserModuleShutter open !
                        mergeSetting.MainShutter.IsOpen = true;
                    }
                }
            }
            else
            {
                // No target port: no laser is switched on. Each configured laser gets only the
                // closing rules, with the intensity-zero case looked up through the laser's first
                // beam.
                for(int i = 0; i < Lasers.Length; i++)
                {
                    if(mergeSetting.LaserSettings.ContainsKey(Lasers[i].ID))
                    {
                        MTBRTLaserSetting laserSetting = mergeSetting.LaserSettings[Lasers[i].ID];
                        if((m_LaserShutterClosingCondition & MTBRTLaserShutterClosingCondition.MTBRTLaserShutterClosedAfterMTBShutdown) == MTBRTLaserShutterClosingCondition.MTBRTLaserShutterClosedAfterMTBShutdown)
                        {
                            // close all shutter
                            laserSetting.Shutter.IsOpen = false;
                        }
                        else if((m_LaserShutterClosingCondition & MTBRTLaserShutterClosingCondition.MTBRTLaserShutterClosedWhenLineIntens0) == MTBRTLaserShutterClosingCondition.MTBRTLaserShutterClosedWhenLineIntens0)
                        {
                            if(outAOTFSetting.LineSettings[Lasers[i].LaserBeams[0].ID].AOTFChannelId == 0)
                            {
                                // AOTF Blanking is or will be set off -> close all shutter !
                                laserSetting.Shutter.IsOpen = false;
                            }
                        }
                        else if((m_LaserShutterClosingCondition & MTBRTLaserShutterClosingCondition.MTBRTLaserShutterClosedAfterLaserOff) == MTBRTLaserShutterClosingCondition.MTBRTLaserShutterClosedAfterLaserOff)
                        {
                            if( laserSetting.HasOnOff &&
                                laserSetting.OnOff == MTBOnOff.MTBOff)
                            {
                                // close shutter linked with laser on/off switch
                                laserSetting.Shutter.IsOpen = false;
                            }
                        }
                    }
                }
            }
            
            
            // Success is always reported as partial from this method. Valid and FullyValidated
            // come only from the sequence validators.
            return MTBRTValidationResult.PartiallyValidated;
        }

        /// <summary>
        /// Bool wrapper: true for anything but Invalidated. The cast throws InvalidCastException
        /// unless mergeSetting is a MTBRTLaserModuleDiracSetting.
        /// </summary>
        protected bool ValidateAndMergeLaserModuleSetting(MTBRTLaserModuleSetting mergeSetting, IMTBRTLaserModuleSetting laserModuleSetting)
        {
            if(_ValidateAndMergeLaserModuleSetting((MTBRTLaserModuleDiracSetting)mergeSetting, laserModuleSetting) == MTBRTValidationResult.Invalidated)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Applies one laser's switch and shutter request. It returns false for an unknown laser ID
        /// and also when nothing changed. Only a change triggers ResyncLineSettings, which then
        /// lets the line states follow the laser.
        /// </summary>
        protected bool ValidateAndMergeLaserSetting(MTBRTLaserModuleSetting mergeSetting, MTBRTLaserSetting laserSetting)
        {
            bool changed = false;
            if(!mergeSetting.LaserSettings.ContainsKey(laserSetting.ID))
            {
                return false;
            }
            MTBRTLaserSetting mergeLaserSetting = mergeSetting.LaserSettings[laserSetting.ID];

            // first we have to set all lines of laser off, if laserOnOff == Off 
            bool laserOnOffOff = false;
            // A request without an on/off value leaves the laser switch alone. laserOnOffOff is
            // only set for a real change to off.
            if(laserSetting.HasOnOff && mergeLaserSetting.OnOff != laserSetting.OnOff)
            {
                changed = true;
                mergeLaserSetting.OnOff = laserSetting.OnOff;
                if(laserSetting.OnOff == MTBOnOff.MTBOff)
                {
                    laserOnOffOff = true;
                }
            }
            // A requested shutter state wins. Without one, switching the laser off closes its
            // shutter only under the after-laser-off flag, and that closing alone does not count
            // as a change.
            if(mergeLaserSetting.HasShutter)
            {
                if(laserSetting.HasShutter)
                {
                    MTBRTLaserShutterSetting newLaserShutterSetting = laserSetting.Shutter;
                    if(mergeLaserSetting.Shutter.IsOpen != newLaserShutterSetting.IsOpen)
                    {
                        changed = true;
                        mergeLaserSetting.Shutter.IsOpen = newLaserShutterSetting.IsOpen;
                    }
                }
                else
                {
                    if(laserOnOffOff && ((m_LaserShutterClosingCondition & MTBRTLaserShutterClosingCondition.MTBRTLaserShutterClosedAfterLaserOff) == MTBRTLaserShutterClosingCondition.MTBRTLaserShutterClosedAfterLaserOff))
                    {
                        mergeLaserSetting.Shutter.IsOpen = false;
                    }
                }
            }
            if(changed)
            {
                ResyncLineSettings(mergeSetting);
            }
            return changed;
        }

        /// <summary>
        /// Applies a shutter request, matched first against the main shutter and then against each
        /// laser shutter by ID, first match only. It returns whether the open state changed; an
        /// unknown ID returns false. A change resyncs line states, because a line is only lit
        /// behind open shutters.
        /// </summary>
        protected bool ValidateAndMergeLaserShutterSetting(MTBRTLaserModuleSetting mergeSetting, MTBRTLaserShutterSetting shutterSetting)
        {
            bool changed = false;
            if((mergeSetting.HasMainShutter) && (shutterSetting.ID == mergeSetting.MainShutter.ID))
            {
                if(mergeSetting.MainShutter.IsOpen != shutterSetting.IsOpen)
                {
                    changed = true;
                    mergeSetting.MainShutter.IsOpen = shutterSetting.IsOpen;
                }
            }
            else
            {
                for(int i = 0; i < mergeSetting.LaserSettings.Count; i++)
                {
                    if(mergeSetting.LaserSettings.ElementAt(i).Value.HasShutter)
                    {
                        if(shutterSetting.ID == mergeSetting.LaserSettings.ElementAt(i).Value.Shutter.ID)
                        {
                            if(mergeSetting.LaserSettings.ElementAt(i).Value.Shutter.IsOpen != shutterSetting.IsOpen)
                            {
                                changed = true;
                                mergeSetting.LaserSettings.ElementAt(i).Value.Shutter.IsOpen = shutterSetting.IsOpen;
                            }
                            break;
                        }
                    }
                }
            }
            if(changed)
            {
                ResyncLineSettings(mergeSetting);
            }
            return changed;
        }
        /// <summary>
        /// Applies a mirror request by copying position and port ID when either differs. Settings
        /// that are not Dirac settings, or that have no mirror part, are left alone and return
        /// false. After a change, ResyncLineSettings leaves lines lit only on the new port.
        /// </summary>
        protected bool ValidateAndMergeLaserMirrorSetting(MTBRTLaserModuleSetting mergeSetting, MTBRTLaserMirrorDiracSetting laserMirrorSetting)
        {
            bool changed = false;
            if(mergeSetting is MTBRTLaserModuleDiracSetting)
            {
                if(((MTBRTLaserModuleDiracSetting)mergeSetting).HasLaserMirror)
                {
                    MTBRTLaserModuleDiracSetting mergeDiracSetting = (MTBRTLaserModuleDiracSetting)mergeSetting;
                    if((mergeDiracSetting.LaserMirror.PortID != laserMirrorSetting.PortID) || (mergeDiracSetting.LaserMirror.Position != laserMirrorSetting.Position))
                    {
                        changed = true;
                        mergeDiracSetting.LaserMirror.Position = laserMirrorSetting.Position;
                        mergeDiracSetting.LaserMirror.PortID = laserMirrorSetting.PortID;
                    }
                }
            }
            if(changed)
            {
                ResyncLineSettings(mergeSetting);
            }
            return changed;
        }

        /// <summary>
        /// Checks a request without touching any state. Each listed line ID must be known, all lit
        /// lines must share one port (returned in portID), intensities must lie within 0..100
        /// inclusive, and lit lines may not outnumber the AOTF channels. Beam IDs of lit lines are
        /// appended once each to beamIDs when it is given. Example: lines on two ports lit →
        /// Invalidated; intensity 100.5 → Invalidated.
        /// </summary>
        protected MTBRTValidationResult InternalValidate(IMTBRTLaserModuleSetting laserModuleSetting, out string portID, List<string> beamIDs)
        {
            portID = null;
            if(laserModuleSetting == null)
            {
                return MTBRTValidationResult.Invalidated;
            }
            int numberOfLaserLines = 0; // ON
            string[] settingLineIDs = laserModuleSetting.GetLineIDs();
            for (int i = 0; i < settingLineIDs.Length; i++)
            {
                if (!m_CtrlLaserLines.ContainsKey(settingLineIDs[i]))
                {
                    return MTBRTValidationResult.Invalidated;
                }
                MTBRTCtrlLaserLine newLaserLine = m_CtrlLaserLines[settingLineIDs[i]];
                MTBOnOff newLaserLineOnOff;
                // Only lines the request itself switches on count toward the port and the channel
                // limit. Lines it leaves out or switches off are ignored here.
                if (laserModuleSetting.GetLineOnOff(settingLineIDs[i], out newLaserLineOnOff) && (newLaserLineOnOff == MTBOnOff.MTBOn))
                {
                    if (portID == null)
                    {
                        portID = newLaserLine.PortID;
                    }
                    else if (portID != newLaserLine.PortID)
                    {
                        return MTBRTValidationResult.Invalidated;
                    }
                    numberOfLaserLines++;
                    if (beamIDs != null)
                    {
                        if (!beamIDs.Contains(newLaserLine.BeamID))
                        {
                            beamIDs.Add(newLaserLine.BeamID);
                        }
                    }
                }
                double laserLineIntensity;
                if (laserModuleSetting.GetLineIntensity(settingLineIDs[i], out laserLineIntensity))
                {
                    if (laserLineIntensity < 0.0 || laserLineIntensity > 100.0)
                    {
                        return MTBRTValidationResult.Invalidated;
                    }
                }
            }
            // Counts this request's lit lines only. The limit across several requests is checked
            // by callers on the shared beamIDs list.
            if (numberOfLaserLines > AOTF.Channels.Count)
            {
                return MTBRTValidationResult.Invalidated;
            }
            return MTBRTValidationResult.PartiallyValidated;
        }

        /// <summary>
        /// Prepares a real-time sequence. It validates every request, then replays the sequence on
        /// a clone of the current setting. The outputs are a start setting, one executable snapshot
        /// per request, the AOTF channel object for each used beam, and whether the mirror has to
        /// move. It returns Invalidated, PartiallyValidated when the requests use more distinct
        /// beams than there are AOTF channels, or Valid. The current setting itself is never
        /// changed.
        /// </summary>
        public MTBRTValidationResult ValidateSettingsForRealTimeMode(IMTBRTLaserModuleSetting[] laserModuleSettings,
            out MTBRTLaserModuleDiracSetting startSetting,
            out MTBRTLaserModuleDiracSetting[] executableSettings,
            out bool willChangePort,
            out SortedList<string, MTBRTCtrlAOTFChannelDirac> usedAOTFChannels)
        {
            startSetting = null;
            usedAOTFChannels = null;
            executableSettings = null;
            willChangePort = false;
            if(log.IsDebugEnabled)
            {
                log.Debug("ValidateSettingsForRealTimeMode: Count = " + laserModuleSettings.Length.ToString());
            }
            MTBRTValidationResult result = MTBRTValidationResult.FullyValidated;
            List<string> beamIDs = new List<string>();
            string startPortID = null;
            string[] portIDs = new String[laserModuleSettings.Length];
            for(int i = 0; i < laserModuleSettings.Length; i++)
            {
                string portID = null;
                // The running result is combined with &=. The loop stops as soon as the result
                // equals Invalidated, leaving all outputs at their reset values.
                result &= InternalValidate(laserModuleSettings[i], out portID, beamIDs); 
                if(result == MTBRTValidationResult.Invalidated)
                {
                    return MTBRTValidationResult.Invalidated;
                }
                portIDs[i] = portID;
                // A port change is only flagged when a mirror exists: any request lighting the
                // FRAP port flags it, and so does a lit port that differs from the previous lit
                // one. startPortID ends as the port of the last request that lights something.
                // Example: ports A, none, B → flagged at B, startPortID B.
                if(!string.IsNullOrEmpty(portID))
                {
                    if(LaserMirror != null)
                    {
                        if(portID == "MTBFRAPLaserPort")
                        {
                            willChangePort = true;
                        }
                        else if(!string.IsNullOrEmpty(startPortID) && startPortID != portID)
                        {
                            willChangePort = true;
                        }
                    }
                    startPortID = portID;
                }
            }
            // Refused as a whole rather than trimmed, per the following comment; outputs other
            // than willChangePort stay null.
            if (beamIDs.Count > AOTF.Channels.Count)
            {
                if (log.IsDebugEnabled)
                {
                    log.Debug("ValidateSettingsForRealTimeMode: Result = " + MTBRTValidationResult.PartiallyValidated.ToString());
                }
                // we have to refuse to execute this as a whole, because otherwise we would apply a changeLaserModuleSetting (partly)
                // for free setting a realtimeSettingsList group, which would disturb the realtimeSettingsList completely
                return MTBRTValidationResult.PartiallyValidated;
            }
            
            // determine realtime start setting:
            MTBRTLaserModuleDiracSetting myDiracStartSetting;
            // The current setting is cloned while holding SyncObject. All later merges work on the
            // clone.
            lock (SyncObject)
            {
                myDiracStartSetting = (MTBRTLaserModuleDiracSetting)m_CurrentSetting.Clone();
            }
            // Four steps now run on the same clone: the start port's lines carrying used beams are
            // switched on, every request is merged in turn, everything is switched off, and laser
            // shutters are then set directly. The AOTF channel ids of the used beams are read from
            // the final result.
            IMTBRTLaserModuleSetting allLinesOffSetting = new MTBRTLaserModuleSetting();
            // all lines of laser module off, shutter closed etc..
            string[] lineIDsArray = m_CtrlLaserLines.Keys.ToArray();
            allLinesOffSetting.Reset(lineIDsArray);
            // GetLaserPort gets the possibly null startPortID. A null port skips the loop, leaving
            // every line off.
            MTBRTCtrlLaserPortDirac startPort = (MTBRTCtrlLaserPortDirac)GetLaserPort(startPortID);
            if(startPort != null)
            {
                for(int i = 0; i < startPort.LaserLines.Length; i++)
                {
                    if(beamIDs.Contains(startPort.LaserLines[i].BeamID))
                    {
                        allLinesOffSetting.SetLineOnOff(startPort.LaserLines[i].ID, MTBOnOff.MTBOn);
                    }
                }
            }
            // Every request already passed InternalValidate, so a merge failure here is treated as
            // unexpected and throws instead of returning a result.
            if(!ValidateAndMergeLaserModuleSetting(myDiracStartSetting, allLinesOffSetting))
            {
                throw new Exception("MTBRTCtrlLaserModuleDirac.ValidateSettingsForRealTimeMode: ValidateAndMergeSettings failed unexpected !!");
            }
            
            for(int i = 0; i < laserModuleSettings.Length; i++)
            {
                if(!ValidateAndMergeLaserModuleSetting(myDiracStartSetting, laserModuleSettings[i]))
                {
                    throw new Exception("MTBRTCtrlLaserModuleDirac.ValidateSettingsForRealTimeMode: ValidateAndMergeSettings failed unexpected !!");
                }
            }
            // used for intermediate switching off step, all lines off
            IMTBRTLaserModuleSetting allLinesOffSetting1 = new MTBRTLaserModuleSetting();
            allLinesOffSetting1.Reset(lineIDsArray);
            if(!ValidateAndMergeLaserModuleSetting(myDiracStartSetting, allLinesOffSetting1))
            {
                throw new Exception("MTBRTCtrlLaserModuleDirac.ValidateSettingsForRealTimeMode: ValidateAndMergeSettings failed unexpected !!");
            }
            // open the shutters of the used lasers, close all others
            SortedList<string, MTBRTLaserSetting> laserSettings = myDiracStartSetting.LaserSettings;
            // Shutters follow beam use over the whole sequence, not the final all-off lines. A
            // laser whose first beam is used opens its shutter, all others close. Lasers without a
            // shutter are left alone.
            for (int i = 0; i < Lasers.Length; i++)
            {
                MTBRTLaserSetting laserSetting = laserSettings[Lasers[i].ID];
                if (laserSetting.HasShutter)
                {
                    if (beamIDs.Contains(Lasers[i].LaserBeams[0].ID))
                    {
                        laserSetting.Shutter.IsOpen = true;
                    }
                    else
                    {
                        // close all shutter !
                        laserSetting.Shutter.IsOpen = false;
                    }
                }
            }

            // A new setting built from the start setting is stepped through the requests again.
            // Each merge builds on the one before, so snapshot i is the state after requests 0..i.
            MTBRTLaserModuleDiracSetting myDiracStartSetting1 = new MTBRTLaserModuleDiracSetting(myDiracStartSetting);
            executableSettings = new MTBRTLaserModuleDiracSetting[laserModuleSettings.Length];
            for(int i = 0; i < laserModuleSettings.Length; i++)
            {
                if(!ValidateAndMergeLaserModuleSetting(myDiracStartSetting1, laserModuleSettings[i]))
                {
                    throw new Exception("MTBRTCtrlLaserModuleDirac.ValidateSettingsForRealTimeMode: ValidateAndMergeSettings failed unexpected !!");
                }
                // save intermediate settings for rt execution 
                executableSettings[i] = new MTBRTLaserModuleDiracSetting(myDiracStartSetting1);
            }
            MTBRTAOTFSetting aotfSetting = myDiracStartSetting.AOTFSettings[0];
            usedAOTFChannels = new SortedList<string, MTBRTCtrlAOTFChannelDirac>();
            // Maps each used beam ID to the AOTF channel whose AOTFChannelId equals the beam's
            // channel id in the start setting. A used beam with no matching channel is left out of
            // the map.
            foreach(KeyValuePair<string, MTBRTAOTFLaserLineSetting> pair in aotfSetting.LineSettings)
            {
                if(beamIDs.Contains(pair.Key))
                {
                    for(int i = 0; i < AOTF.Channels.Count(); i++)
                    {
                        if(AOTF.Channels[i].AOTFChannelId == pair.Value.AOTFChannelId)
                        {
                            usedAOTFChannels.Add(pair.Key, (MTBRTCtrlAOTFChannelDirac)AOTF.Channels[i]);
                            break;
                        }
                    }
                }
            }
            startSetting = myDiracStartSetting;
            return MTBRTValidationResult.Valid;
        }
        
        /// <summary>
        /// Turns executable snapshots into one XML string per step. Each string is an RtSettings
        /// element named "Switch Dirac laser" that holds RtSetting groups in run order. Step 0
        /// writes switch and DAC of every used channel; later steps write only what differs from
        /// the previous snapshot. Blanking is lowered before and raised after channel and mirror
        /// changes within every step.
        /// </summary>
        private void CreateRealTimeSettings(MTBRTLaserModuleDiracSetting[] laserModuleSettings,
                    SortedList<string, MTBRTCtrlAOTFChannelDirac> usedAOTFChannels,
                    bool willChangePort,
                    out string[] realtimeSettings)
        {
            realtimeSettings = new string[laserModuleSettings.Length];
            int i = 0;
            int newMirrorPosition = 0;
            string newMirrorPortId;
            // Step 0 uses the first snapshot's mirror position. Without a mirror the local
            // willChangePort is cleared, which keeps every later step from touching LaserMirror.
            if(LaserMirror != null)
            {
                newMirrorPosition = laserModuleSettings[i].LaserMirror.Position;
                newMirrorPortId = laserModuleSettings[i].LaserMirror.PortID;
            }
            else
            {
                newMirrorPortId = m_LaserPorts[0].ID;
                willChangePort = false; // no mirror !
            }
            MTBRTAOTFSetting newAOTFSetting = laserModuleSettings[i].AOTFSettings[0];
            
            bool mirrorPositionChanged = false;

            SortedList<int, XElement> mainSettings = new SortedList<int, XElement>();
            SortedList<int, XElement> subSettings = new SortedList<int, XElement>();
            // The first group blanks the AOTF. Target blanking intensity 0 sets the blanking DAC
            // to 0; otherwise the blanking switch is turned off. Example: intensity 60 → switch
            // off now, DAC 60 and switch on at the end of the step.
            if(newAOTFSetting.Intensity == 0.0)
            {
                subSettings.Add(subSettings.Count, ((MTBRTCtrlRTAttenuator)AOTF.Attenuator).CreateLLPNodeForSetIntensityCmd(newAOTFSetting.Intensity, "set Blanking DAC"));
            }
            else
            {
                subSettings.Add(subSettings.Count, ((MTBRTCtrlRTOnOffSwitch)AOTF.OnOffSwitch).CreateLLPNodeForSetOnOffCmd(MTBOnOff.MTBOff, "set Blanking switch"));
            }
            // A filled subSettings list becomes one RtSetting group and is then replaced by a
            // fresh list. mainSettings keys run 0, 1, 2, so groups keep insertion order.
            if (subSettings.Count > 0)
            {
                XElement RtSetting = new XElement("RtSetting");
                for (i = 0; i < subSettings.Count; i++)
                {
                    RtSetting.Add(subSettings[i]);
                }
                mainSettings.Add(mainSettings.Count, RtSetting);
                subSettings = new SortedList<int, XElement>();
            }

            // Mirror moves get their own group after blanking and before channel writes. The wait
            // for settling follows the channel writes.
            if (willChangePort)
            {
                XElement mirrorSettings = new XElement("RtSetting");
                string positionStr = "set mirror port, position = " + newMirrorPosition.ToString() + " , portID = " + newMirrorPortId;
                // The parent of the node returned by CreateLLPNodeForSetPositionCmd is added, not
                // the node itself.
                mirrorSettings.Add(LaserMirror.CreateLLPNodeForSetPositionCmd(newMirrorPosition, positionStr).Parent);
                mainSettings.Add(mainSettings.Count, mirrorSettings);
                mirrorPositionChanged = true;
            }

            // Each channel whose beam is in usedAOTFChannels gets its switch and DAC set. The
            // laser ID and wavelength only label the command text, but a used beam with no laser
            // whose first beam matches throws.
            foreach (KeyValuePair<int, MTBRTAOTFChannelSetting> pair in newAOTFSetting.ChannelSettings)
            {
                if (usedAOTFChannels.ContainsKey(pair.Value.BeamID))
                {
                    string beamID = pair.Value.BeamID;
                    string laserId = string.Empty;
                    for(int findLasIndex = 0; findLasIndex < Lasers.Length; findLasIndex++)
                    {
                        if(Lasers[findLasIndex].LaserBeams[0].ID == beamID)
                        {
                            laserId = Lasers[findLasIndex].ID + " (" + Lasers[findLasIndex].LaserBeams[0].Wavelength + "nm)";
                            break;
                        }
                    }
                    if(string.IsNullOrEmpty(laserId))
                    {
                        throw new Exception("MTBRTCtrlLaserModuleDirac.GetRealtimeSettings: Unexpected, laser not found for BeamID = " + beamID);
                    }
                    MTBRTCtrlAOTFChannelDirac channel = usedAOTFChannels[beamID];
                    subSettings.Add(subSettings.Count, ((MTBRTCtrlRTOnOffSwitch)channel.OnOffSwitch).CreateLLPNodeForSetOnOffCmd(pair.Value.OnOff, "set switch of laser " + laserId));
                    subSettings.Add(subSettings.Count, ((MTBRTCtrlRTAttenuator)channel.Attenuator).CreateLLPNodeForSetIntensityCmd(pair.Value.Intensity, "set DAC of laser " + laserId));
                }
            }
                        
            if (subSettings.Count > 0)
            {
                XElement RtSetting = new XElement("RtSetting");
                for (i = 0; i < subSettings.Count; i++)
                {
                    RtSetting.Add(subSettings[i]);
                }
                mainSettings.Add(mainSettings.Count, RtSetting);
                subSettings = new SortedList<int, XElement>();
            }

            // The mirror wait sits after the channel groups and before the final blanking group.
            if (mirrorPositionChanged)
            {
                XElement mirrorSettings = new XElement("RtSetting");
                mirrorSettings.Add(LaserMirror.CreateLLPNodeForWaitSettled());
                mainSettings.Add(mainSettings.Count, mirrorSettings);
            }

            // Blanking is raised last, DAC first and then switch. A snapshot with blanking
            // switched off leaves blanking off.
            if (newAOTFSetting.Intensity != 0.0)
            {
                subSettings.Add(subSettings.Count, ((MTBRTCtrlRTAttenuator)AOTF.Attenuator).CreateLLPNodeForSetIntensityCmd(newAOTFSetting.Intensity, "set Blanking DAC"));
            }
            if (newAOTFSetting.OnOff == MTBOnOff.MTBOn)
            {
                subSettings.Add(subSettings.Count, ((MTBRTCtrlRTOnOffSwitch)AOTF.OnOffSwitch).CreateLLPNodeForSetOnOffCmd(newAOTFSetting.OnOff, "set Blanking switch"));
            }

            if (subSettings.Count > 0)
            {
                XElement RtSetting = new XElement("RtSetting");
                for (i = 0; i < subSettings.Count; i++)
                {
                    RtSetting.Add(subSettings[i]);
                }
                mainSettings.Add(mainSettings.Count, RtSetting);
            }
            XElement RealTimeSettings = new XElement("RtSettings");
            RealTimeSettings.SetAttributeValue("Name", "Switch Dirac laser");
            if (mainSettings.Count > 0)
            {
                for (i = 0; i < mainSettings.Count; i++)
                {
                    RealTimeSettings.Add(mainSettings[i]);
                }
            }

            // Only step 0 is stored here; the loop below builds steps 1..n-1.
            realtimeSettings[0] = RealTimeSettings.ToString();

            // Each later step compares snapshot j with j-1. Group order: blanking off and DAC
            // lowered; mirror move; channels turning off; changed channel DACs; channels turning
            // on; mirror wait; DAC raised and blanking on. Each group is only emitted when it
            // holds commands.
            for (int j = 1; j < laserModuleSettings.Length; j++)
            {
                MTBRTAOTFSetting aotfSetting = laserModuleSettings[j].AOTFSettings[0];
                MTBRTAOTFSetting oldAOTFSetting = laserModuleSettings[j - 1].AOTFSettings[0];
                string port;
                int mirrorPosition = 0;
                int oldMirrorPosition = 0;
                if(LaserMirror != null)
                {
                    mirrorPosition = laserModuleSettings[j].LaserMirror.Position;
                    port = laserModuleSettings[j].LaserMirror.PortID;
                    oldMirrorPosition = laserModuleSettings[j - 1].LaserMirror.Position;
                }
                else
                {
                    port = m_LaserPorts[0].ID;
                }
                SortedList<int, XElement> mainSettings1 = new SortedList<int, XElement>();
                SortedList<int, XElement> subSettings1 = new SortedList<int, XElement>();

                // positionChanged needs a port-change sequence, a new mirror position and a mirror
                // IoPort. skip is set when such a move runs without mirror auto-blanking while
                // blanking intensity is above 0. The blanking switch is then forced off before and
                // back on after, even when both snapshots have it on.
                bool positionChanged = willChangePort && (mirrorPosition != oldMirrorPosition) && LaserMirror.IoPort != null;
                bool skip = positionChanged && !LaserMirror.IsAutoBlankingEnabled && aotfSetting.Intensity > 0.0;

                if ((oldAOTFSetting.OnOff != MTBOnOff.MTBOff) && ((aotfSetting.OnOff == MTBOnOff.MTBOff) || skip))
                {
                    subSettings1.Add(subSettings1.Count, ((MTBRTCtrlRTOnOffSwitch)AOTF.OnOffSwitch).CreateLLPNodeForSetOnOffCmd(MTBOnOff.MTBOff, "set Blanking switch"));
                }
                // Example: previous blanking DAC 80, next 50 → lowered to 50 here. Previous 50,
                // next 80 → raised to 80 only at the end of the step.
                if (aotfSetting.Intensity < oldAOTFSetting.Intensity)
                {
                    subSettings1.Add(subSettings1.Count, ((MTBRTCtrlRTAttenuator)AOTF.Attenuator).CreateLLPNodeForSetIntensityCmd(aotfSetting.Intensity, "set Blanking DAC"));
                }
                if (subSettings1.Count > 0)
                {
                    XElement rtSetting = new XElement("RtSetting");
                    for (i = 0; i < subSettings1.Count; i++)
                    {
                        rtSetting.Add(subSettings1[i]);
                    }
                    mainSettings1.Add(mainSettings1.Count, rtSetting);
                    subSettings1 = new SortedList<int, XElement>();
                }
                if (positionChanged && (LaserMirror.IoPort != null))
                {
                    XElement mirrorSettings = new XElement("RtSetting");
                    string positionStr = "set mirror port, position = " + mirrorPosition.ToString() + " , portID = " + port;
                    mirrorSettings.Add(LaserMirror.CreateLLPNodeForSetPositionCmd(mirrorPosition, positionStr).Parent);
                    mainSettings1.Add(mainSettings1.Count, mirrorSettings);
                }


                // Three passes over the channels split the changes by kind: turning off, intensity
                // change, turning on. Unchanged channels emit nothing.
                // oldAOTFSetting.ChannelSettings is indexed with the same keys, so both snapshots
                // must hold the same channel keys, or the lookup throws.
                foreach (KeyValuePair<int, MTBRTAOTFChannelSetting> pair in aotfSetting.ChannelSettings)
                {
                    if (usedAOTFChannels.ContainsKey(pair.Value.BeamID) && (pair.Value.OnOff == MTBOnOff.MTBOff) && (oldAOTFSetting.ChannelSettings[pair.Key].OnOff != pair.Value.OnOff))
                    {
                        string beamID = pair.Value.BeamID;
                        string laserId = string.Empty;
                        for(int findLasIndex = 0; findLasIndex < Lasers.Length; findLasIndex++)
                        {
                            if(Lasers[findLasIndex].LaserBeams[0].ID == beamID)
                            {
                                laserId = Lasers[findLasIndex].ID + " (" + Lasers[findLasIndex].LaserBeams[0].Wavelength + "nm)";
                                break;
                            }
                        }
                        if(string.IsNullOrEmpty(laserId))
                        {
                            throw new Exception("MTBRTCtrlLaserModuleDirac.GetRealtimeSettings: Unexpected, laser not found for BeamID = " + beamID);
                        }
                        MTBRTCtrlAOTFChannelDirac channel = usedAOTFChannels[beamID];
                        subSettings1.Add(subSettings1.Count, ((MTBRTCtrlRTOnOffSwitch)channel.OnOffSwitch).CreateLLPNodeForSetOnOffCmd(pair.Value.OnOff, "set switch of laser " + laserId));
                    }
                }
                if (subSettings1.Count > 0)
                {
                    XElement rtSetting = new XElement("RtSetting");
                    for (i = 0; i < subSettings1.Count; i++)
                    {
                        rtSetting.Add(subSettings1[i]);
                    }
                    mainSettings1.Add(mainSettings1.Count, rtSetting);
                    subSettings1 = new SortedList<int, XElement>();
                }
                foreach (KeyValuePair<int, MTBRTAOTFChannelSetting> pair in aotfSetting.ChannelSettings)
                {
                    if (usedAOTFChannels.ContainsKey(pair.Value.BeamID) && (oldAOTFSetting.ChannelSettings[pair.Key].Intensity != pair.Value.Intensity))
                    {
                        string beamID = pair.Value.BeamID;
                        string laserId = string.Empty;
                        for(int findLasIndex = 0; findLasIndex < Lasers.Length; findLasIndex++)
                        {
                            if(Lasers[findLasIndex].LaserBeams[0].ID == beamID)
                            {
                                laserId = Lasers[findLasIndex].ID + " (" + Lasers[findLasIndex].LaserBeams[0].Wavelength + "nm)";
                                break;
                            }
                        }
                        if(string.IsNullOrEmpty(laserId))
                        {
                            throw new Exception("MTBRTCtrlLaserModuleDirac.GetRealtimeSettings: Unexpected, laser not found for BeamID = " + beamID);
                        }
                        MTBRTCtrlAOTFChannelDirac channel = usedAOTFChannels[beamID];
                        subSettings1.Add(subSettings1.Count, ((MTBRTCtrlRTAttenuator)channel.Attenuator).CreateLLPNodeForSetIntensityCmd(pair.Value.Intensity, "set DAC of laser " + laserId));
                    }
                }
                if (subSettings1.Count > 0)
                {
                    XElement rtSetting = new XElement("RtSetting");
                    for (i = 0; i < subSettings1.Count; i++)
                    {
                        rtSetting.Add(subSettings1[i]);
                    }
                    mainSettings1.Add(mainSettings1.Count, rtSetting);
                    subSettings1 = new SortedList<int, XElement>();
                }
                foreach (KeyValuePair<int, MTBRTAOTFChannelSetting> pair in aotfSetting.ChannelSettings)
                {
                    if (usedAOTFChannels.ContainsKey(pair.Value.BeamID) && (pair.Value.OnOff == MTBOnOff.MTBOn) && (oldAOTFSetting.ChannelSettings[pair.Key].OnOff != pair.Value.OnOff))
                    {
                        string beamID = pair.Value.BeamID;
                        string laserId = string.Empty;
                        for(int findLasIndex = 0; findLasIndex < Lasers.Length; findLasIndex++)
                        {
                            if(Lasers[findLasIndex].LaserBeams[0].ID == beamID)
                            {
                                laserId = Lasers[findLasIndex].ID + " (" + Lasers[findLasIndex].LaserBeams[0].Wavelength + "nm)";
                                break;
                            }
                        }
                        if(string.IsNullOrEmpty(laserId))
                        {
                            throw new Exception("MTBRTCtrlLaserModuleDirac.GetRealtimeSettings: Unexpected, laser not found for BeamID = " + beamID);
                        }
                        MTBRTCtrlAOTFChannelDirac channel = usedAOTFChannels[beamID];
                        subSettings1.Add(subSettings1.Count, ((MTBRTCtrlRTOnOffSwitch)channel.OnOffSwitch).CreateLLPNodeForSetOnOffCmd(pair.Value.OnOff, "set switch of laser " + laserId));
                    }
                }
                if (subSettings1.Count > 0)
                {
                    XElement rtSetting = new XElement("RtSetting");
                    for (i = 0; i < subSettings1.Count; i++)
                    {
                        rtSetting.Add(subSettings1[i]);
                    }
                    mainSettings1.Add(mainSettings1.Count, rtSetting);
                    subSettings1 = new SortedList<int, XElement>();
                }
                if (positionChanged)
                {
                    XElement waitNode = new XElement("RtSetting");
                    waitNode.Add(LaserMirror.CreateLLPNodeForWaitSettled());
                    mainSettings1.Add(mainSettings1.Count, waitNode);
                }

                // Raising the blanking DAC waits until channels and mirror are done, in the last
                // group of the step.
                if (aotfSetting.Intensity > oldAOTFSetting.Intensity)
                {
                    subSettings1.Add(subSettings1.Count, ((MTBRTCtrlRTAttenuator)AOTF.Attenuator).CreateLLPNodeForSetIntensityCmd(aotfSetting.Intensity, "set Blanking DAC"));
                }
                // Blanking is switched on only when the new snapshot wants it on and it was off
                // before, or when skip forced it off earlier in this step.
                if ((aotfSetting.OnOff == MTBOnOff.MTBOn) && ((oldAOTFSetting.OnOff != MTBOnOff.MTBOn) || skip))
                {
                    subSettings1.Add(subSettings1.Count, ((MTBRTCtrlRTOnOffSwitch)AOTF.OnOffSwitch).CreateLLPNodeForSetOnOffCmd(MTBOnOff.MTBOn, "set Blanking switch"));
                }
                if (subSettings1.Count > 0)
                {
                    XElement rtSetting = new XElement("RtSetting");
                    for (i = 0; i < subSettings1.Count; i++)
                    {
                        rtSetting.Add(subSettings1[i]);
                    }
                    mainSettings1.Add(mainSettings1.Count, rtSetting);
                }
                XElement realTimeSettings1 = new XElement("RtSettings");
                realTimeSettings1.SetAttributeValue("Name", "Switch Dirac laser");
                if (mainSettings1.Count > 0)
                {
                    for (i = 0; i < mainSettings1.Count; i++)
                    {
                        realTimeSettings1.Add(mainSettings1[i]);
                    }
                }
                realtimeSettings[j] = realTimeSettings1.ToString();
            }
            
            // Dumps every generated step to the debug log, and notes steps that came out empty.
            if(log.IsDebugEnabled)
            {
                log.Debug("RealTimeSettings:");
                for(int i1 = 0; i1 < realtimeSettings.Length; i1++)
                {
                    log.Debug("Setting Number:" + i1.ToString());
                    if(string.IsNullOrEmpty(realtimeSettings[i1]))
                    {
                        log.Debug("Empty !!");
                    }
                    else
                    {
                        log.Debug(realtimeSettings[i1]);
                    }
                }
            }
        }

        /// <summary>
        /// Prepares an interactive sequence. It validates each request separately, picks which
        /// beams get AOTF channels, and builds a start setting with the used lasers on and their
        /// shutters open. It then records one snapshot per request for ValidateAndMergeSetting to
        /// replay. It returns Invalidated on a bad request, PartiallyValidated when more distinct
        /// beams are used than there are channels, and otherwise the combined validation result.
        /// </summary>
        public MTBRTValidationResult ValidateSettingsForInteractiveSequence(IMTBRTLaserModuleSetting[] laserModuleSettings,
            out MTBRTLaserModuleDiracSetting startSetting,
            out MTBRTLaserModuleDiracSetting[] executableSettings)
        {
            startSetting = null;
            executableSettings = null;
            if(log.IsDebugEnabled)
            {
                log.Debug("ValidateSettingsForInteractiveSequence: Count = " + laserModuleSettings.Length.ToString());
            }
            MTBRTValidationResult result = MTBRTValidationResult.FullyValidated;
            List<string>[] beamIDs = new List<string>[laserModuleSettings.Length]; // to each setting the beamids are temporarily stored
            // in a second step we test all beamIDs together. They are valid, if less than max number of channels are on
            string startPortID = null;
            // Unlike the real-time path, beam IDs are kept per request and no port-change flag is
            // computed. startPortID becomes the lit port of the last request that lights
            // something.
            for(int i = 0; i < laserModuleSettings.Length; i++)
            {
                string portID = null;
                List<string> validatedBeamIDs = new List<string>();
                result &= InternalValidate(laserModuleSettings[i], out portID, validatedBeamIDs); 
                if(result == MTBRTValidationResult.Invalidated)
                {
                    return MTBRTValidationResult.Invalidated;
                }
                if(!string.IsNullOrEmpty(portID))
                {
                    startPortID = portID;
                }
                beamIDs[i] = validatedBeamIDs;
            }
            // determine interactive start setting:
            MTBRTLaserModuleDiracSetting myDiracStartSetting;
            lock (SyncObject)
            {
                myDiracStartSetting = (MTBRTLaserModuleDiracSetting)m_CurrentSetting.Clone();
            }
            // determine channel allocation of merged setting, this should be the part of executable setting
            // which we can execute directly in interactive sequence
            SortedList<string, int> allocation;
            // Beams in the current allocation come first, in the allocation list's key order, then
            // the remaining used beams in first-use order, up to the channel count. Example: 4
            // channels, allocation holding B and D, used beams A, B, C, D, E → B, D, A, C.
            AOTF.GetChannelAllocation(myDiracStartSetting.AOTFSettings[0], out allocation);
            
            // Despite its name, allocatedLineIDs holds every distinct beam ID lit by any request,
            // also those beyond the channel limit.
            List<string> allocatedLineIDs = new List<string>();
            for(int i = 0; i < laserModuleSettings.Length; i++)
            {
                foreach (string lineBeamID in beamIDs[i])
                {
                    if (!allocatedLineIDs.Contains(lineBeamID))
                    {
                        allocatedLineIDs.Add(lineBeamID);
                    }
                }
            }
            List<string> allLineBeamIDs = new List<string>();
            for(int i = 0; i < allocation.Count; i++)
            {
                if(allocatedLineIDs.Contains(allocation.ElementAt(i).Key))
                {
                    // use order in which the resulting lines are set
                    allLineBeamIDs.Add(allocation.ElementAt(i).Key);
                }
            }
            // now highPrio allocated lines are set, now include lines in beamIDs:
            for(int i = 0; i < allocatedLineIDs.Count; i++)
            {
                if(allLineBeamIDs.Count >= AOTF.Channels.Count)
                {
                    break;
                }
                
                if(!allLineBeamIDs.Contains(allocatedLineIDs[i]))
                {
                    allLineBeamIDs.Add(allocatedLineIDs[i]);
                }
            }
            
            if(log.IsDebugEnabled)
            {
                log.Debug("ValidateSettingsForInteractiveSequence: Result = " + result.ToString());
            }

            // In the start setting, the start port's lines whose beams are in allLineBeamIDs are
            // switched on and all other lines off.
            IMTBRTLaserModuleSetting allLinesOffSetting = new MTBRTLaserModuleSetting();
            // all lines of laser module off, shutter closed etc..
            string[] lineIDsArray = m_CtrlLaserLines.Keys.ToArray();
            allLinesOffSetting.Reset(lineIDsArray);
            MTBRTCtrlLaserPortDirac startPort = (MTBRTCtrlLaserPortDirac)GetLaserPort(startPortID);
            if(startPort != null)
            {
                for(int i = 0; i < startPort.LaserLines.Length; i++)
                {
                    if(allLineBeamIDs.Contains(startPort.LaserLines[i].BeamID))
                    {
                        allLinesOffSetting.SetLineOnOff(startPort.LaserLines[i].ID, MTBOnOff.MTBOn);
                    }
                }
            }
            if(!ValidateAndMergeLaserModuleSetting(myDiracStartSetting, allLinesOffSetting))
            {
                throw new Exception("MTBRTCtrlLaserModuleDirac.GetRealtimeSettings: ValidateAndMergeSettings failed unexpected !!");
            }

            // close all laser shutter and turn on active lasers
            SortedList<string, MTBRTLaserSetting> laserSettings = myDiracStartSetting.LaserSettings;
            // Each laser whose first beam is used by any request is switched on with its shutter
            // open, even beyond the channel limit. Other lasers' shutters close unless the masked
            // closing flags equal MTBRTLaserAndLaserModuleIndependent.
            for (int i = 0; i < Lasers.Length; i++)
            {
                string laserID = Lasers[i].ID;
                MTBRTLaserSetting laserSetting = laserSettings[laserID];
                if(allocatedLineIDs.Contains(Lasers[i].LaserBeams[0].ID))
                {
                    laserSetting.OnOff = MTBOnOff.MTBOn;
                    laserSetting.Shutter.IsOpen = true;
                }
                else
                {
                    if((m_LaserShutterClosingCondition & (MTBRTLaserShutterClosingCondition.MTBRTLaserShutterClosedAfterMTBShutdown | MTBRTLaserShutterClosingCondition.MTBRTLaserShutterClosedWhenLineIntens0)) != MTBRTLaserShutterClosingCondition.MTBRTLaserAndLaserModuleIndependent)
                    {
                        // close all shutter !
                        laserSetting.Shutter.IsOpen = false;
                    }
                }
            }
            // prepare the setting to be used for the computation of processeable settings
            MTBRTLaserShutterClosingCondition closingConditionOld = m_LaserShutterClosingCondition;
            // The after-shutdown and intensity-zero flags are cleared while the snapshots are
            // computed, so the merges leave shutters open between steps; only after-laser-off
            // still applies. The saved flags are restored after the final all-off merge.
            m_LaserShutterClosingCondition &= ~(MTBRTLaserShutterClosingCondition.MTBRTLaserShutterClosedAfterMTBShutdown
                                                | MTBRTLaserShutterClosingCondition.MTBRTLaserShutterClosedWhenLineIntens0);
            
            executableSettings = new MTBRTLaserModuleDiracSetting[laserModuleSettings.Length];
            // myDiracStartSetting keeps changing through these merges: snapshot i is a clone after
            // requests 0..i, and the start setting finally returned is the state after the all-off
            // merge below.
            for(int i = 0; i < laserModuleSettings.Length; i++)
            {
                if(!ValidateAndMergeLaserModuleSetting(myDiracStartSetting, laserModuleSettings[i]))
                {
                    throw new Exception("MTBRTCtrlLaserModuleDirac.GetRealtimeSettings: ValidateAndMergeSettings failed unexpected for setting #" + i.ToString() + " !!");
                }
                // save intermediate settings for execution during Interactive Sequence 
                executableSettings[i] = (MTBRTLaserModuleDiracSetting)myDiracStartSetting.Clone();
            }

            // adjust resulting setting for user information
            if (allocatedLineIDs.Count > AOTF.Channels.Count)
            {
                // refuse to execute this setting
                result = MTBRTValidationResult.PartiallyValidated;
            }
            
            // now create intermediate settings
            IMTBRTLaserModuleSetting allOffSetting = new MTBRTLaserModuleSetting();
            foreach(KeyValuePair<string, MTBRTCtrlLaserLine> pair in m_CtrlLaserLines)
            {
                allOffSetting.SetLineOnOff(pair.Key, MTBOnOff.MTBOff);
            }
            if (!ValidateAndMergeLaserModuleSetting(myDiracStartSetting, allOffSetting))
            {
                throw new Exception("MTBRTCtrlLaserModuleDirac.GetRealtimeSettings: ValidateAndMergeSettings failed unexpected for setting allOffSetting !!");
            }
            m_LaserShutterClosingCondition = closingConditionOld;

            // resulting setting to be reported to client
            startSetting = myDiracStartSetting;
            return result;
        }

        /// <summary>
        /// Replays a precomputed step. It looks for a snapshot whose lines have the same on/off
        /// state as the request and intensities within 0.005, starting at
        /// m_InteractiveSequenceIndex and wrapping around once. A remote proxy is first copied into
        /// a local setting through its XML string. It returns false for an unknown line ID or when
        /// nothing matches; on a match the index moves past the matched snapshot.
        /// </summary>
        private bool GetExecutableSettingFromInteractiveSequence(IMTBRTLaserModuleSetting laserModuleSetting, out MTBRTLaserModuleDiracSetting executableSetting)
        {
            executableSetting = null;
            IMTBRTLaserModuleSetting inSetting;
            if(RemotingServices.IsTransparentProxy(laserModuleSetting))
            {
                inSetting = new MTBRTLaserModuleSetting();
                inSetting.InitFromXmlString(laserModuleSetting.GetXmlString());
            }
            else
            {
                inSetting = laserModuleSetting;
            }
            string[] IDs = inSetting.GetLineIDs();
            for(int i = 0; i < IDs.Length; i++)
            {
                if(!m_CtrlLaserLines.ContainsKey(IDs[i]))
                {
                    return false;
                }
            }
            // suche in interactiveSequence
            int indexOfFirstSetting = m_InteractiveSequenceIndex;
            // Example: 3 snapshots, index 2: snapshots 2, 0, 1 are checked in that order. A match
            // at 0 sets the index to 1.
            for(int j = 0; j < m_InteractiveSequence.Length; j++)
            {
                if(indexOfFirstSetting == m_InteractiveSequence.Length)
                {
                    indexOfFirstSetting = 0;
                }
                MTBRTLaserModuleDiracSetting diracSetting = m_InteractiveSequence[indexOfFirstSetting];
                string[] lineIDs = diracSetting.GetLineIDs();
                bool equal = true;
                // Only lines listed by the snapshot are compared. Extra lines in the request were
                // only checked for being known.
                foreach(string laserID in lineIDs)
                {
                    MTBOnOff diracModuleOnOff, laserModuleOnOff;
                    diracSetting.GetLineOnOff(laserID, out diracModuleOnOff);
                    inSetting.GetLineOnOff(laserID, out laserModuleOnOff);
                    if(diracModuleOnOff != laserModuleOnOff)
                    {
                        equal = false;
                        break;
                    }
                    double diracModuleIntensity;
                    diracSetting.GetLineIntensity(laserID, out diracModuleIntensity);
                    double laserModuleIntensity;
                    inSetting.GetLineIntensity(laserID, out laserModuleIntensity);
                    // Example: stored 25.000 and requested 25.004 match; 25.010 does not.
                    if(Math.Abs(diracModuleIntensity - laserModuleIntensity) > 0.005)
                    {
                        equal = false;
                        break;
                    }
                }
                if(equal)
                {
                    executableSetting = diracSetting;
                    m_InteractiveSequenceIndex = (indexOfFirstSetting + 1) % m_InteractiveSequence.Length;
                    return true;
                }
                indexOfFirstSetting++;
            }
            return false;
        }

        /// <summary>
        /// Builds a setting from component defaults: each line of each port, the main shutter, one
        /// AOTF entry per AOTF, each laser, and the mirror when one is bound.
        /// </summary>
        public override MTBRTLaserModuleSetting CreateDefaultSetting()
        {
            MTBRTLaserModuleDiracSetting setting = new MTBRTLaserModuleDiracSetting();
            for (int i = 0; i < LaserPorts.Length; i++)
            {
                for (int j = 0; j < LaserPorts[i].LaserLines.Length; j++)
                {
                    setting.LineSettings.Add(LaserPorts[i].LaserLines[j].ID, ((MTBRTCtrlLaserLine)LaserPorts[i].LaserLines[j]).CreateDefaultSetting());
                }
            }
            if (HasMainShutter)
            {
                setting.MainShutter = MainShutter.CreateDefaultSetting();
            }
            for (int i = 0; i < m_CtrlAOTFs.Count(); i++)
            {
                setting.AOTFSettings.Add(setting.AOTFSettings.Count, m_CtrlAOTFs[i].CreateDefaultSetting());
            }
            for (int i = 0; i < Lasers.Length; i++)
            {
                setting.LaserSettings.Add(Lasers[i].ID, ((MTBRTCtrlLaser)Lasers[i]).CreateDefaultSetting());
            }
            if(LaserMirror != null)
            {
                setting.LaserMirror = LaserMirror.CreateDefaultSetting();
            }
            return setting;
        }

        /// <summary>
        /// Refreshes a setting from the components. Each part is resynced in place when present. It
        /// is recreated from the component's current state when missing or, for AOTF and lasers,
        /// when the count does not match. Line states are recomputed last from the refreshed parts.
        /// </summary>
        public override void ResyncSetting(MTBRTLaserModuleSetting laserModuleSetting, bool forceRead)
        {
            if(laserModuleSetting is MTBRTLaserModuleDiracSetting)
            {
                // Without a bound mirror, a Dirac setting's mirror part is dropped, so
                // ResyncLineSettings then uses the first port.
                if(LaserMirror != null)
                {
                    if(! ((MTBRTLaserModuleDiracSetting)laserModuleSetting).HasLaserMirror)
                    {
                        ((MTBRTLaserModuleDiracSetting)laserModuleSetting).LaserMirror = LaserMirror.CreateCurrentSetting(forceRead);
                    }
                    else
                    {
                        LaserMirror.ResyncSetting(((MTBRTLaserModuleDiracSetting)laserModuleSetting).LaserMirror, forceRead);
                    }
                }
                else
                {
                    ((MTBRTLaserModuleDiracSetting)laserModuleSetting).LaserMirror = null;
                }
            }

            if (HasMainShutter)
            {
                if(laserModuleSetting.HasMainShutter)
                {
                    MainShutter.ResyncSetting(laserModuleSetting.MainShutter, forceRead);
                }
                else
                {
                    laserModuleSetting.MainShutter = MainShutter.CreateCurrentSetting(forceRead);
                }
            }
            // Exactly one AOTF entry is expected. Any other count is replaced by a single fresh
            // entry from the first AOTF.
            if(laserModuleSetting.AOTFSettings.Count != 1)
            {
                laserModuleSetting.AOTFSettings.Clear();
                laserModuleSetting.AOTFSettings.Add(laserModuleSetting.AOTFSettings.Count, AOTF.CreateCurrentSetting(forceRead));
            }
            else
            {
                AOTF.ResyncSetting(laserModuleSetting.AOTFSettings[0], forceRead);
            }
            // A laser count mismatch rebuilds the whole laser dictionary. With matching counts
            // each entry is looked up by laser ID, which throws if an ID is missing.
            if(laserModuleSetting.LaserSettings.Count != Lasers.Length)
            {
                laserModuleSetting.LaserSettings.Clear();
                for (int i = 0; i < Lasers.Length; i++)
                {
                    laserModuleSetting.LaserSettings.Add(Lasers[i].ID, ((MTBRTCtrlLaser)Lasers[i]).CreateCurrentSetting(forceRead));
                }
            }
            else
            {
                for (int i = 0; i < Lasers.Length; i++)
                {
                    ((MTBRTCtrlLaser)Lasers[i]).ResyncSetting(laserModuleSetting.LaserSettings[Lasers[i].ID], forceRead);
                }
            }
            ResyncLineSettings(laserModuleSetting);
        }

        /// <summary>
        /// Recomputes each line's on/off from the hardware parts. Only lines of the active port
        /// (the mirror's port, else the first port) can be on, and only if main shutter, laser
        /// switch, laser shutter and AOTF line all let light through. A missing main shutter, laser
        /// switch or laser shutter counts as open or on. Lit lines take the AOTF line intensity;
        /// unlit lines keep their stored one.
        /// </summary>
        protected override void ResyncLineSettings(MTBRTLaserModuleSetting laserModuleSetting)
        {
            string portID = string.Empty;
            // A port ID of "MTBNone" matches no port, so every line goes off. Settings that are
            // not Dirac settings always use the first port.
            if ((laserModuleSetting is MTBRTLaserModuleDiracSetting))
            {
                if (((MTBRTLaserModuleDiracSetting)laserModuleSetting).HasLaserMirror)
                {
                    portID = ((MTBRTLaserModuleDiracSetting)laserModuleSetting).LaserMirror.PortID;
                }
                else if (NumberOfLaserPorts > 0)
                {
                    portID = LaserPorts[0].ID;
                }
            }
            else
            {
                if (NumberOfLaserPorts > 0)
                {
                    portID = LaserPorts[0].ID;
                }
            }
            bool mainShutterIsOpen = !laserModuleSetting.HasMainShutter || laserModuleSetting.MainShutter.IsOpen;
            MTBRTAOTFSetting aotfSetting = laserModuleSetting.AOTFSettings[0];
            for (int i = 0; i < NumberOfLaserPorts; i++)
            {
                MTBRTCtrlLaserPortDirac port = (MTBRTCtrlLaserPortDirac)LaserPorts[i];
                if (port.ID == portID)
                {
                    for (int j = 0; j < port.NumberOfLaserLines; j++)
                    {
                        MTBRTCtrlLaserLineDirac line = (MTBRTCtrlLaserLineDirac)port.LaserLines[j];
                        MTBRTAOTFLaserLineSetting aotfLineSetting = aotfSetting.LineSettings[line.BeamID];
                        MTBRTLaserSetting laserSetting = laserModuleSetting.LaserSettings[line.LaserID];
                        MTBOnOff laserOnOff = laserSetting.HasOnOff ? laserSetting.OnOff : MTBOnOff.MTBOn;
                        bool shutterIsOpen = !laserSetting.HasShutter || laserSetting.Shutter.IsOpen;
                        // Example: laser on, shutter open, AOTF line on, main shutter closed →
                        // line off. Opening the main shutter alone lights it.
                        MTBOnOff lineOnOff = mainShutterIsOpen && laserOnOff == MTBOnOff.MTBOn && shutterIsOpen && aotfLineSetting.OnOff == MTBOnOff.MTBOn ? MTBOnOff.MTBOn : MTBOnOff.MTBOff;
                        laserModuleSetting.SetLineOnOff(line.ID, lineOnOff);
                        if (lineOnOff == MTBOnOff.MTBOn)
                        {
                            laserModuleSetting.SetLineIntensity(line.ID, aotfLineSetting.Intensity);
                        }
                    }
                }
                else
                {
                    for (int j = 0; j < port.NumberOfLaserLines; j++)
                    {
                        MTBRTCtrlLaserLineDirac line = (MTBRTCtrlLaserLineDirac)port.LaserLines[j];
                        laserModuleSetting.SetLineOnOff(line.ID, MTBOnOff.MTBOff);
                    }
                }
            }
        }

        /// <summary>
        /// Writes a debug summary. It shows the global state (main shutter open and AOTF on), AOTF
        /// on/off and intensity, the mirror position, and for the active port each line with laser,
        /// laser shutter and AOTF channel. Lines of other ports show only on/off and intensity.
        /// </summary>
        protected override void TraceSetting(MTBRTLaserModuleSetting laserModuleSetting)
        {
            StringBuilder strBuilder = new StringBuilder("LaserModule Setting:");
            strBuilder.AppendLine();
            strBuilder.Append("GlobalState:  ");
            bool mainShutterIsOpen = !laserModuleSetting.HasMainShutter || laserModuleSetting.MainShutter.IsOpen;
            MTBRTAOTFSetting aotfSetting = laserModuleSetting.AOTFSettings[0];
            MTBOnOff globalOnOffState = mainShutterIsOpen && aotfSetting.OnOff == MTBOnOff.MTBOn ? MTBOnOff.MTBOn : MTBOnOff.MTBOff;
            strBuilder.Append(globalOnOffState.ToString());
            if(laserModuleSetting.HasMainShutter)
            {
                strBuilder.Append(", MainShutter ");
                strBuilder.Append( mainShutterIsOpen ? "open" : "closed");
            }
            strBuilder.Append(", AOTF ( ");
            strBuilder.Append(aotfSetting.OnOff.ToString());
            strBuilder.Append(" , ");
            strBuilder.Append(aotfSetting.Intensity.ToString());
            strBuilder.Append(" )");
            strBuilder.AppendLine();
            
            int mirrorPosition = 0;
            string portID = string.Empty;
            if (laserModuleSetting is MTBRTLaserModuleDiracSetting)
            {
                if (((MTBRTLaserModuleDiracSetting)laserModuleSetting).HasLaserMirror)
                {
                    mirrorPosition = ((MTBRTLaserModuleDiracSetting)laserModuleSetting).LaserMirror.Position;
                    portID = ((MTBRTLaserModuleDiracSetting)laserModuleSetting).LaserMirror.PortID;
                    strBuilder.Append("MirrorPosition ");
                    strBuilder.Append(mirrorPosition.ToString());
                    strBuilder.AppendLine();
                }
            }
            // Without a mirror part, or with an empty port ID, the first port is reported as
            // active, matching ResyncLineSettings.
            if (NumberOfLaserPorts > 0 && string.IsNullOrEmpty(portID))
            {
                portID = ((MTBRTCtrlLaserPortDirac)LaserPorts[0]).ID;
            }

            for (int i = 0; i < NumberOfLaserPorts; i++)
            {
                MTBRTCtrlLaserPortDirac port = (MTBRTCtrlLaserPortDirac)LaserPorts[i];
                if (port.ID == portID)
                {
                    for (int j = 0; j < port.NumberOfLaserLines; j++)
                    {
                        string lineID = port.LaserLines[j].ID;
                        string beamID = port.LaserLines[j].BeamID;
                        string laserID = port.LaserLines[j].LaserID;
                        MTBRTLaserLineSetting lineSetting = laserModuleSetting.LineSettings[lineID];
                        MTBRTLaserSetting laserSetting = laserModuleSetting.LaserSettings[laserID];
                        MTBOnOff laserOnOffState = laserSetting.OnOff;
                        bool shutterIsOpen = !laserSetting.HasShutter || laserSetting.Shutter.IsOpen;
                        MTBRTAOTFLaserLineSetting beamSetting = laserModuleSetting.AOTFSettings[0].LineSettings[beamID];
                        MTBRTAOTFChannelSetting channelSetting = null;
                        // A beam with AOTFChannelId 0 is not looked up and prints as
                        // AOTFChannel(0). Otherwise the first channel with that id is shown.
                        if (beamSetting.AOTFChannelId != 0)
                        {
                            foreach (KeyValuePair<int, MTBRTAOTFChannelSetting> setting in laserModuleSetting.AOTFSettings[0].ChannelSettings)
                            {
                                if (setting.Value.AOTFChannelId == beamSetting.AOTFChannelId)
                                {
                                    channelSetting = setting.Value;
                                    break;
                                }
                            }
                        }
                        int channelId = 0;
                        MTBOnOff channelOnOffState = MTBOnOff.MTBOff;
                        double channelAttenuation = 0.0;
                        if (channelSetting != null)
                        {
                            channelId = channelSetting.AOTFChannelId;
                            channelOnOffState = channelSetting.OnOff;
                            channelAttenuation = channelSetting.Intensity;
                        }

                        strBuilder.Append(lineID);
                        strBuilder.Append(" (");
                        strBuilder.Append(lineSetting.OnOff.ToString());
                        strBuilder.Append(", ");
                        strBuilder.Append(lineSetting.Intensity.ToString());
                        strBuilder.Append(" )");
                        strBuilder.Append(", Laser ");
                        strBuilder.Append(laserOnOffState.ToString());
                        strBuilder.Append(", LaserShutter ");
                        strBuilder.Append(shutterIsOpen ? "open" : "closed");
                        if (channelSetting != null)
                        {
                            strBuilder.Append(" AOTFChannel(");
                            strBuilder.Append(channelId.ToString());
                            strBuilder.Append(") (");
                            strBuilder.Append(channelOnOffState.ToString());
                            strBuilder.Append(", ");
                            strBuilder.Append(channelAttenuation.ToString());
                            strBuilder.Append(" )");
                        }
                        else
                        {
                            strBuilder.Append(" AOTFChannel(0)");
                        }
                        strBuilder.AppendLine();
                    }
                }
                else
                {
                    for (int j = 0; j < port.NumberOfLaserLines; j++)
                    {
                        MTBRTCtrlLaserLineDirac line = (MTBRTCtrlLaserLineDirac)port.LaserLines[j];
                        MTBRTLaserLineSetting setting = laserModuleSetting.LineSettings[line.ID];
                        strBuilder.Append(line.ID);
                        strBuilder.Append(" (");
                        strBuilder.Append(setting.OnOff.ToString());
                        strBuilder.Append(", ");
                        strBuilder.Append(setting.Intensity.ToString());
                        strBuilder.Append(" )");
                        strBuilder.AppendLine();
                    }
                }
            }
            log.Debug(strBuilder);
        }

        /// <summary>
        /// Checks a single request after passing it through GetInprocSetting. Returns Invalidated
        /// or PartiallyValidated, never Valid.
        /// </summary>
        public override MTBRTValidationResult Validate(IMTBRTLaserModuleSetting laserModuleSetting)
        {
            string portID;
            if(InternalValidate(GetInprocSetting(laserModuleSetting), out portID, null) == MTBRTValidationResult.Invalidated)
            {
                return MTBRTValidationResult.Invalidated;
            }
            return MTBRTValidationResult.PartiallyValidated;
        }

        /// <summary>
        /// Checks a sequence. Every request must pass, and the distinct lit beams across all
        /// requests may not outnumber the AOTF channels. Example: 4 channels, requests lighting A,
        /// B and then C, D, E → 5 beams → PartiallyValidated.
        /// </summary>
        public override MTBRTValidationResult Validate(IMTBRTLaserModuleSetting[] laserModuleSettings)
        {
            MTBRTValidationResult result = MTBRTValidationResult.FullyValidated;
            List<string> beamIDs = new List<string>();
            for(int i = 0; i < laserModuleSettings.Length; i++)
            {
                string portID = null;
                result &= InternalValidate(GetInprocSetting(laserModuleSettings[i]), out portID, beamIDs); 
                if(result == MTBRTValidationResult.Invalidated)
                {
                    return MTBRTValidationResult.Invalidated;
                }
            }
            if (beamIDs.Count > AOTF.Channels.Count)
            {
                return MTBRTValidationResult.PartiallyValidated;
            }
            return MTBRTValidationResult.Valid;
        }

        /// <summary>
        /// Previews a request by merging it into a clone of the current setting, which is never
        /// changed. The caller gets only what CloneLineSettings returns from that clone, even when
        /// the result is Invalidated.
        /// </summary>
        public override MTBRTValidationResult GetResultingSetting(IMTBRTLaserModuleSetting laserModuleSetting, out IMTBRTLaserModuleSetting resultingSetting)
        {
            MTBRTLaserModuleDiracSetting mergeSetting;
            lock (SyncObject)
            {
                mergeSetting = (MTBRTLaserModuleDiracSetting)m_CurrentSetting.Clone();
            }
            MTBRTValidationResult result = _ValidateAndMergeLaserModuleSetting(mergeSetting, GetInprocSetting(laserModuleSetting));
            resultingSetting = mergeSetting.CloneLineSettings();
            return result;
        }

        /// <summary>
        /// The start setting is merged as a request onto a clone of the current setting, not used
        /// as the base, and the request is merged after it. An invalid start skips the request but
        /// still returns line settings.
        /// </summary>
        public override MTBRTValidationResult GetResultingSetting(IMTBRTLaserModuleSetting startSetting, IMTBRTLaserModuleSetting laserModuleSetting, out IMTBRTLaserModuleSetting resultingSetting)
        {
            MTBRTLaserModuleDiracSetting mergeSetting;
            lock (SyncObject)
            {
                mergeSetting = (MTBRTLaserModuleDiracSetting)m_CurrentSetting.Clone();
            }
            MTBRTValidationResult result = _ValidateAndMergeLaserModuleSetting(mergeSetting, GetInprocSetting(startSetting));
            if (result != MTBRTValidationResult.Invalidated)
            {
                result = _ValidateAndMergeLaserModuleSetting(mergeSetting, GetInprocSetting(laserModuleSetting));
            }
            resultingSetting = mergeSetting.CloneLineSettings();
            return result;
        }

        /// <summary>
        /// Group form: each list element must be an IMTBRTLaserModuleSetting[] group, otherwise it
        /// throws. All groups are flattened into one sequence for validation, so they share start
        /// setting, channels and port-change flag. The snapshots are then cut back into groups, and
        /// each group becomes its own string array. Example: groups of 2 and 3 take snapshots 0-1
        /// and 2-4.
        /// </summary>
        public override MTBRTValidationResult GetRealtimeSettings(IList laserModuleSettingsList, out object startSetting, out IList realtimeSettingsList)
        {
            startSetting = null;
            realtimeSettingsList = null;
            SortedList<int, IMTBRTLaserModuleSetting> laserModuleSettingsArray = new SortedList<int, IMTBRTLaserModuleSetting>();
            foreach(object elem in laserModuleSettingsList)
            {
                if(! (elem is IMTBRTLaserModuleSetting[]))
                {
                    throw new Exception("MTBRTCtrlLaserModuleDirac.GetRealtimeSettings: expected objects of type IMTBRTLaserModuleSetting[] in laserModuleSettingsList");
                }
                foreach(IMTBRTLaserModuleSetting setting in (IMTBRTLaserModuleSetting[])elem)
                {
                    // Keys 0, 1, 2 keep the flattened order of groups and their settings.
                    laserModuleSettingsArray.Add(laserModuleSettingsArray.Count, setting);
                }
            }

            MTBRTLaserModuleDiracSetting diracStartSetting;
            MTBRTLaserModuleDiracSetting[] allExecutableSettings;
            SortedList<string, MTBRTCtrlAOTFChannelDirac> usedAOTFChannels;
            bool willChangePort;
            MTBRTValidationResult result = ValidateSettingsForRealTimeMode(laserModuleSettingsArray.Values.ToArray(), out diracStartSetting,
                out allExecutableSettings, out willChangePort, out usedAOTFChannels);
            
            // Any result other than Valid returns with both outputs still null.
            if(result != MTBRTValidationResult.Valid)
            {
                return result;
            }
            startSetting = diracStartSetting;
            if(log.IsDebugEnabled)
            {
                log.Debug("GetRealtimeSettings, StartSetting:");
                TraceSetting((MTBRTLaserModuleSetting)startSetting);
            }
            // for multiple rt-groups, the settings passed to AOTF must be grouped according to the argument laserModuleSetting
            // it is a list of LaserModuleSettings groups, while laserModuleSetting
            ArrayList resultingList = new ArrayList(laserModuleSettingsList.Count);
            
            int settingIndex = 0;
            for (int i = 0; i < laserModuleSettingsList.Count; i++)
            {
                IMTBRTLaserModuleSetting[] laserModuleSettings = (IMTBRTLaserModuleSetting[])laserModuleSettingsList[i];
                string[] realtimeSettings;
                MTBRTLaserModuleDiracSetting[] executableSettings = new MTBRTLaserModuleDiracSetting[laserModuleSettings.Length];
                for(int j = 0; j < laserModuleSettings.Length; j++)
                {
                    executableSettings[j] = allExecutableSettings[settingIndex];
                    settingIndex++;
                }
                // Each group is built as its own sequence, so its first step writes every used
                // channel in full.
                CreateRealTimeSettings(executableSettings, usedAOTFChannels, willChangePort, out realtimeSettings);
                resultingList.Add(realtimeSettings);
            }
            realtimeSettingsList = resultingList;
            return result;
        }

        /// <summary>
        /// Single-sequence form: one validation, one call to CreateRealTimeSettings, and the start
        /// setting is traced when debug is on.
        /// </summary>
        public override MTBRTValidationResult GetRealtimeSettings(IMTBRTLaserModuleSetting[] laserModuleSettings, out object startSetting, out string[] realtimeSettings)
        {
            startSetting = null;
            realtimeSettings = null;
            MTBRTLaserModuleDiracSetting diracStartSetting;
            MTBRTLaserModuleDiracSetting[] allExecutableSettings;
            SortedList<string, MTBRTCtrlAOTFChannelDirac> usedAOTFChannels;
            bool willChangePort;
            MTBRTValidationResult result = ValidateSettingsForRealTimeMode(laserModuleSettings, out diracStartSetting,
                out allExecutableSettings, out willChangePort, out usedAOTFChannels);
            
            if(result != MTBRTValidationResult.Valid)
            {
                return result;
            }
            startSetting = diracStartSetting;
            if(log.IsDebugEnabled)
            {
                log.Debug("GetRealtimeSettings, StartSetting:");
                TraceSetting((MTBRTLaserModuleSetting)startSetting);
            }
            CreateRealTimeSettings(allExecutableSettings, usedAOTFChannels, willChangePort, out realtimeSettings);
            return MTBRTValidationResult.Valid;
        }

        /// <summary>
        /// Applies a merged setting to the hardware in this order: close main shutter, close laser
        /// shutters, switch lasers, move mirror, execute AOTF, open laser shutters, open main
        /// shutter. After that it copies line states into m_CurrentSetting. Closing first and
        /// opening last keeps shutters shut while lasers, mirror and AOTF change. Any exception is
        /// logged and returns false, and steps done before it are not undone.
        /// </summary>
        protected override bool ExecuteSetting(MTBRTLaserModuleSetting targetSetting)
        {
            bool result = true;
            try
            {
                if(targetSetting.HasMainShutter)
                {
                    if(!targetSetting.MainShutter.IsOpen)
                    {
                        ((IMTBInternalShutter)m_MainShutter).Close(MTBCmdSetModes.MTBCmdSetNoWait);
                    }
                }
                for(int i = 0; i < targetSetting.LaserSettings.Count; i++)
                {
                    // Shutters are commanded with NoWait. WaitSettingSettled waits for them
                    // afterwards.
                    MTBRTLaserSetting newLaserSetting = targetSetting.LaserSettings.ElementAt(i).Value;
                    MTBRTCtrlLaser laser = (MTBRTCtrlLaser)m_Device.GetComponent(newLaserSetting.ID);
                    // close shutter if shutter open is false
                    if(newLaserSetting.HasShutter)
                    {
                        if(!newLaserSetting.ShutterIsOpen && !((IMTBInternalShutter)laser.LaserShutter).IsClosed)
                        {
                            ((IMTBInternalShutter)laser.LaserShutter).Close(MTBCmdSetModes.MTBCmdSetNoWait);
                        }
                    }
                }
                // on/off settings of lasers
                for(int i = 0; i < targetSetting.LaserSettings.Count; i++)
                {
                    MTBRTLaserSetting newLaserSetting = targetSetting.LaserSettings.ElementAt(i).Value;
                    MTBRTCtrlLaser laser = (MTBRTCtrlLaser)m_Device.GetComponent(newLaserSetting.ID);
                    // Only lasers that have a switch and differ from their reported state are
                    // switched.
                    if(newLaserSetting.HasOnOff)
                    {
                        // check of laserOnOff is included in order to detect unexpected errors in resync !
                        if(newLaserSetting.OnOff != laser.GetOnOff())
                        {
                            laser.InternalSetOnOff(newLaserSetting.OnOff);
                        }
                    }
                }
                // The mirror moves only when the requested position differs from the one read with
                // GetPosition(false). Without auto-blanking all AOTF lines are switched off before
                // the move.
                if((LaserMirror != null) && ((MTBRTLaserModuleDiracSetting)targetSetting).HasLaserMirror && (((MTBRTLaserModuleDiracSetting)targetSetting).LaserMirror.Position != m_LaserMirror.GetPosition(false)))
                {
                    if(!LaserMirror.IsAutoBlankingEnabled)
                    {
                        m_CtrlAOTFs[0].SwitchAllLinesOff();
                    }
                    m_LaserMirror.SetMirrorPosition((short)((MTBRTLaserModuleDiracSetting)targetSetting).LaserMirror.Position, MTBCmdSetModes.MTBCmdSetNoWait, -1);
                }
                // A failed AOTF execution makes the result false; the remaining steps still run.
                if (!m_CtrlAOTFs[0].Execute(targetSetting.AOTFSettings[0]))
                {
                    result = false;
                }
                for (int i = 0; i < targetSetting.LaserSettings.Count; i++)
                {
                    MTBRTLaserSetting newLaserSetting = targetSetting.LaserSettings.ElementAt(i).Value;
                    MTBRTCtrlLaser laser = (MTBRTCtrlLaser)m_Device.GetComponent(newLaserSetting.ID);
                    // open shutter
                    if (newLaserSetting.HasShutter)
                    {
                        if (newLaserSetting.ShutterIsOpen && !((IMTBInternalShutter)laser.LaserShutter).IsOpen)
                        {
                            ((IMTBInternalShutter)laser.LaserShutter).Open(MTBCmdSetModes.MTBCmdSetNoWait);
                        }
                    }
                }
                if(targetSetting.HasMainShutter)
                {
                    if(targetSetting.MainShutter.IsOpen)
                    {
                        ((IMTBInternalShutter)m_MainShutter).Open(MTBCmdSetModes.MTBCmdSetNoWait);
                    }
                }
                // Only line on/off and intensity of m_CurrentSetting are updated here, also when
                // the AOTF step returned false.
                foreach(KeyValuePair<string, MTBRTCtrlLaserLine> pair in m_CtrlLaserLines)
                {
                    m_CurrentSetting.LineSettings[pair.Key].OnOff = targetSetting.LineSettings[pair.Key].OnOff;
                    m_CurrentSetting.LineSettings[pair.Key].Intensity = targetSetting.LineSettings[pair.Key].Intensity;
                }
            }
            catch(Exception ex)
            {
                if(log.IsErrorEnabled)
                {
                    log.Error("MTBRTCtrlLaserModuleDirac, Exception while executing setting, error message = " + ex.Message, ex);
                }
                result = false;
            }
            return result;
        }
		
		/// <summary>
		/// Waits for what ExecuteSetting started, under one deadline of m_SyncTimeout milliseconds.
		/// The mirror comes first, then busy laser shutters, the main shutter, and finally the
		/// AOTF, each given the time left. Once the deadline has passed, pending shutters count as
		/// not ready and the AOTF is polled with 0 ms. Example: timeout 2000 ms, shutters took 1500
		/// → the AOTF gets about 500. It returns true only if every wait succeeded.
		/// </summary>
		protected override bool WaitSettingSettled(MTBRTLaserModuleSetting targetSetting)
		{
            DateTime start = DateTime.UtcNow;
            DateTime timeOut = start.AddMilliseconds(m_SyncTimeout);
            TimeSpan time = TimeSpan.FromMilliseconds(m_SyncTimeout);
            bool isReady = true;
            if(m_LaserMirror != null)
            {
                // The mirror is finished before the shutter waits. Its time counts against the
                // deadline, since timeOut was fixed at the start.
                m_LaserMirror.FinishSetPositionCmd(null);
            }
            // waiting for shutter can be necessary in second step switch on laser and open shutter
		    for (int i = 0; i < NumberOfLasers; i++)
			{
                if (((MTBRTCtrlLaser)Lasers[i]).HasShutter)
                {
                    IMTBRTLaserModuleShutter shutter = ((MTBRTCtrlLaser)Lasers[i]).LaserShutter;
                    if (((MTBCtrlBase)shutter).IsBusy)
                    {
                        time = timeOut.Subtract(DateTime.UtcNow);
                        if (time.TotalMilliseconds > 0)
                        {
                            isReady &= ((MTBCtrlBase)shutter).WaitReady((int)time.TotalMilliseconds);
                        }
                        else
                        {
                            isReady = false;
                        }
                    }
                }
			}
            if (HasMainShutter && ((MTBCtrlBase)m_MainShutter).IsBusy)
            {
                time = timeOut.Subtract(DateTime.UtcNow);
                if (time.TotalMilliseconds > 0)
                {
                    isReady &= ((MTBCtrlBase)m_MainShutter).WaitReady((int)time.TotalMilliseconds);
                }
                else
                {
                    isReady = false;
                }
            }
            time = timeOut.Subtract(DateTime.UtcNow);


            // if ok, wait For AOTF
            if(time.TotalMilliseconds > 0)
            {
                // If the monitor diode check ran (true), the AOTF is only polled with 0 ms.
                // Otherwise the time left is recomputed and given to the AOTF's own wait.
                if(WaitWithMonitorDiode(targetSetting, (int)time.TotalMilliseconds))
                {
                    isReady &= ((MTBCtrlBase)m_CtrlAOTFs[0]).WaitReady(0);
                }
                else
                {
                    time = timeOut.Subtract(DateTime.UtcNow);
                    isReady &= ((MTBCtrlBase)m_CtrlAOTFs[0]).WaitReady((int)time.TotalMilliseconds);
                }
            }
            else
            {
                // force switching !
                isReady &= ((MTBCtrlBase)m_CtrlAOTFs[0]).WaitReady(0);
            }

            DateTime stop = DateTime.UtcNow;
            if(log.IsDebugEnabled)
            {
                log.Debug("MTBRTCtrlLaserModule.WaitSettingSettled: isReady = " + isReady.ToString() + " Milliseconds = " + stop.Subtract(start).TotalMilliseconds.ToString());
                log.Debug("MTBRTCtrlLaserModule.WaitSettingSettled: RemainingLaserWarmUpTime = " + RemainingLaserWarmUpTime.TotalSeconds.ToString() + " seconds");
            }
            return isReady;
		}
        
        /// <summary>
        /// Waits for AOTF channel switching by polling the monitor diode. It returns false at once
        /// when blanking is off or at 0, no channel is on, MonitorChannelSwitching is off, the
        /// device is simulated, there is no diode, no lit channel has a switching time, or that
        /// time plus 1000 ms has passed. Otherwise it picks a transimpedance from the brightest
        /// line, polls until readings settle or the window ends, and returns true.
        /// </summary>
        protected bool WaitWithMonitorDiode(MTBRTLaserModuleSetting targetSetting, int Timeout)
        {
            MTBRTAOTFSetting aotfSetting = targetSetting.AOTFSettings[0];
            if(aotfSetting.OnOff == MTBOnOff.MTBOff || aotfSetting.Intensity == 0.0)
            {
                return false;
            }
            bool allLasersOff = true;
            for(int i = 0; i < AOTF.Channels.Count; i++)
            {
                if(aotfSetting.ChannelSettings[i].OnOff == MTBOnOff.MTBOn)
                {
                    allLasersOff = false;
                    break;
                }
            }
            if(allLasersOff)
            {
                return false;
            }
            // get effective maximum line settle time
            MTBRTCtrlDeviceCan29Dirac device = (MTBRTCtrlDeviceCan29Dirac)((MTBRTCtrlDeviceDirac)Device).Can29Device;
            MTBRTCtrlCan29StandAloneMonitorDiode monitorDiode = (MTBRTCtrlCan29StandAloneMonitorDiode)((MTBCtrlDevice)device).GetComponent("MTBLaserModuleMonitorDiode");
            if(!MonitorChannelSwitching.Enabled || ((MTBCtrlDevice)device).Simulated || (monitorDiode == null))
            {
                return false;
            }
            // The latest LineSwitchingSettledTime among lit channels is taken as the end of
            // switching. Polling stops no later than that time plus safetyWait.
            DateTime effectiveLineSwitchingTime = DateTime.MinValue;
            for(int i = 0; i < AOTF.Channels.Count; i++)
            {
                if(aotfSetting.ChannelSettings[i].OnOff == MTBOnOff.MTBOn)
                {
                    if(AOTF.Channels[i].LineSwitchingSettledTime.CompareTo(effectiveLineSwitchingTime) > 0)
                    {
                        effectiveLineSwitchingTime = AOTF.Channels[i].LineSwitchingSettledTime;
                    }
                }
            }
            if(effectiveLineSwitchingTime == DateTime.MinValue)
            {
                return false;
            }
            TimeSpan safetyWait = TimeSpan.FromMilliseconds(1000);
            DateTime waitForSwitchingTimeout = effectiveLineSwitchingTime.Add(safetyWait);
            DateTime now = DateTime.UtcNow;
            if (now.CompareTo(waitForSwitchingTimeout) > 0)
            {
                return false;
            }
            // get effective line intensity for AOTF, adjust according to master intensity !
            double effectiveIntensityAOTF = 0.0;
            double maximumLineIntensity = 0.0;
            // Only channels that can give light count: on, intensity above 0, a beam ID, and a
            // laser neither switched off nor behind a closed shutter. Both sums are scaled by the
            // blanking intensity as a percentage. Example: channels at 40 and 10 with blanking 50
            // → effective 25, maximum 20.
            for(int i = 0; i < aotfSetting.ChannelSettings.Count; i++)
            {
                MTBRTAOTFChannelSetting channelSetting = aotfSetting.ChannelSettings[i];
                if(channelSetting.OnOff == MTBOnOff.MTBOff || channelSetting.Intensity == 0.0)
                {
                    continue;
                }
                string beamID = channelSetting.BeamID;
                if(string.IsNullOrEmpty(beamID))
                {
                    continue;
                }
                string laserID = string.Empty;
                for(int j = 0; j < Lasers.Length; j++)
                {
                    if(Lasers[j].LaserBeams[0].ID == beamID)
                    {
                        laserID = Lasers[j].ID;
                        break;
                    }
                }
                if(targetSetting.LaserSettings[laserID].HasOnOff && targetSetting.LaserSettings[laserID].OnOff == MTBOnOff.MTBOff)
                {
                    continue;
                }
                if(targetSetting.LaserSettings[laserID].HasShutter && !targetSetting.LaserSettings[laserID].Shutter.IsOpen)
                {
                    continue;
                }
                effectiveIntensityAOTF += channelSetting.Intensity;
                if(channelSetting.Intensity > maximumLineIntensity)
                {
                    maximumLineIntensity = channelSetting.Intensity;
                }
            }
            effectiveIntensityAOTF = effectiveIntensityAOTF * aotfSetting.Intensity / 100.0;
            maximumLineIntensity = maximumLineIntensity * aotfSetting.Intensity / 100.0;
            // set transimpedanz for effective intensity in each channel
            // transimpedanz 4 == 30000 V/A
            // transimpedanz 3 == 1000 V/A
            // transimpedanz 2 == 50 V/A
            // resultierende Spannung
            // R5 = 0.10 Ohm, U = 3.3 V, I = 330 mA = ~100% Output
            // 
            // defense against monitorDiode saturation
            ((MTBCtrlBase)monitorDiode).StopMonitoring("LaserModule");
            int transImpedanz;
            // The brightest scaled line picks the range: up to 5 → 4, up to 20 → 3, above → 2. The
            // example maximum of 20 gives 3.
            if(maximumLineIntensity <= 5.0)
            {
                transImpedanz = 4;
            }
            else if(maximumLineIntensity <= 20.0)
            {
                transImpedanz = 3;
            }
            else
            {
                transImpedanz = 2;
            }
            monitorDiode.Transimpedanz = transImpedanz;
            // TOut runs from now to the switching time plus 1000 ms. The Stopwatch started next is
            // measured against it.
            TimeSpan TOut = waitForSwitchingTimeout.Subtract(now);
            // don't forget: clear beam path for safety !
            Stopwatch timer = Stopwatch.StartNew();
            log.Debug("WaitWithMonitorDiode: Start evaluating MonitorDiode after switching channels");
            SortedList<TimeSpan, int> monitorDiodeValues = new SortedList<TimeSpan, int>();
            int actValue = ((MTBCtrlContinual)monitorDiode).ReadPosition();
            log.Debug("WaitWithMonitorDiode: Value of MonitorDiode = " + actValue.ToString() + " Transimpedanz = " + transImpedanz.ToString());
            // A reading of 0 lowers the transimpedance one step at a time, down to 1, and reads
            // again, until a nonzero value arrives or TOut has passed.
            while(actValue == 0 && timer.Elapsed.CompareTo(TOut) < 0)
            {
                if(transImpedanz > 1)
                {
                    transImpedanz--;
                    monitorDiode.Transimpedanz = transImpedanz;
                }
                actValue = ((MTBCtrlContinual)monitorDiode).ReadPosition();
                log.Debug("WaitWithMonitorDiode: Value of MonitorDiode = " + actValue.ToString() + " Transimpedanz = " + transImpedanz.ToString());
            }
            // maximum and minimum track the kept readings. A reading of 1023 or more is not kept.
            // minimumLastItems is how many readings are needed before settling is judged.
            int maximum = 0;
            int minimum = 1023;
            int minimumLastItems = 10;
            if(actValue < 1023)
            {
                monitorDiodeValues.Add(timer.Elapsed, actValue);
                maximum = actValue;
                minimum = actValue;
            }
            // if settling is ok, there will be constant O while channels are switching, MTBAOTF takes about 35ms for full setup of channels, mostly LCTF control with Bessel functions, generating DAC etc..
            // therefore
            // a.) any '0' value before channels are switched can be treaten as errors using the safetyWait as an upper bound
            // b.) any stable '0' values after choannels are switched means:  wait must stop, but again using safetyWait as an upper bound
            // c.) irregularities of monitorDiode during last n runs while channels are switched will cause single overshots, so wait is stoppped if:
            //      |Max - Min| <= 5 && |value Difference to previous| < |Max-Min| && accumulated local Difference is at least twice as big as value Difference to previous !!

            // BUT: if neighbour lines (or lines with sidebands covering neighbour lines)
            // are close together there will be
            // 100
            // 100
            // 50
            // 110
            // therefore the limit of 5 must visually be determined !!
            // Note: max value is limited by the upper register track of CAN 29 (at Aug. 2011, 1023, 10 bit)
            int maxDelta = 5;
            // minimumLastItems have to be increasing while channels are switched, after switching only if settled !!
            log.Debug("WaitWithMonitorDiode: Value of MonitorDiode = " + actValue.ToString() + " Transimpedanz = " + transImpedanz.ToString());
            // Reaching TOut without settling ends the loop as well, and the method still returns
            // true.
            while(timer.Elapsed.CompareTo(TOut) < 0)
            {
                actValue = ((MTBCtrlContinual)monitorDiode).ReadPosition();
                log.Debug("WaitWithMonitorDiode: Value of MonitorDiode = " + actValue.ToString());
                // The same zero-reading step-down as before the loop, now inside each poll.
                while(actValue == 0 && timer.Elapsed.CompareTo(TOut) < 0)
                {
                    if(transImpedanz > 1)
                    {
                        transImpedanz--;
                        monitorDiode.Transimpedanz = transImpedanz;
                    }
                    actValue = ((MTBCtrlContinual)monitorDiode).ReadPosition();
                    log.Debug("WaitWithMonitorDiode: Value of MonitorDiode = " + actValue.ToString() + " Transimpedanz = " + transImpedanz.ToString());
                }
                // A reading at 1023 or above empties the history, so settling is only judged on an
                // unbroken run of readings below it.
                if(actValue < 1023)
                {
                    monitorDiodeValues.Add(timer.Elapsed, actValue);
                    if(actValue > maximum)
                    {
                        maximum = actValue;
                    }
                    if(actValue < minimum)
                    {
                        minimum = actValue;
                    }
                }
                else
                {
                    monitorDiodeValues.Clear();
                    maximum = 0;
                    minimum = 1023;
                }
                // Judged only once the switching time is reached, with at least 10 readings. First
                // exit: all readings within 5 and the latest strictly between minimum and maximum.
                // Second exit, over the last 10 readings: spread within 5, net change smaller than
                // the spread, and summed step changes at least twice the net change. Example: ten
                // readings between 100 and 103, first 101, last 100 → first exit fails (100 is the
                // minimum); second passes with spread 3, net change 1, step sum well above 2.
                if(DateTime.UtcNow.CompareTo(effectiveLineSwitchingTime) >= 0)
                {
                    if(monitorDiodeValues.Count >= minimumLastItems)
                    {
                       if( (Math.Abs(maximum - minimum) <= maxDelta) && (actValue != minimum) && (actValue != maximum))
                        {
                            // check if settled: maximum and minimum are the same, maximun and minimum are reached in last run
                            break;
                        }
                        else if(monitorDiodeValues.Count >= minimumLastItems)
                        {
                            // check for amount of overshots: actValueDifference < localDifferences && accumulated local differences are at least twice as big
                            int actValueDifference = actValue - monitorDiodeValues.ElementAt(monitorDiodeValues.Count - minimumLastItems).Value;
                            int actMaximum = actValue;
                            int actMinimum = actValue;
                            int totalLocalDifference = 0;
                            for(int i = monitorDiodeValues.Count - minimumLastItems; i < monitorDiodeValues.Count - 1; i++)
                            {
                                int elMonitorValue = monitorDiodeValues.ElementAt(i).Value;
                                if(elMonitorValue > actMaximum)
                                {
                                    actMaximum = elMonitorValue;
                                }
                                if(elMonitorValue < actMinimum)
                                {
                                    actMinimum = elMonitorValue;
                                }
                                totalLocalDifference += Math.Abs(monitorDiodeValues.ElementAt(i + 1).Value - elMonitorValue);
                            }
                            if( (Math.Abs(actMaximum - actMinimum) <= maxDelta) && 
                                (Math.Abs(actValueDifference) < Math.Abs(actMaximum - actMinimum)) &&
                                (totalLocalDifference >= (2 * Math.Abs(actValueDifference))))
                            {
                                break;
                            }
                        }
                    }
                }
            }
            log.Debug("WaitWithMonitorDiode: Finished evaluating MonitorDiode after switching channels");

            return true;
        }
		
		/// <summary>
		/// Forwards the settled status to the main shutter, each laser and its shutter, every line
		/// and the mirror. Only then is the module marked ready and m_SettledEvent set, so the
		/// event follows all component updates.
		/// </summary>
		public override void OnStatusSettled()
		{
            if(MainShutter != null)
            {
                ((MTBRTCtrlMainShutterDirac)MainShutter).OnStatusSettled();
            }
			for (int i = 0; i < NumberOfLasers; i++)
            {
                ((MTBRTCtrlLaserDirac)Lasers[i]).OnStatusSettled();
                if (((MTBRTCtrlLaserDirac)Lasers[i]).Shutter != null)
                {
                    ((MTBRTCtrlLaserShutterDirac)((MTBRTCtrlLaserDirac)Lasers[i]).Shutter).OnStatusSettled();
                }
            }
			for (int i = 0; i < m_CtrlLaserLines.Count; i++)
			{
				m_CtrlLaserLines.ElementAt(i).Value.OnStatusSettled();
			}
            if(LaserMirror != null)
            {
                LaserMirror.OnStatusSettled();
            }
			m_Device.UpdateComponentIsBusy(m_ID, BusyState.MTBReady);
			m_SettledEvent.Set();
		}

        /// <summary>
        /// Starts an interactive sequence. It precomputes the snapshots, stops the monitor diode's
        /// "LaserModule" monitoring, and queues the start setting modeless with timeout -1. The
        /// snapshots are stored only if queueing succeeded. Invalidated returns false, but
        /// PartiallyValidated still starts the sequence.
        /// </summary>
        protected override bool StartInteractiveSequenceCmd(IMTBRTLaserModuleSetting[] laserModuleSettings)
        {
            MTBRTLaserModuleDiracSetting startSetting;
            MTBRTLaserModuleDiracSetting[] executableSettings;
            if(ValidateSettingsForInteractiveSequence(laserModuleSettings, out startSetting, out executableSettings) == MTBRTValidationResult.Invalidated)
            {
                return false;
            }
            IMTBComponent monitorDiode = ((MTBCtrlDevice)(MTBRTCtrlDeviceCan29Dirac)((MTBRTCtrlDeviceDirac)m_Device).Can29Device).GetComponentFullConfig("MTBLaserModuleMonitorDiode");
            if(monitorDiode != null)
            {
                ((IMTBBase)monitorDiode).StopMonitoring("LaserModule");
            }
            bool queued = QueueCommand(startSetting, MTBCmdSetModes.MTBCmdSetModeless, -1);
            // Snapshots and index are published under SyncObject. A failed queue also clears any
            // sequence that was active before.
            lock (SyncObject)
            {
                if(queued)
                {
                    m_InteractiveSequence = executableSettings;
                    m_InteractiveSequenceIndex = 0;
                    return true;
                }
                else
                {
                    m_InteractiveSequence = null;
                }
                return false;
            }
            
        }

        /// <summary>
        /// Stops the monitor diode's "LaserModule" monitoring before the base class starts
        /// real-time mode.
        /// </summary>
        protected override bool StartRealtimeModeCmd(object startSetting)
        {
            IMTBComponent monitorDiode = ((MTBCtrlDevice)(MTBRTCtrlDeviceCan29Dirac)((MTBRTCtrlDeviceDirac)m_Device).Can29Device).GetComponentFullConfig("MTBLaserModuleMonitorDiode");
            if(monitorDiode != null)
            {
                ((IMTBBase)monitorDiode).StopMonitoring("LaserModule");
            }
            return base.StartRealtimeModeCmd(startSetting);
        }
		
		/// <summary>
		/// After base initialisation, binds the mirror and tells it which module owns it. Each
		/// port's MirrorPosition becomes MinPosition plus the index of the element whose component
		/// ID names that port. Example: MinPosition 1 and a port at element index 2 →
		/// MirrorPosition 3. Ports not named by any element are not touched.
		/// </summary>
		public override void Init()
		{
			if(log.IsDebugEnabled)
			{
				log.Debug("Init - MTBRTCtrlLaserModuleDirac");
			}
            base.Init();
            m_LaserMirror = (MTBRTCtrlLaserMirrorDirac)m_Device.GetComponentFullConfig("MTBDiracLaserMirror");
            if(m_LaserMirror != null)
            {
                m_LaserMirror.LaserModule = this;

                // to speed up GetDefaultMirrorDeflectionPosition()
                for(int i = 0; i < m_LaserMirror.GetElementCount(); i++)
                {
                    string id = null;
                    IMTBChangerElement element = m_LaserMirror.GetElement(i);
                    if (element.ElementType == "MTBComponentID")
                    {
                        id = ((IMTBComponentID)element).ComponentID;
                    }
                    if (id != null)
                    {
                        for (int j = 0; j < NumberOfLaserPorts; j++)
                        {
                            if (m_LaserPorts[j].ID == id)
                            {
                                ((MTBRTCtrlLaserPortDirac)m_LaserPorts[j]).MirrorPosition = m_LaserMirror.MinPosition + i;
                            }
                        }
                    }
                }
            }
		}
		
		/// <summary>
		/// Binds the laser configuration read from the Can29 device to the components. If the
		/// configuration has changed, before or after base.InitFromHardware, mirror, lasers, beams,
		/// ports and lines are flagged and false is returned. Otherwise configurations are sorted
		/// by wavelength and laser i takes the i-th: shutter by stair index, on/off switch by bit,
		/// beam data, AOTF line calibration. Each port line with that beam gets the AOTF line.
		/// Lasers beyond the configuration count, and port lines left without an AOTF line, are
		/// flagged as changed.
		/// </summary>
		public override bool InitFromHardware()
		{
            // first slowcontrol properties of laser module and it's aggregated components are queried: 
            // mainshutter, AOTF, LaserPorts, status of switches in MTBCtrlLaserDirac etc, but not for lasers and lines in ports !
            // switches are queried by MTBRTCtrlMainShutterDirac, MTBRTCtrlAOTFDirac and MTBRTCtrlLaserPortDirac, not by lasers !
            if(!ConfigurationHasChanged)
            {
                base.InitFromHardware();
            }
			// Checked again because base.InitFromHardware can itself leave ConfigurationHasChanged
			// set.
			if(ConfigurationHasChanged)
			{
                if(m_LaserMirror != null)
                {
                    ((MTBCtrlIdent)m_LaserMirror).ConfigurationHasChanged = true;
                }
				for (int i = 0; i < NumberOfLasers; i++)
				{
					((MTBCtrlIdent)((MTBRTCtrlLaserDirac)Lasers[i])).ConfigurationHasChanged = true;
					((MTBCtrlIdent)((MTBRTCtrlLaserBeamDirac)((MTBRTCtrlLaserDirac)Lasers[i]).LaserBeams[0])).ConfigurationHasChanged = true;
				}
				for (int i = 0; i < NumberOfLaserPorts; i++)
				{
					((MTBCtrlIdent)((MTBRTCtrlLaserPort)LaserPorts[i])).ConfigurationHasChanged = true;
					for (int j = 0; j < LaserPorts[i].NumberOfLaserLines; j++)
					{
						((MTBCtrlIdent)((MTBRTCtrlLaserLine)LaserPorts[i].LaserLines[j])).ConfigurationHasChanged = true;
					}
				}
				return false;
			}
            MTBRTCtrlDeviceCan29Dirac can29Device = (MTBRTCtrlDeviceCan29Dirac)((MTBRTCtrlDeviceDirac)m_Device).Can29Device;
            ArrayList availableConfigs = can29Device.GetAvailableLaserConfigurations();
            int configsCount = availableConfigs.Count;
            SortedList<uint, MTBRTDiracLaserConfigurationData> sortedByWaveLengthConfigs = new SortedList<uint, MTBRTDiracLaserConfigurationData>();
            for(int i = 0; i < availableConfigs.Count; i++)
            {
                MTBRTDiracLaserConfigurationData config = (MTBRTDiracLaserConfigurationData)availableConfigs[i];
                // Keyed by wavelength, so the SortedList orders them ascending, and two
                // configurations with the same wavelength make Add throw ArgumentException.
                // Example: wavelengths 600, 400, 500 → lasers 0, 1, 2 get 400, 500, 600.
                sortedByWaveLengthConfigs.Add((uint)config.LaserWavelength, config);
            }
            for(int i = 0; i < configsCount; i++)
            {
                MTBRTDiracLaserConfigurationData config = sortedByWaveLengthConfigs.ElementAt(i).Value;
                MTBRTCtrlLaserShutterDirac laserShutter = can29Device.GetLaserShutterByStairIndex(config.StairIndex);
                laserShutter.LaserModule = this;
                MTBRTCtrlLaserDirac laser = (MTBRTCtrlLaserDirac)Lasers[i];
                laser.InitFromLaserConfiguration(config);
                laser.LaserShutter = laserShutter;
                // The first on/off switch with a matching bit is linked. With no match, the laser
                // keeps whatever switch it had.
                for(int j = 0; j < LaserOnOffSwitches.Count; j++)
                {
                    // link on/off switch
                    if(config.LaserOnOffSwitchBit == ((MTBRTCtrlLaserOnOffSwitchDirac)LaserOnOffSwitches[j]).OnOffSwitchBit)
                    {
                        laser.OnOffSwitch = (MTBRTCtrlLaserOnOffSwitchDirac)LaserOnOffSwitches[j];
                        break;
                    }
                }
                MTBRTCtrlLaserBeamDirac beam = (MTBRTCtrlLaserBeamDirac)laser.LaserBeams[0];
                string beamID = ((MTBCtrlComponent)beam).ID;
                beam.InitFromLaserConfiguration(config);
                // line stays null when no AOTF line carries this beam. Port lines then get null
                // and are flagged in the loop after the configurations.
                MTBRTCtrlAOTFLaserLineDirac line = null;
                for(int j = 0; j < AOTF.LaserLines.Count; j++)
                {
                    if(AOTF.LaserLines[j].BeamID == beamID)
                    {
                        line = (MTBRTCtrlAOTFLaserLineDirac)AOTF.LaserLines[j];
                        line.InitFromCalibrationData(config.AOTFLaserCalibrationData);
                        line.SetDACCalibrationData(config.DACCalibrationData);
                        break;
                    }
                }
                for(int j = 0; j < NumberOfLaserPorts; j++)
                {
                    ((MTBRTCtrlLaserPort)LaserPorts[j]).AOTF = AOTF;
                    for(int k = 0; k < LaserPorts[j].NumberOfLaserLines; k++)
                    {
                        MTBRTCtrlLaserLine laserLine = (MTBRTCtrlLaserLine)LaserPorts[j].LaserLines[k];
                        if(laserLine.BeamID == beamID)
                        {
                            laserLine.AOTFLaserLine = line;
                            break;
                        }
                    }
                }
            }
            // Lasers and AOTF lines are matched by index here: AOTF line i is flagged together
            // with laser i.
            for(int i = configsCount; i < NumberOfLasers; i++)
            {
                // no lasers configured anymore, mark device as not initialized !
                ((MTBCtrlIdent)((MTBRTCtrlLaserDirac)Lasers[i])).ConfigurationHasChanged = true;
                ((MTBCtrlIdent)((MTBRTCtrlAOTFLaserLineDirac)AOTF.LaserLines[i])).ConfigurationHasChanged = true;
                ((MTBCtrlIdent)((MTBRTCtrlLaserBeamDirac)((MTBRTCtrlLaserDirac)Lasers[i]).LaserBeams[0])).ConfigurationHasChanged = true;
            }
            for(int i = 0; i < NumberOfLaserPorts; i++)
            {
                ((MTBRTCtrlLaserPort)LaserPorts[i]).AOTF = AOTF;
                for(int j = 0; j < LaserPorts[i].NumberOfLaserLines; j++)
                {
                    if(((MTBRTCtrlLaserLine)LaserPorts[i].LaserLines[j]).AOTFLaserLine == null)
                    {
                        // no lasers configured anymore, mark device as not initialized !
                        ((MTBCtrlIdent)((MTBRTCtrlLaserLine)LaserPorts[i].LaserLines[j])).ConfigurationHasChanged = true;
                    }
                }
            }
            ((MTBRTCtrlAOTFAttenuatorDirac)AOTF.Attenuator).SetDACCalibrationData(can29Device.GetRuntimeConfigurationData().AOTFDACCalibrationData);

			// The AOTF's own attenuator receives the runtime DAC calibration after all lines are
			// bound.
			return true;
		}
		
		/// <summary>
		/// Logging errors during dispose are swallowed. The finally block always drops the mirror
		/// and sequence references and calls base.Dispose.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			try
			{
				if(log.IsDebugEnabled)
				{
					log.Debug("Dispose - MTBRTCtrlLaserModuleDirac");
				}
			}
			catch
			{}
			finally
			{
                m_LaserMirror = null;
                m_InteractiveSequence = null;
				base.Dispose(disposing);
			}
		}
        #endregion
	
	}
}
