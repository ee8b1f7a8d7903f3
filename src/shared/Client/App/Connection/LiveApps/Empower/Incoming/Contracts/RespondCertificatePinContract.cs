/*
 * Adds a PIN string, from JSON "pin", to a user-action id payload.
 */
using System;
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts {
	public class RespondCertificatePinContract : UserActionContract {
		[JsonPropertyName("pin")] public String Pin { get; set; } = null!;
	}
}
