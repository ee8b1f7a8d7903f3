/*
 * Carries one boolean from the JSON property "autoStart"; it is false when omitted.
 */
using System;
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts {
	public class SetAutoStartContract {
		[JsonPropertyName("autoStart")] public Boolean AutoStart { get; set; }
	}
}
