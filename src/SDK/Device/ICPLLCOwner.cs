/*
 * The entity that a device object shows its state on: the paired extension with its settings.
 */
using SOLNOTEC.SDK.Platform;

namespace SOLNOTEC.SDK.Device
{
    public interface ICPLLCOwner
    {
        CPLLCSDKSettings Settings { get; }

        void SetProperty(string name, object value);

        void RaiseEvent(string name);
    }
}
