using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Types;

namespace Shared.Client.Logic.Components.ClientApps
{
    /// <summary>
    /// Per-site source of client apps, filled from the gateway's "app-update" notification.
    /// </summary>
    public class ClientAppSource : IClientAppSourceProvider
    {
        private readonly object _lock = new object();
        private List<ClientApp> _clientApps = new List<ClientApp>();
        private bool _isOnline;

        public ClientAppSource(string id)
        {
            Id = id;
        }

        public event ClientAppSourceChangedDelegate OnSourceChanged;

        public string Id { get; }

        public bool SourceChanged { get; private set; }

        /// <summary>
        /// Whether the site of this source is connected.
        /// </summary>
        public bool IsOnline
        {
            get => _isOnline;
            set
            {
                lock (_lock)
                {
                    if (_isOnline == value)
                    {
                        return;
                    }

                    _isOnline = value;
                    SourceChanged = true;
                }

                OnSourceChanged?.Invoke(Id);
            }
        }

        public List<ClientApp> ClientApps
        {
            get
            {
                lock (_lock)
                {
                    return _clientApps.ToList();
                }
            }
            set
            {
                lock (_lock)
                {
                    _clientApps = value ?? new List<ClientApp>();
                    SourceChanged = true;
                }

                OnSourceChanged?.Invoke(Id);
            }
        }

        /// <summary>
        /// Returns the current apps and marks the source as unchanged.
        /// </summary>
        public List<ClientApp> ConsumeClientApps()
        {
            lock (_lock)
            {
                SourceChanged = false;
                return _clientApps.ToList();
            }
        }

        public void Clear()
        {
            ClientApps = new List<ClientApp>();
        }
    }
}
