/*
 * Carries a URL and an autoLogin flag; the flag defaults to false when the JSON omits it.
 */
using System;
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts {
	public class UrlContract {
		[JsonPropertyName("url")] public String Url { get; set; } = null!;
		[JsonPropertyName("autoLogin")] public Boolean AutoLogin { get; set; }
	}
}
