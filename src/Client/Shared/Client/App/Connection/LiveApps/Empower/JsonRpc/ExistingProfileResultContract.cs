/*
 * Result payload carrying a profile name under the JSON property "name".
 */
using System;
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.JsonRpc {
	public class ExistingProfileResultContract {
		[JsonPropertyName("name")] public String Name { get; set; } = null!;
	}
}
