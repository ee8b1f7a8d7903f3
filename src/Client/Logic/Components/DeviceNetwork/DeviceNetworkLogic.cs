/*
 * Watches the device's network and decides whether the client should suspend while it is on a
 * trusted network. Initialize records the current set of usable adapter addresses and subscribes
 * to address changes, and each change resets the check timer. ProcessAsync is called repeatedly
 * with the current time and works only when that timer is due. It compares fresh addresses with
 * the stored set and raises OnIpAddressChange when they differ. It then looks for the trusted DNS
 * suffix from the authorization data and raises OnSuspendAsync or OnResume when the trusted state
 * flips.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.DeviceNetwork;

public class DeviceNetworkLogic : IDeviceNetworkLogic
{
    private readonly ITokenProvider _tokenProvider;
    private readonly SiteStatusProvider _siteStatusProvider;
    private readonly ISystemInformationProvider _systemInformationProvider;

    private readonly RetryTimer _checkDeviceNetworkRetryTimer;

    /// <summary>
    /// True from the moment this class has raised OnSuspendAsync until it raises OnResume; this is
    /// separate from the site-wide suspended flag.
    /// </summary>
    private bool _suspended;
    /// <summary>
    /// Pairs of lowercased adapter description and address text. The field is null until Initialize
    /// runs, so ProcessAsync must not be called before it.
    /// </summary>
    private HashSet<(string NetworkDetails, string Ip)> _adapterIps;
    /// <summary>
    /// Static, so every instance shares it: it holds the last DNS-check error text, so each
    /// distinct message is warned about once and its repeats go to debug level.
    /// </summary>
    private static string _loggedErrorMessage;
    private const int NetworkCheckFrequency = 30;
    private NetworkChangeSubscription _networkChangeSubscription;

    public DeviceNetworkLogic(ITokenProvider tokenProvider, SiteStatusProvider siteStatusProvider, ISystemInformationProvider systemInformationProvider)
    {
        _tokenProvider = tokenProvider;
        _siteStatusProvider = siteStatusProvider;
        _systemInformationProvider = systemInformationProvider;
        _checkDeviceNetworkRetryTimer = new RetryTimer((TimePassed)NetworkCheckFrequency, RetryTimer.Behavior.Inactive);
    }

    public event Func<Task> OnSuspendAsync;

    public event Resume OnResume;

    public event IpAddressChange OnIpAddressChange;

    public void Initialize()
    {
        Log.Debug("Getting initial network info.");
        _adapterIps = GetValidAdapterIps();
        Log.Info($"Initial network: {string.Join(", ", _adapterIps)}");
        _networkChangeSubscription = new NetworkChangeSubscription(ResetTimer);
    }

    /// <summary>
    /// Collects the usable addresses of adapters that are up. Any exception is logged and yields an
    /// empty set, which ProcessAsync treats as no reading.
    /// </summary>
    private HashSet<(string NetworkDetails, string Ip)> GetValidAdapterIps()
    {
        try
        {
            HashSet<(string NetworkDetails, string Ip)> set = new HashSet<(string NetworkDetails, string Ip)>();
            IEnumerable<NetworkInterface> filteredNetworkInterfaces = _systemInformationProvider.GetFilteredNetworkInterfaces();
            foreach (NetworkInterface networkInterface in filteredNetworkInterfaces)
            {
                Log.Debug("Checking adapter " + networkInterface.Name + ".");
                string networkDetails = networkInterface.Description.ToLower();
                if (networkInterface.OperationalStatus != OperationalStatus.Up)
                {
                    Log.Debug("Adapter " + networkInterface.Name + " is ignored.");
                    continue;
                }
                UnicastIPAddressInformationCollection unicastAddresses = networkInterface.GetIPProperties().UnicastAddresses;
                foreach (UnicastIPAddressInformation unicastAddress in unicastAddresses)
                {
                    Log.Debug($"Processing address {unicastAddress.Address} for adapter {networkInterface.Name}.");
                    byte[] addressBytes = unicastAddress.Address.GetAddressBytes();
                    string ip = unicastAddress.Address.ToString();
                    if (unicastAddress.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        if (ip.StartsWith("0.") || ip.StartsWith("127.") || ip.StartsWith("169.254.") || ip == "255.255.255.255" || (addressBytes[0] & 0xF0) == 224)
                        {
                            continue;
                        }
                    }
                    else if (unicastAddress.Address.AddressFamily == AddressFamily.InterNetworkV6)
                    {
                        // Skips the all-zero address, loopback ::1, link-local fe80::/10 (first
                        // byte 0xFE, top two bits of the second byte 10) and any address whose
                        // text begins with "2001::".
                        if (addressBytes.All((byte x) => x == 0) || ip == "::1" || (addressBytes[0] == 254 && (addressBytes[1] & 0xC0) == 128) || ip.StartsWith("2001::"))
                        {
                            continue;
                        }
                    }
                    else
                    {
                        // Addresses of any family other than IPv4 and IPv6 are never collected.
                        continue;
                    }
                    set.Add((networkDetails, ip));
                }
            }
            return set;
        }
        catch (Exception ex)
        {
            Log.Warn($"GetValidAdapterIps exception: {ex}");
        }
        return new HashSet<(string NetworkDetails, string Ip)>();
    }

    public async Task ProcessAsync(Time currentTime)
    {
        // When the site is suspended by something other than this class, no address or DNS checks
        // run at all.
        if (_siteStatusProvider.Suspended && !_suspended)
        {
            return;
        }

        if (!_checkDeviceNetworkRetryTimer.HasTimedOut(currentTime))
        {
            return;
        }

        HashSet<(string NetworkDetails, string Ip)> newAdapterIps = GetValidAdapterIps();
        // An empty reading is not stored. A moment with no usable addresses therefore raises no
        // event and does not make the next real reading look like a change.
        if (newAdapterIps.Any() && !_adapterIps.SetEquals(newAdapterIps))
        {
            Log.Info($"Device IP address has changed.\nBefore: {string.Join(", ", _adapterIps)}\n" +
                     $"After: {string.Join(", ", newAdapterIps)}");
            _adapterIps = newAdapterIps;
            OnIpAddressChange?.Invoke();
        }

        // The timer is restarted before the DNS check, so the next check is a full interval away
        // even if the suspend handlers take time or throw.
        _checkDeviceNetworkRetryTimer.RestartTimer(currentTime, RetryTimer.Behavior.Normal);
        string trustedDnsSuffix = _tokenProvider.AuthorizationData?.TrustedNetworkCheckDnsSuffix;
        Log.Debug("Checking trusted DNS Suffix '" + trustedDnsSuffix + "'.");
        // Suffix matches are logged only while not suspended, so the same lines are not written at
        // every interval during suspension.
        var logWhatYouFind = !_suspended;
        bool dnsSuffixPresent = IsDnsSuffixPresent(trustedDnsSuffix, logWhatYouFind);
        if (dnsSuffixPresent)
        {
            if (_suspended)
            {
                return;
            }

            Log.Info("Running on a trusted network. Suspending.");
            await AsyncEvent.InvokeAsync(OnSuspendAsync).ConfigureAwait(continueOnCapturedContext: false);
            // Set only after all suspend handlers complete. If one throws, the flag stays false
            // and the next due check tries to suspend again.
            _suspended = true;
        }
        else if (_suspended)
        {
            Log.Info("Running on an untrusted network. Resuming.");
            OnResume?.Invoke();
            _suspended = false;
        }
    }

    /// <summary>
    /// Any failure counts as no trusted suffix, so an error while suspended leads ProcessAsync to
    /// resume.
    /// </summary>
    private bool IsDnsSuffixPresent(string trustedDnsSuffix, bool logWhatYouFind)
    {
        try
        {
            return _systemInformationProvider.GetFilteredDnsSuffixes().ContainsMatchingDnsSuffix(trustedDnsSuffix, logWhatYouFind);
        }
        catch (Exception ex)
        {
            var logMessage = "Error when trying to check if DnsSuffix is set to verify if running in a trusted network. " +
                 ex.Message;
            if (logMessage != _loggedErrorMessage)
            {
                _loggedErrorMessage = logMessage;
                Log.Warn(logMessage);
            }
            else
            {
                Log.Debug(logMessage);
            }

            return false;
        }
    }

    /// <summary>
    /// Runs on each network address change: it resets the check timer and adds a timeout buffer of
    /// 3.
    /// </summary>
    private void ResetTimer()
    {
        _checkDeviceNetworkRetryTimer.Reset();
        _checkDeviceNetworkRetryTimer.AddTimeoutBuffer((TimePassed)3d);
    }

    public void Dispose()
    {
        // Null-conditional because the subscription exists only after Initialize.
        _networkChangeSubscription?.Dispose();
    }
}
