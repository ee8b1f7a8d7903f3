using System;
using System.Collections.Generic;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.App.Interfaces;
using Shared.Utility.Json;

namespace Shared.Client.App.Platform
{
    /// <summary>
    /// Settings kept in a JSON file of the data folder, so that they stay over a restart
    /// </summary>
    public class FileSettingsManager : ISettingsManager
    {
        private readonly string _path;
        private readonly object _lock = new object();
        private Values _values;

        public FileSettingsManager(string dataDirectory, bool isService = false)
        {
            IsService = isService;
            _path = Path.Combine(dataDirectory, "settings.json");
            _values = File.Exists(_path) ? File.ReadAllText(_path).ToObject<Values>() : new Values();
            ScriptsPath = Path.Combine(dataDirectory, "scripts");
        }

        public TimeoutSettings TimeoutSettings { get; } = new TimeoutSettings { ConnectionTimeout = 10, LogicTimeout = 100 };

        public string ScriptsPath { get; }

        public bool IsService { get; }

        public string PreferredAuthenticationCertificateName
        {
            get => _values.PreferredAuthenticationCertificateName;
            set => Save(() => _values.PreferredAuthenticationCertificateName = value);
        }

        public Uri ControllerUrl { get => _values.ControllerUrl; set => Save(() => _values.ControllerUrl = value); }

        public bool AutoStart { get => _values.AutoStart; set => Save(() => _values.AutoStart = value); }

        public bool AutoSaml { get => _values.AutoSaml; set => Save(() => _values.AutoSaml = value); }

        public bool PinCaching { get => _values.PinCaching; set => Save(() => _values.PinCaching = value); }

        public bool NoIntroMessage { get => _values.NoIntroMessage; set => Save(() => _values.NoIntroMessage = value); }

        public bool HasPendingVersionUpdate { get => _values.HasPendingVersionUpdate; set => Save(() => _values.HasPendingVersionUpdate = value); }

        public bool HasUserApproval { get => IsService || _values.HasUserApproval; set => Save(() => _values.HasUserApproval = value); }

        public string Profile { get => _values.Profile; set => Save(() => _values.Profile = value); }

        public string ConfirmedMessageOfTheDay { get => _values.ConfirmedMessageOfTheDay; set => Save(() => _values.ConfirmedMessageOfTheDay = value); }

        public UiControllerSettingsContract UiControllerSettings { get => _values.UiControllerSettings; set => Save(() => _values.UiControllerSettings = value); }

        public IReadOnlyList<string> ProfilesControlledByAdminCollectives
        {
            get => _values.ProfilesControlledByAdminCollectives;
            set => Save(() => _values.ProfilesControlledByAdminCollectives = value?.ToList());
        }

        public void Wipe()
        {
            lock (_lock)
            {
                _values = new Values();
                File.Delete(_path);
            }
        }

        private void Save(System.Action change)
        {
            lock (_lock)
            {
                change();
                File.WriteAllText(_path, _values.ToJson());
            }
        }

        private class Values
        {
            public Uri ControllerUrl { get; set; }
            public bool AutoStart { get; set; }
            public bool AutoSaml { get; set; }
            public bool PinCaching { get; set; }
            public bool NoIntroMessage { get; set; }
            public bool HasPendingVersionUpdate { get; set; }
            public bool HasUserApproval { get; set; }
            public string Profile { get; set; }
            public string PreferredAuthenticationCertificateName { get; set; }
            public string ConfirmedMessageOfTheDay { get; set; }
            public UiControllerSettingsContract UiControllerSettings { get; set; }
            public List<string> ProfilesControlledByAdminCollectives { get; set; }
        }
    }
}
