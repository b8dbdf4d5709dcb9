/*
 * Describes one entry of a JSON list via Newtonsoft attributes, mapping lower camel case keys like
 * "iconUrl" onto string properties. Every field, version and links included, stays as raw text,
 * and a key absent from the JSON leaves its property null.
 */
using System;
using Newtonsoft.Json;

namespace Babel.Android.Views.Adapters
{
	public class OssNotice
	{
		[JsonProperty("name")] public string Name { get; set; }

		[JsonProperty("version")] public string Version { get; set; }

		[JsonProperty("targetFramework")] public string TargetFramework { get; set; }

		[JsonProperty("authors")] public string Authors { get; set; }

		[JsonProperty("description")] public string Description { get; set; }

		[JsonProperty("summary")] public string Summary { get; set; }

		[JsonProperty("iconUrl")] public string IconUrl { get; set; }

		[JsonProperty("projectUrl")] public string ProjectUrl { get; set; }

		[JsonProperty("licenseUrl")] public string LicenseUrl { get; set; }
	}
}
