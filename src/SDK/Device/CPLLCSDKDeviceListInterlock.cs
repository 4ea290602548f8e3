/*
 * Makes a button-list device whose list is an interlock list, then exposes that list's current
 * item and mode by casting the inherited _list field.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceListInterlock:CPLLCSDKDeviceButtonList

    {
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTECListButtonsDevice device,string item, int number = 10) : base(owner, device, item, number)
        {
        }

        protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke($"[SDK] New List Interlock {Device.Name} Item:{item} Number:{number}");
            // Returning the interlock type here lets the Current and setMode casts below succeed.
            return new CPLLCSDKExtensionUIListInterlock(Owner, Config.coverType, 100, item, number);
        }

        /// <summary>
        /// Current item
        /// </summary>
        public string Current => (_list as CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty;

        /// <summary>
        /// Logs the mode, then forwards it only when _list is an interlock list; otherwise nothing
        /// is set.
        /// </summary>
        public void setMode(string mode)
        {
            onConsole?.Invoke($"[SDK] New List Interlock {Device.Name} Mode:{mode}");
            (_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }
    }
}
