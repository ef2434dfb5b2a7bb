// Stand-in for the microscope-control host framework's public API (ZENLELIO.MTB.Api): the enums
// and interfaces that the Dirac plug-in in src/ uses. Not the real host; only what src/ calls.
using ZENLELIO.MTB.MicControl;

namespace ZENLELIO.MTB.Api
{
    public enum MTBOnOff { MTBOff = 0, MTBOn = 1, Off = MTBOff, On = MTBOn }

    [System.Flags]
    public enum MTBCmdSetModes { MTBCmdSetModeless = 0, Synchronous = 1, MTBCmdSetNoWait = 2 }

    /// <summary>eOff, BusyIdle and MTBReady all mean "not busy".</summary>
    public enum BusyState { eOff = 0, BusyIdle = eOff, MTBReady = eOff, MTBBusy = 1 }

    /// <summary>Combined with &amp;: Invalidated absorbs, PartiallyValidated is a subset of FullyValidated.</summary>
    public enum MTBRTValidationResult { Invalidated = 0, PartiallyValidated = 1, FullyValidated = 3, Valid = FullyValidated }

    [System.Flags]
    public enum MTBRTLaserShutterClosingCondition
    {
        MTBRTLaserAndLaserModuleIndependent = 0,
        MTBRTLaserShutterClosedAfterLaserOff = 1,
        MTBRTLaserShutterClosedWhenLineIntens0 = 2,
        MTBRTLaserShutterClosedAfterMTBShutdown = 4
    }

    /// <summary>Access rights of a component; RCU routes shutter moves through the laser module.</summary>
    [System.Flags]
    public enum MTBComponentAccessibilities { None = 0, Read = 1, Control = 2, ControlMask = Control, RCU = 4 }

    /// <summary>Access rights of a device.</summary>
    [System.Flags]
    public enum MTBAccessibility { None = 0, Read = 1, EditConfiguration = 2, EditRunConfig = 4 }

    public enum MTBExceptionCode { XmlDoesNotMatchXsd, BadConfigFile, fileerrInvalidEntry }

    public enum MTBRTAttenuationCapability { FixedGainOnly }

    public enum MTBAOTFControlMode { None, Yag }

    public enum MTBSimEvent { OnClosingSimEvent }

    public interface IMTBBase
    {
        void StopMonitoring(string clientName);
    }

    public interface IMTBComponent : IMTBBase
    {
        string ID { get; }
        bool ConfigurationHasChanged { get; }
    }

    public interface IMTBDevice
    {
    }

    public interface IMTBSimDevice
    {
        void OnSimEvent(MTBSimEvent simEvent);
    }

    public interface IMTBChangerElement
    {
        string ElementType { get; }
        int Position { get; }
    }

    public interface IMTBComponentID
    {
        string ComponentID { get; }
    }

    public interface IMTBRTLaserLine
    {
        string ID { get; }
        string BeamID { get; }
        string LaserID { get; }
    }

    /// <summary>A sparse request: each line may carry an on/off, an intensity, or both.</summary>
    public interface IMTBRTLaserModuleSetting
    {
        void InitFromXmlString(string xml);
        string GetXmlString();
        string[] GetLineIDs();
        bool GetLineOnOff(string lineID, out MTBOnOff onOff);
        bool GetLineIntensity(string lineID, out double intensity);
        void SetLineOnOff(string lineID, MTBOnOff onOff);
        void SetLineIntensity(string lineID, double intensity);
        void Reset(string[] lineIDs);
    }

    public interface IMTBRTLaserModuleComponent
    {
        MTBRTCtrlLaserModule LaserModule { get; set; }
        void Uninitialize();
    }

    public interface IMTBInternalShutter
    {
        bool IsOpen { get; }
        bool IsClosed { get; }
        bool Open(MTBCmdSetModes mode);
        bool Close(MTBCmdSetModes mode);
    }

    public interface IMTBRTLaserModuleShutter : IMTBRTLaserModuleComponent, IMTBInternalShutter
    {
        MTBRTLaserShutterSetting CreateDefaultSetting();
        MTBRTLaserShutterSetting CreateCurrentSetting(bool forceRead);
        void ResyncSetting(MTBRTLaserShutterSetting setting, bool forceRead);
    }
}
