using System.Runtime.InteropServices;

namespace Shared.Vpn
{
    /// <summary>
    /// Error filled in by the native shim (C layout: int32 code; int32 sslError; char message[256]).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct VpnDriverError
    {
        private int _code;

        private int _sslError;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        private string _message;

        public VpnErrorCode VpnErrorCode
        {
            get => (VpnErrorCode)_code;
            set => _code = (int)value;
        }

        public string ToLogString()
        {
            return $"Error code '{VpnErrorCode}' ({_code}), SSL error {_sslError}, message '{_message}'.";
        }
    }
}
