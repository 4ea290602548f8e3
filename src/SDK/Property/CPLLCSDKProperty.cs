using SOLNOTEC.SDK.Enumerators;

namespace SOLNOTEC.SDK.Property
{
    /// <summary>
    /// One configuration attribute: its value, and whether the last apply changed it.
    /// </summary>
    public class CPLLCSDKAttribute
    {
        public object Value { get; set; }
        public bool Changed { get; set; }
        public bool required { get; set; }
    }

    /// <summary>
    /// What a driver declares of itself: its licence, UI, prompts and defaults.
    /// </summary>
    public class CPLLCSDKDeviceSettings
    {
        public bool isTesting { get; set; }
        public bool isExtension { get; set; }
        public bool isDevice { get; set; }
        public bool hasActions { get; set; }
        public bool hasEvents { get; set; }
        public string licenseKey { get; set; } = string.Empty;
        public string licenseBundle { get; set; } = string.Empty;
        public string ui { get; set; } = string.Empty;
        public string uiTitle { get; set; } = string.Empty;
        public string iconOpen { get; set; } = string.Empty;
        public string iconClose { get; set; } = string.Empty;
        public CPLLCSDKCoverType coverType { get; set; }
        public bool promptScreen { get; set; }
        public bool promptPin { get; set; }
        public bool promptTileOnly { get; set; }
        public bool promptClick { get; set; }
        public bool promptFields { get; set; }
        public bool promptAuto { get; set; }
        public bool promptFeedback { get; set; }
        public bool promptPolling { get; set; }
        public bool promptIcons { get; set; }
        public bool defClick { get; set; }
        public bool defFeedback { get; set; }
        public bool defHome { get; set; }
        public bool defRoom { get; set; }
        public bool defTileOnly { get; set; }

        public bool hasUi
        {
            get { return !string.IsNullOrEmpty(ui); }
        }
    }
}
