/*
 * Carries a profile string from JSON "profile". It is declared non-null but stays null if the
 * property is omitted.
 */
using System;
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts {
	public class SetProfileContract {
		[JsonPropertyName("profile")] public String Profile { get; set; } = null!;
	}
}
