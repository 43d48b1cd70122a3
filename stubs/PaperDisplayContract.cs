// Stand-in for the host SDK's paper display contract, which cannot be had here: its names and the
// types its requests and responses carry.
using System.Collections.Generic;

namespace Evritra.Modern.Contracts.PaperDisplay
{
    public class PaperDisplayContractConstants
    {
        public static readonly PaperDisplayContractConstants Get = new PaperDisplayContractConstants();

        public readonly string ContractName = "PaperDisplay";
        public readonly string ContractVersion = "1.0";

        public readonly string CommandGetCapability = "GetCapability";
        public readonly string CommandGetAutoPaperDisplay = "GetAutoPaperDisplay";
        public readonly string CommandGetPaperDisplaySettings = "GetPaperDisplaySettings";
        public readonly string CommandGetPaperDisplaySettingsOnSystemChange = "GetPaperDisplaySettingsOnSystemChange";
        public readonly string CommandSetPaperDisplaySettings = "SetPaperDisplaySettings";
        public readonly string CommandResetManualPaperDisplay = "ResetManualPaperDisplay";

        public readonly string ValSupported = "Supported";
        public readonly string ValAutoMode = "AutoMode";
        public readonly string ValManualMode = "ManualMode";
        public readonly string ValAutoPreferred = "AutoPreferred";
        public readonly string ValManualCT = "ManualCT";
        public readonly string ValIntermediateDuration = "IntermediateDuration";

        public readonly string DataTypeCommonResponse = "CommonResponse";
        public readonly string DataTypeCapabilityResponse = "CapabilityResponse";
        public readonly string DataTypePaperDisplayResponse = "PaperDisplaySettingsResponse";
    }

    public class Setting
    {
        public string key { get; set; }
        public string value { get; set; }
        public string errorCode { get; set; }
        public string enabled { get; set; }
    }

    public class SettingList
    {
        public List<Setting> Items { get; set; } = new List<Setting>();
    }

    public class Capability
    {
        public string key { get; set; }
        public string value { get; set; }
    }

    public class CapabilityList
    {
        public List<Capability> Items { get; set; } = new List<Capability>();
    }

    public class CapabilityResponse
    {
        public CapabilityList List { get; set; }
    }

    public class CommonResponse
    {
        public string ErrorCode { get; set; }
    }

    /// <summary>
    /// ManualList keys are manual mode numbers, its values their colour temperatures.
    /// </summary>
    public class PaperDisplaySettingsRequest
    {
        public SettingList SettingList { get; set; }
        public SettingList ManualList { get; set; }
    }

    public class PaperDisplaySettingsResponse
    {
        public SettingList SettingList { get; set; }
        public SettingList ManualList { get; set; }
    }

    public enum OnOffEnum { OnCT, OffCT }

    public enum ErrorType { NoError, Failed, InvalidValue }
}
