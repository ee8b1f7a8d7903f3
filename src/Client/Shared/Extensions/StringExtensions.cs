using System.Security;

using Shared.Debug;

namespace Shared.Extensions
{
    public static class StringExtensions
    {
        public static SecureString ToSecureString(this string value)
        {
            var secureString = new SecureString();
            if (value == null) return secureString;

            foreach (var c in value)
            {
                secureString.AppendChar(c);
            }

            return secureString;
        }

        /// <summary>Parses a log level name (case-insensitive), e.g. "debug".</summary>
        public static LogLevel ToLogLevel(this string value)
        {
            if (Enum.TryParse<LogLevel>(value?.Trim(), true, out var logLevel) && Enum.IsDefined(logLevel))
                return logLevel;

            throw new ArgumentException($"Invalid log level '{value}'. Valid values: {string.Join(", ", Enum.GetNames<LogLevel>())}.");
        }

        /// <summary>True if one of the DNS suffixes equals the trusted DNS suffix (case-insensitive, trailing dot ignored).</summary>
        public static bool ContainsMatchingDnsSuffix(this IEnumerable<string> dnsSuffixes, string trustedDnsSuffix, bool logWhatYouFind)
        {
            var suffixes = dnsSuffixes?.ToList() ?? new List<string>();
            if (logWhatYouFind)
                Log.Info($"DNS suffixes found: [{string.Join(", ", suffixes)}], trusted DNS suffix: '{trustedDnsSuffix}'");

            if (string.IsNullOrWhiteSpace(trustedDnsSuffix)) return false;

            var trusted = trustedDnsSuffix.Trim().TrimEnd('.');
            return suffixes.Any(suffix => suffix != null && string.Equals(suffix.Trim().TrimEnd('.'), trusted, StringComparison.OrdinalIgnoreCase));
        }
    }
}
