/*
 * Adds a hideMessage flag to the user-action id payload; the flag is false when the JSON omits it.
 */
using System;
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts {
	public class MessageOfTheDayContract : UserActionContract {
		[JsonPropertyName("hideMessage")] public Boolean HideMessage { get; set; }
	}
}
