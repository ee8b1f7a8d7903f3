/*
 * Adds a reason string, from JSON "reason", to a user-action id payload.
 */
using System;
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts {
	public class RespondReasonContract : UserActionContract {
		[JsonPropertyName("reason")] public String Reason { get; set; } = null!;
	}
}
