/*
 * UI lists of buttons: a report group of a number of buttons, and the interlocked kind in which
 * one entry at a time is current.
 */
using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKExtensionUIButtonList
    {
        protected readonly ICPLLCOwner owner;

        public CPLLCSDKExtensionUIButtonList(ICPLLCOwner owner, string item, int number)
        {
            this.owner = owner;
            Item = item;
            Count = number;
        }

        public string Item { get; }

        public int Count { get; }
    }

    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        public CPLLCSDKExtensionUIListInterlock(ICPLLCOwner owner, string coverType, int join, string item, int number) : base(owner, item, number)
        {
            CoverType = coverType;
            Join = join;
        }

        public string CoverType { get; }

        public int Join { get; }

        public string Current { get; private set; }

        /// <summary>Makes mode the one current entry and shows it on the owner.</summary>
        public void setMode(string mode)
        {
            Current = mode;
            owner.SetProperty(Item, mode);
        }
    }
}
