/*
 * Base for a device part that shows buttons: it stores the owner and device, then builds its list
 * through the overridable newList.
 */
using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.Property;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// A device part that shows a list of buttons; newList decides which kind of list.
    /// </summary>
    public class CPLLCSDKDeviceButtonList
    {
        public Action<string> onConsole;

        protected readonly ICPLLCOwner Owner;
        protected readonly SOLNOTECListButtonsDevice Device;
        protected readonly CPLLCSDKExtensionUIButtonList _list;

        public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number)
        {
            Owner = owner;
            Device = device;
            // newList runs inside this constructor, before any subclass constructor body, so an
            // override can use Owner and Device but not fields the subclass sets itself.
            _list = newList(item, number);
        }

        protected CPLLCSDKDeviceSettings Config
        {
            get { return Owner.Settings; }
        }

        protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            return new CPLLCSDKExtensionUIButtonList(Owner, Config.coverType, 100, item, number);
        }
    }
}
