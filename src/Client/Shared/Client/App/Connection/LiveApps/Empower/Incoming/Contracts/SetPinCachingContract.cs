/*
 * Carries one boolean from the JSON property "pinCaching"; it is false when omitted.
 */
using System;
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts {
	public class SetPinCachingContract {
		[JsonPropertyName("pinCaching")] public Boolean PinCaching { get; set; }
	}
}
