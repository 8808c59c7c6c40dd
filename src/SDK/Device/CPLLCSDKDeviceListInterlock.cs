/*
 * Builds an interlocking UI list for the owner's cover type in place of the base button list, then
 * reads its selection and switches its mode. Current and setMode both cast the stored list back to
 * the interlock type, so they only act on a list that newList produced.
 */
namespace SOLNOTEC.SDK.Device
{
    using SOLNOTEC.BaseClass;
    using SOLNOTEC.SDK.Extension;

    /// <summary>
    /// The CPLLCSDKDeviceListInterlock class represents a button list whose entries interlock,
    /// built for the cover type of its owner
    /// </summary>
    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
    {
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10) : base(owner, device, item, number)
        {
        }

        protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke($"CPLLCSDKDeviceListInterlock:  ioID:  {listDevice().Name}, position1ReportGroup:  {item}, positionButtonCount1: {number}");

            return new CPLLCSDKExtensionUIListInterlock(iOwner(), ownerSettings().coverType, 100, item, number);
        }

        public string Current
        {
            get
            {
                // Returns an empty string rather than null when the stored list is not an
                // interlock list or has no current entry.
                return (_list as CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty;
            }
        }

        /// <summary>
        /// Only logs when the stored list is not an interlock list.
        /// </summary>
        public void setMode(string mode)
        {
            onConsole?.Invoke("CPLLCSDKDeviceListItem:  ioID:  " + listDevice().Name + ", setMode(mode): " + mode);

            (_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }
    }
}
