using System;
using System.Collections.Generic;
using System.Threading;

using Microsoft.Win32;

using Newtonsoft.Json.Linq;

using LaunchDarkly.Client;

namespace RenreRel
{
	/// <summary>
	/// This is console app instead of a service because,
	/// a) The per-user feature flags are stored within HKCU hive. 
	/// b) A service runs in session 0 and cannot def access any reg within HKCU hive.
	/// The storage / parsing rules of HKCU hive depends upon session Id and SID.
	/// </summary>
	class Program
	{
		private const string LDSdk_Key_Env_Test = "LD_SDK_KEY_TEST_PLACEHOLDER";
		private const string LDSdk_Key_Env_Prod = "LD_SDK_KEY_PROD_PLACEHOLDER";

		private const string REGKEY_FEATURE = @"SOFTWARE\Obrotro\Receiver\Feature";
		private const string REGVAL_USER = "UserKey";

		private const string REGKEY_STORE_SITES = @"Software\Obrotro\Dazzle\Sites";
		private const string REGVAL_CONFIG_URL = "configUrl";

		private const string LD_CUSTOM_KEY = "GalretiaStoreHostName";
		private const string REGKEY_OBROTRO_ROOT = @"Software\Obrotro";
		private const string REGVAL_FF_TEST_ENV = "EnableFeatureFlagTestEnv";

		static void Main(string[] args)
		{
			Mutex m = null;
			try
			{
				bool isCreatedNew;
				// The Local prefix limits the mutex to this session, so each logged-on user can
				// run one instance of their own.
				using (m = new Mutex(true, "Local\\ObrotroFFUpdater", out isCreatedNew))
				{
					// A second instance in the same session writes nothing and exits.
					if (isCreatedNew)
					{
						UpdateFeatureFlag();
						m.ReleaseMutex();
					}
					m.Dispose();
				}
			}
			catch (Exception)
			{
				if (m != null)
				{
					m.ReleaseMutex();
					m.Dispose();
				}
			}
		}

		private static void UpdateFeatureFlag()
		{
			LdClient client = null;
			try
			{
				string envKey = LDSdk_Key_Env_Prod;
				if(IsTestEnvironmentEnabled())
				{ 
					envKey = LDSdk_Key_Env_Test;
				}
				client = new LdClient(envKey);				
				var user = User.WithKey(GetUserKey());

				var storeFQDNs = GetStoreURLInfo();
				JArray arrayOfStrings = new JArray();
				foreach (var store in storeFQDNs)
				{
					arrayOfStrings.Add(store);
				}					

				// The store hosts go with the user as a custom attribute so that flag rules can
				// target them.
				user.Custom.Add(LD_CUSTOM_KEY, arrayOfStrings);
				client.Identify(user);

				using (var fFSubKey = Registry.CurrentUser.CreateSubKey(REGKEY_FEATURE))
				{
					if (fFSubKey != null)
					{
						var allFF = client.AllFlagsState(user).ToValuesMap();
						if (allFF.Count > 0)
						{
							foreach (var keyValuePair in allFF)
							{
								RegistryValueKind regValueKind = RegistryValueKind.String;
								switch (keyValuePair.Value.Type)
								{
									case JTokenType.Integer:
										regValueKind = RegistryValueKind.DWord;
										break;
									case JTokenType.String:
									case JTokenType.Boolean:
										regValueKind = RegistryValueKind.String;
										break;
								}
								// A flag value of any other type (float, array, object) is written as a
								// String, as its text.
								fFSubKey.SetValue(keyValuePair.Key, regValueKind == RegistryValueKind.String ? (object)keyValuePair.Value.ToString() : keyValuePair.Value, regValueKind);
							}
						}
						fFSubKey.Close();
					}
				}
				client.Dispose();
			}
			catch (Exception)
			{
				if (client != null)
				{
					client.Dispose();
				}
			}			
		}

		private static string GetUserKey()
		{
			string userKey = "";
			try
			{
				using (RegistryKey cSubKey = Registry.CurrentUser.CreateSubKey(REGKEY_OBROTRO_ROOT))
				{
					if (cSubKey != null)
					{
						userKey = (string)cSubKey.GetValue(REGVAL_USER);
						if (String.IsNullOrEmpty(userKey))
						{
							// A missing or empty key is replaced by a new GUID and stored, so the
							// same user keeps one identity across runs.
							userKey = Guid.NewGuid().ToString();
							cSubKey.SetValue(REGVAL_USER, userKey, RegistryValueKind.String);
						}
						cSubKey.Close();
					}
					else
					{
						// Without a writable key the GUID is not kept, so this run's identity is
						// lost at the next run.
						userKey = Guid.NewGuid().ToString();
					}
				}
			}
			catch (Exception)
			{
				// A key that can't be read or made gives this run a GUID that is not kept.
				if (String.IsNullOrEmpty(userKey))
				{
					userKey = Guid.NewGuid().ToString();
				}
			}
			return userKey;
		}

		private static List<string> GetStoreURLInfo()
		{
			List<string> list = new List<string>();
			try
			{
				using (RegistryKey readonlyStoreSubKeysKey = Registry.CurrentUser.OpenSubKey(REGKEY_STORE_SITES, false))
				{
					if (readonlyStoreSubKeysKey != null)
					{
						foreach (string name in readonlyStoreSubKeysKey.GetSubKeyNames())
						{
							using (RegistryKey siteKey = readonlyStoreSubKeysKey.OpenSubKey(name))
							{
								// A site without a configUrl, or with a value that is not an
								// absolute URI, is skipped and the scan goes on.
								Uri galretiaUrl;
								if (Uri.TryCreate((string)siteKey.GetValue(REGVAL_CONFIG_URL, null), UriKind.Absolute, out galretiaUrl))
								{
									list.Add(galretiaUrl.Host);
								}
							}
						}
						readonlyStoreSubKeysKey.Close();
					}
				}			
			}
			catch (Exception)
			{
			}
			return list;
		}

		private static bool IsTestEnvironmentEnabled()
		{
			bool isTestEnv = false;
			try
			{
				using (RegistryKey cSubKey = Registry.LocalMachine.OpenSubKey(REGKEY_OBROTRO_ROOT, false))
				{
					if (cSubKey != null)
					{
						// A missing value throws on ToLower and is caught, which leaves production
						// selected.
						string strTestPoc = (string)cSubKey.GetValue(REGVAL_FF_TEST_ENV);
						if(strTestPoc.ToLower().Equals(@"true"))
						{
							isTestEnv = true;
						}
					}
				}
			}
			catch (Exception)
			{
			}
			return isTestEnv;
		}
	}
}
