/*
 * Carries a locale string from the JSON property "locale".
 */
using System;
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts {
	public class SetLocaleContract {
		[JsonPropertyName("locale")] public String Locale { get; set; } = null!;
	}
}
