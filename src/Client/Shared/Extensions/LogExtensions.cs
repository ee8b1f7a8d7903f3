using System.Runtime.CompilerServices;

namespace Shared.Extensions
{
    public static class LogExtensions
    {
        /// <summary>Prefixes a log message with the name of the logging object and the calling member.</summary>
        public static string CreateCallerLog(this string name, string message, [CallerMemberName] string caller = "")
        {
            return $"{name}.{caller}: {message}";
        }
    }
}
