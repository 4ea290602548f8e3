using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel;
using SOLNOTEC.SDK.Base;
using SOLNOTEC.SDK.Property;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// What a device part needs of the extension that owns it.
    /// </summary>
    public interface ICPLLCOwner
    {
        CPLLCSDKNode nd { get; }
        CPLLCSDKDeviceSettings Settings { get; }
        DriverEntity Entity { get; }
        bool isLicensed { get; }
        bool hasPropertiesUI { get; }
        Dictionary<string, string> eDict { get; }
        void update();
        void onInitialize();
    }
}
