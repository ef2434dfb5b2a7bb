/*
 * Controls the main shutter of a Dirac laser module, built on MTBRTCtrlMainShutterKoppelmodul with
 * the same module routing as the per-line shutter. When the owning LaserModule's Accessibility
 * includes RCU, each SetPosition overload asks LaserModule.SetShutterState to open or close it;
 * otherwise the base class moves it. Position changes reach the module through
 * OnMainShutterPositionSettled, which takes no shutter ID. Unlike a line shutter, its default
 * setting is open.
 */
using System;
using ZENLELIO.MTB.Api;
using CZCANSRVLib;

namespace ZENLELIO.MTB.MicControl
{
   public class MTBRTCtrlMainShutterDirac : MTBRTCtrlMainShutterKoppelmodul,
                                             IMTBRTLaserModuleShutter
   {
      public MTBRTCtrlMainShutterDirac(MTBCtrlDevice device)
         : base(device)
      {
      }

      /// <summary>
      /// Must call OnPositionSettled before updating m_SettledPosition, because the override
      /// compares against the previous value and would otherwise skip the report.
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
            // A pending target decides the answer; only when m_TargetPosition is Int32.MinValue
            // does the current Position count.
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
         // If SetPositionCmd fails, ForceUpdateSettled runs before false is returned, with the
         // same -1 timeout used elsewhere.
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
      /// Duplicate settles at the same position are filtered out, so the module gets one
      /// open/closed report per change.
      /// </summary>
      public override void OnPositionSettled(int position)
      {
         // Call OnPositionSettled only when new position
         if (position != m_SettledPosition)
         {
            base.OnPositionSettled(position);
            if (LaserModule != null)
            {
               LaserModule.OnMainShutterPositionSettled(position == OpenPosition);
            }
         }
      }

      public override bool SetPosition(short position, MTBCmdSetModes mode, int timeout)
      {
         // Requires LaserModule to be assigned. Under RCU access the module handles the request,
         // and any position other than OpenPosition is sent as a close.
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
      public override bool SetPosition(string clientID, short position, MTBCmdSetModes mode, int timeout)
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
         // The main shutter's default setting is open, the opposite of a line shutter.
         return new MTBRTLaserShutterSetting(ID) { IsOpen = true };
      }


      public virtual MTBRTLaserShutterSetting CreateCurrentSetting(bool forceRead)
      {
         MTBRTLaserShutterSetting setting = CreateDefaultSetting();
         ResyncSetting(setting, forceRead);
         return setting;
      }

      /// <summary>
      /// Copies only the live IsOpen state; forceRead is ignored.
      /// </summary>
      public virtual void ResyncSetting(MTBRTLaserShutterSetting setting, bool forceRead)
      {
         setting.IsOpen = IsOpen;
      }

      #endregion

      #region Implementation of IMTBRTLaserModuleComponent

      public MTBRTCtrlLaserModule LaserModule { get; set; }

      /// <summary>
      /// Logging is wrapped so that any error in it cannot skip the finally block, which always
      /// detaches LaserModule.
      /// </summary>
      public virtual void Uninitialize()
      {
         try
         {
            #region Debug trace
            if (log.IsDebugEnabled)
            {
               log.Debug("Uninitialize - MTBRTCtrlMainShutterDirac");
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
