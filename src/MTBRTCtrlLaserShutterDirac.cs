/*
 * Controls one laser line shutter of a Dirac laser module, built on
 * MTBRTCtrlLaserShutterKoppelmodul. When the owning LaserModule's Accessibility includes the RCU
 * flag, every SetPosition overload goes through LaserModule.SetShutterState instead of the base
 * move. Each change of settled position is reported back to the module once. IsOpen and IsClosed
 * feed the setting objects, and LaserModule is assigned from outside and cleared by Uninitialize.
 */
using System;
using ZENLELIO.MTB.Api;
using CZCANSRVLib;

namespace ZENLELIO.MTB.MicControl
{
   public class MTBRTCtrlLaserShutterDirac : MTBRTCtrlLaserShutterKoppelmodul,
                                             IMTBRTLaserModuleShutter
   {
      public MTBRTCtrlLaserShutterDirac(MTBCtrlDevice device)
         : base(device)
      {
      }

      /// <summary>
      /// Order matters: OnPositionSettled compares against the old m_SettledPosition, so updating
      /// that field first would suppress the notification. Only afterwards are the settled event
      /// signalled and busy cleared.
      /// </summary>
      public void OnStatusSettled()
      {
         OnPositionSettled(m_Position);
         m_SettledPosition = m_Position;
         m_SettledEvent.Set();
         m_Device.UpdateComponentIsBusy(ID, BusyState.eOff);
      }

      #region IMTBRTLaserModuleShutter Members

      public virtual bool IsOpen
      {
         get
         {
            // With m_TargetPosition at Int32.MinValue the current Position decides; otherwise only
            // the target counts. A pending OpenPosition target therefore reads as open before the
            // move finishes.
            return ((m_TargetPosition == Int32.MinValue && Position == OpenPosition) ||
                    (m_TargetPosition == OpenPosition)) ? true : false;
         }
      }

      public virtual bool IsClosed
      {
         get
         {
            return ((m_TargetPosition == Int32.MinValue && Position == ClosedPosition) ||
                    (m_TargetPosition == ClosedPosition)) ? true : false;
         }
      }

      public bool Open(MTBCmdSetModes mode)
      {
         // On failure, ForceUpdateSettled runs before returning false. The -1 is the same timeout
         // value the SetPosition overloads without a timeout pass on.
         if (!SetPositionCmd(OpenPosition, mode, -1))
         {
            ForceUpdateSettled();
            return false;
         }
         return true;
      }

      public bool Close(MTBCmdSetModes mode)
      {
         if (!SetPositionCmd(ClosedPosition, mode, -1))
         {
            ForceUpdateSettled();
            return false;
         }
         return true;
      }

      #endregion

      /// <summary>
      /// Repeated settles at the same position are dropped, so the module hears about each change
      /// once, together with whether the shutter is now open.
      /// </summary>
      public override void OnPositionSettled(int position)
      {
         // Call OnPositionSettled only when new position
         if (position != m_SettledPosition)
         {
            base.OnPositionSettled(position);
            if (LaserModule != null)
            {
               LaserModule.OnShutterPositionSettled(ID, position == OpenPosition);               
            }
         }
      }

      public override bool SetPosition(short position, MTBCmdSetModes mode, int timeout)
      {
         // LaserModule must be set before any SetPosition overload is called. With RCU access the
         // module sets the shutter state, and any position other than OpenPosition is sent as
         // closed.
         if ((LaserModule.Accessibility & MTBRTCtrlAccessibility.RCU) != 0)
         {
            return LaserModule.SetShutterState(this, String.Empty, (position == OpenPosition), mode, timeout);
         }
         return base.SetPosition(position, mode, timeout);         
      }

      public override bool SetPosition(short position, MTBCmdSetModes mode)
      {
         if ((LaserModule.Accessibility & MTBRTCtrlAccessibility.RCU) != 0)
         {
            return LaserModule.SetShutterState(this, String.Empty, (position == OpenPosition), mode, -1);
         }
         return base.SetPosition(position, mode);
      }

      // Clientname: Application used as the client
      public override bool  SetPosition(string clientID, short position, MTBCmdSetModes mode, int timeout)
      {
         if ((LaserModule.Accessibility & MTBRTCtrlAccessibility.RCU) != 0)
         {
            return LaserModule.SetShutterState(this, clientID, (position == OpenPosition), mode, timeout);
         }
         return base.SetPosition(clientID, position, mode, timeout);
      }

      public override bool SetPosition(string clientID, short position, MTBCmdSetModes mode)
      {
         if ((LaserModule.Accessibility & MTBRTCtrlAccessibility.RCU) != 0)
         {
            return LaserModule.SetShutterState(this, clientID, (position == OpenPosition), mode, -1);
         }
         return base.SetPosition(clientID, position, mode);
      }

      #region IMTBRTLaserModuleShutter (Before IMTBRTLaserModuleComponent derivation

      // Create our own settings
      public virtual MTBRTLaserShutterSetting CreateDefaultSetting()
      {
         // A line shutter's default setting is closed.
         return new MTBRTLaserShutterSetting(ID) { IsOpen = false };
      }


      public virtual MTBRTLaserShutterSetting CreateCurrentSetting(bool forceRead)
      {
         MTBRTLaserShutterSetting setting = CreateDefaultSetting();
         ResyncSetting(setting, forceRead);
         return setting;
      }

      /// <summary>
      /// Copies only IsOpen; forceRead is not used here.
      /// </summary>
      public virtual void ResyncSetting(MTBRTLaserShutterSetting setting, bool forceRead)
      {
         setting.IsOpen = IsOpen;
      }

      #endregion

      #region Implementation of IMTBRTLaserModuleComponent

      public MTBRTCtrlLaserModule LaserModule { get; set; }

      /// <summary>
      /// Logging sits inside try so that any error there still reaches the finally block that
      /// detaches LaserModule.
      /// </summary>
      public virtual void Uninitialize()
      {
         try
         {
            #region Debug trace
            if (log.IsDebugEnabled)
            {
               log.Debug("Uninitialize - MTBRTCtrLaserShutterDirac");
            }
            #endregion
         }
         catch
         {
         }
         finally
         {
            LaserModule = null;
         }
      }

      #endregion

      private static readonly log4net.ILog log =
         log4net.LogManager.GetLogger
          (System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
   }
}
