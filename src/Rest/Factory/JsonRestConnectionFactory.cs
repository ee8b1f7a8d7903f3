/*
 * Builds REST connections to one fixed URI by resolving its host to a list of IP addresses and
 * trying them one position at a time. ResolveIps refreshes and shuffles the list, then moves the
 * address that led the old list back to the front. HasMoreIps, NextIp and CreateRest share the
 * position index, which ResolveIps resets to zero, so ResolveIps must run before each walk. When a
 * lookup returns nothing, the previous list is reused.
 */
using System;
using System.Net;
using Shared.Client.Spa;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility;
using Shared.Utility.Url;


namespace Shared.Communication.Rest.Factory
{
    public class JsonRestConnectionFactory
    {
        private readonly Uri _uri;
        private readonly int? _connectionTimeout;

        private IPAddress[] _lookUpIPs;
        private int _ipPos;

        public JsonRestConnectionFactory(Uri uri, int? connectionTimeout = null)
        {
            _uri = uri;
            _connectionTimeout = connectionTimeout;
        }

        public void ResolveIps()
        {
            // Keep the address that led the old list so a refresh still tries it first.
            IPAddress currentIP = null;
            if (_lookUpIPs != null)
            {
                currentIP = _lookUpIPs[0];
            }

            _ipPos = 0;
            UrlLookup.Lookup(_uri, out var ips);

            if (ips == null)
            {
                if (_lookUpIPs == null)
                {
                    // With no lookup result and no earlier list, the list stays null, so
                    // HasMoreIps reports false.
                    return;
                }

                Log.Info("Falling back to the previous IP list: " + _lookUpIPs.ToArrayString());
            }
            else
            {
                _lookUpIPs = ips;
            }

            // Shuffle first so the preferred address is moved to the front afterwards rather than
            // scattered again.
            Randomizer.Randomize(_lookUpIPs);
            PrioritizePreferredIp(currentIP, _lookUpIPs);
        }
        
        /// <summary>
        /// Moves previousIP to index 0 by shifting earlier entries one slot right, keeping their
        /// order: [B, C, A, D] with previous A becomes [A, B, C, D]. Nothing changes when
        /// previousIP is null, not in the array, or the very same instance already at index 0.
        /// </summary>
        public static void PrioritizePreferredIp(IPAddress previousIP, IPAddress[] lookUpIPs)
        {
            if (previousIP != null)
            {
                var preferredIpIndex = Array.FindIndex(lookUpIPs, ip => ip.Equals(previousIP));
                if (preferredIpIndex == -1 || ReferenceEquals(lookUpIPs[0], previousIP))
                {
                    return;
                }
                while (preferredIpIndex > 0)
                {
                    lookUpIPs[preferredIpIndex] = lookUpIPs[preferredIpIndex - 1];
                    preferredIpIndex--;
                }
                lookUpIPs[0] = previousIP;
            }
        }

        public bool HasMoreIps()
        {
            // When the list is null the lifted comparison with a null length yields false.
            return _ipPos < _lookUpIPs?.Length;
        }

        public void NextIp()
        {
            _ipPos++;
        }

        public RestBase CreateRest(string validationCertificate, SpaConfig spa, string overrideSrcIp)
        {
            // A null list passes a null address through to CreateJsonRest.
            var ip = _lookUpIPs?[_ipPos].ToString();
            return JsonRestFactory.CreateJsonRest(_uri, validationCertificate, spa, overrideSrcIp, _connectionTimeout, ip);
        }
    }
}
