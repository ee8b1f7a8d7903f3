/*
 * Defines the JSON payloads for the login variants: a certificate login with an optional
 * thumbprint and PIN flags, a username and password login, and a SAML login with a provider and an
 * optional live-app instance. The three variants share the empty LoginContract base.
 */
using System;
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts {
	public class LoginContract {
	}

	public class LoginCertificateContract : LoginContract {
		[JsonPropertyName("thumbprint")] public String? Thumbprint { get; set; }
		[JsonPropertyName("pin")] public String Pin { get; set; } = "";
		[JsonPropertyName("cancelPin")] public Boolean CancelPin { get; set; }
		[JsonPropertyName("refresh")] public Boolean Refresh { get; set; }
	}

	public class LoginCredentialsContract : LoginContract {
		[JsonPropertyName("username")] public String? Username { get; set; }
		[JsonPropertyName("password")] public String? Password { get; set; }
		[JsonPropertyName("rememberMe")] public Boolean RememberMe { get; set; }
		[JsonPropertyName("useStoredCredentials")] public Boolean UseStoredCredentials { get; set; }
	}

	/// <summary>
	/// Unlike the other payloads here, this one does not derive from LoginContract. So it cannot
	/// serve as TContract for EmpowerLoginActionContractLogic.
	/// </summary>
	public class LoginMfaCodeContract {
		[JsonPropertyName("pin")] public String Pin { get; set; } = "";
	}

	public class LoginSamlContract : LoginContract {
		[JsonPropertyName("username")] public String? Username { get; set; }
		[JsonPropertyName("provider")] public String? Provider { get; set; }
		[JsonPropertyName("switchUser")] public Boolean SwitchUser { get; set; }
		[JsonPropertyName("liveAppInstance")] public Guid? LiveAppInstance { get; set; }
	}
}
