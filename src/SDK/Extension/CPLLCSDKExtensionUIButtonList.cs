using SOLNOTEC.SDK.Enumerators;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// A list of buttons declared to the host as actions named item_1 .. item_number.
    /// </summary>
    public class CPLLCSDKExtensionUIButtonList
    {
        protected readonly ICPLLCOwner Owner;
        protected readonly string Item;

        public CPLLCSDKExtensionUIButtonList(ICPLLCOwner owner, CPLLCSDKCoverType coverType, int maximum, string item, int number)
        {
            Owner = owner;
            Item = item;
            for (int i = 1; i <= number; i++)
                owner.Entity.DeclareAction(item + "_" + i);
        }
    }

    /// <summary>
    /// A button list where one item at a time is current, published under the item name.
    /// </summary>
    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        public CPLLCSDKExtensionUIListInterlock(ICPLLCOwner owner, CPLLCSDKCoverType coverType, int maximum, string item, int number)
            : base(owner, coverType, maximum, item, number)
        {
        }

        public string Current { get; private set; } = string.Empty;

        public void setMode(string mode)
        {
            Current = mode ?? string.Empty;
            Owner.Entity.PublishProperty(Item, Current);
        }
    }
}
