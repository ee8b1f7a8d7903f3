/*
 * Adds a password string, from JSON "password", to a user-action id payload.
 */
using System;
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts {
	public class RespondCredentialsContract : UserActionContract {
		[JsonPropertyName("password")] public String Password { get; set; } = null!;
	}
}
