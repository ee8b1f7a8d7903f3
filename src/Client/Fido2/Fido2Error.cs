using System.Runtime.InteropServices;

namespace Shared.FIDO2;

/// <summary>
/// Error out-parameter of the native shim_fido2_register/shim_fido2_authenticate calls.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct Fido2Error
{
    public Fido2ErrorCode Code;

    public Fido2Error(Fido2ErrorCode code)
    {
        Code = code;
    }
}
