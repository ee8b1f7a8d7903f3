/*
 * Sends one-way JSON-RPC notifications to the UI, mapping each contract type to a fixed method
 * name. Each send blocks the calling thread until the notification is written or the timeout from
 * CommunicationHelper cancels the wait. IO, cancellation and aggregate failures are logged and not
 * rethrown, so callers cannot tell whether a send succeeded.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Threading;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Communication;
using Shared.Debug;
using StreamJsonRpc;

namespace Shared.Client.App.Connection.LiveApps.Empower
{
    public class EmpowerContractSender
    {
        public EmpowerContractSender(StreamJsonRpc.JsonRpc jsonRpc) => _jsonRpc = jsonRpc;

        public void SendSetModel(SetModelContract contract)
        {
            SendContract("setModel", contract);
        }

        public void SendStoredSettings(StoredSettingsContract storedSettingsContract)
        {
            SendContract("storedSettings", storedSettingsContract);
        }

        public void SendWeblink(WeblinkContract weblinkContract)
        {
            SendContract("webLink", weblinkContract);
        }

        /// <summary>
        /// Uses the same contract type as weblinks, only under a different method name.
        /// </summary>
        public void SendSamlLink(WeblinkContract weblinkContract)
        {
            SendContract("samlLink", weblinkContract);
        }

        private void SendContract(string method, object contract)
        {
            try
            {
                using var source = CommunicationHelper.GetTimeoutTokenSource();
                // Wait() wraps failures in AggregateException, so the filter below mainly catches
                // that type. Exception types not listed in the filter still reach the caller.
                _jsonRpc.NotifyWithParameterObjectAsync(method, contract).WithCancellation(source.Token).Wait();
            }
            catch (Exception e) when (e is IOException or TaskCanceledException or AggregateException)
            {
                Log.Error($"Sending empower contract failed: {e.Message}");
            }
        }

        private readonly StreamJsonRpc.JsonRpc _jsonRpc;
    }
}
