/*
 * Carries the id of a cancelled app, read from the JSON property "id".
 */
using System;
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts {
	public class AppCancelledContract {
		[JsonPropertyName("id")] public String Id { get; set; } = null!;
	}
}
