/*
 * Carries one boolean from the JSON property "autoSaml"; it is false when omitted.
 */
using System;
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts {
	public class SetAutoSamlContract {
		[JsonPropertyName("autoSaml")] public Boolean AutoSaml { get; set; }
	}
}
