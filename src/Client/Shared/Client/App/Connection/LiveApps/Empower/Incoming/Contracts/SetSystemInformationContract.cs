/*
 * Holds client system details sent as JSON: locale, OS, version, device id and host. A nested
 * browser object adds name, version, engine, device type, CPU architecture, time zone, plugins,
 * Java support and screen size.
 */
using System;
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts {
	public class BrowserInformation {
		[JsonPropertyName("name")] public String? Name { get; set; }
		[JsonPropertyName("version")] public String? Version { get; set; }
		[JsonPropertyName("engine")] public String? Engine { get; set; }
		[JsonPropertyName("deviceType")] public String? DeviceType { get; set; }
		[JsonPropertyName("cpuArch")] public String? CpuArch { get; set; }
		[JsonPropertyName("timezone")] public String? TimeZone { get; set; }
		[JsonPropertyName("plugins")] public String[]? Plugins { get; set; }
		[JsonPropertyName("isJavaEnabled")] public Boolean IsJavaEnabled { get; set; }
		[JsonPropertyName("screenWidth")] public Int32 ScreenWidth { get; set; }
		[JsonPropertyName("screenHeight")] public Int32 ScreenHeight { get; set; }
	}

	/// <summary>
	/// These properties have no JsonPropertyName attributes. Their JSON names therefore depend on
	/// the serializer's naming settings, not on explicit names as in BrowserInformation.
	/// </summary>
	public class SetSystemInformationContract {
		public String? Locale { get; set; }
		public String? Os { get; set; }
		public String? Version { get; set; }
		public String? DeviceId { get; set; }
		public BrowserInformation? Browser { get; set; }
		public String? Host { get; set; }
	}
}
