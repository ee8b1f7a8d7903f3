/*
 * Describes one entitlement as read from JSON: a name, optional site values, a list of actions and
 * a list of condition strings. Each action has a kind plus an optional subtype and optional host,
 * port and type lists.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts {
	public class EntitlementDataContract {
		[JsonPropertyName("name")] public String Name { get; set; } = null!;
		[JsonPropertyName("site")] public String? Site { get; set; }
		[JsonPropertyName("primarySite")] public String? PrimarySite { get; set; }
		/// <summary>
		/// Declared non-null but initialized with null!, so it stays null if the JSON omits
		/// "actions".
		/// </summary>
		[JsonPropertyName("actions")] public List<EntitlementActionDataContract> Actions { get; set; } = null!;
		[JsonPropertyName("conditions")] public List<String> Conditions { get; set; } = null!;
	}

	public class EntitlementActionDataContract {
		[JsonPropertyName("action")] public String Action { get; set; } = null!;
		[JsonPropertyName("subtype")] public String? Subtype { get; set; }
		[JsonPropertyName("hosts")] public List<String>? Hosts { get; set; }
		[JsonPropertyName("ports")] public List<String>? Ports { get; set; }
		[JsonPropertyName("types")] public List<String>? Types { get; set; }
	}
}
