// Stand-in for the LaunchDarkly .NET SDK and its service, which can't be had here.
// The environment that an SDK key names is the file "<sdkKey>.json" in the current folder:
// { "flag-key": { "value": <JSON>, "rules": [ { "attribute": "<custom attribute>", "values": [ ... ], "value": <JSON> } ] } }
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LaunchDarkly.Client
{
	public class User
	{
		public string Key { get; private set; }
		public Dictionary<string, JToken> Custom { get; private set; }

		public static User WithKey(string key)
		{
			return new User { Key = key, Custom = new Dictionary<string, JToken>() };
		}
	}

	public class FeatureFlagsState
	{
		private readonly JObject values;

		internal FeatureFlagsState(JObject values)
		{
			this.values = values;
		}

		public IDictionary<string, JToken> ToValuesMap()
		{
			return values;
		}
	}

	public class LdClient : IDisposable
	{
		private readonly JObject flags;

		public LdClient(string sdkKey)
		{
			flags = JObject.Parse(File.ReadAllText(sdkKey + ".json"));
		}

		// Stands for the identify event that the SDK sends to the service.
		public void Identify(User user)
		{
			Console.WriteLine(new JObject(new JProperty("key", user.Key), new JProperty("custom", JObject.FromObject(user.Custom))).ToString(Formatting.None));
		}

		// The first rule whose attribute the user has, with a value (or an item of it) among the
		// rule's values, gives the flag's value; otherwise the flag's own "value".
		public FeatureFlagsState AllFlagsState(User user)
		{
			var values = new JObject();
			foreach (var flag in flags.Properties())
			{
				JToken value = flag.Value["value"];
				foreach (var rule in flag.Value["rules"] ?? new JArray())
				{
					JToken attribute;
					if (user.Custom.TryGetValue((string)rule["attribute"], out attribute)
						&& (attribute as JArray ?? new JArray(attribute)).Any(item => rule["values"].Any(v => JToken.DeepEquals(v, item))))
					{
						value = rule["value"];
						break;
					}
				}
				values.Add(flag.Name, value);
			}
			return new FeatureFlagsState(values);
		}

		public void Dispose()
		{
		}
	}
}
