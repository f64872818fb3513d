/*
 * Runs the RenreRel program's entry point in-process against flag environments saved as JSON
 * files, then checks what it left in the current user's registry and printed to the console. Every
 * test starts with no Obrotro tree in HKCU or HKLM and works in its own empty temp folder, so no
 * registry or file state carries over between tests.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;

using Microsoft.Win32;

using Newtonsoft.Json.Linq;

using Xunit;

namespace RenreRel.Tests
{
	public class ProgramTests : IDisposable
	{
		private const string FEATURE = @"Software\Obrotro\Receiver\Feature";

		public ProgramTests()
		{
			// Clears leftovers from an earlier aborted run; with false, a missing tree raises no
			// error.
			Dispose();
			// The client reads "<sdkKey>.json" from the current folder, so each test gets a fresh,
			// unique one.
			Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
		}

		public void Dispose()
		{
			Registry.CurrentUser.DeleteSubKeyTree(@"Software\Obrotro", false);
			Registry.LocalMachine.DeleteSubKeyTree(@"Software\Obrotro", false);
		}

		private static void WriteEnvironment(string sdkKey, string flags)
		{
			// Lets flag JSON be written with single quotes inside C# strings; an apostrophe inside
			// a value would be turned into a double quote too.
			File.WriteAllText(sdkKey + ".json", flags.Replace('\'', '"'));
		}

		private static string Run()
		{
			var output = new StringWriter();
			var console = Console.Out;
			Console.SetOut(output);
			try
			{
				// The entry point is called with an empty argument array.
				Assembly.Load("RenreRel").EntryPoint.Invoke(null, new object[] { new string[0] });
			}
			finally
			{
				// Restored in finally so a failing run can't leave later tests writing into a dead
				// buffer.
				Console.SetOut(console);
			}
			return output.ToString();
		}

		private static object Flag(string name)
		{
			using (var key = Registry.CurrentUser.OpenSubKey(FEATURE))
			{
				// Null when the Feature key was never created, as when a run wrote no flags.
				return key == null ? null : key.GetValue(name);
			}
		}

		[Fact]
		public void FlagSyncWritesEachFlagWithItsKind()
		{
			WriteEnvironment("LD_SDK_KEY_PROD_PLACEHOLDER", "{'int': {'value': 3}, 'float': {'value': 1.5}, 'array': {'value': ['a','b']}, 'string': {'value': 's'}, 'bool': {'value': true}, 'last': {'value': 'z'}}");
			Run();
			using (var key = Registry.CurrentUser.OpenSubKey(FEATURE))
			{
				// Only the integer becomes a DWord; 1.5 and true come back as the strings "1.5"
				// and "True", and the array as JSON text.
				Assert.Equal(RegistryValueKind.DWord, key.GetValueKind("int"));
				Assert.Equal(3, key.GetValue("int"));
				Assert.Equal(RegistryValueKind.String, key.GetValueKind("float"));
				Assert.Equal("1.5", key.GetValue("float"));
				Assert.Equal(new[] { "a", "b" }, JArray.Parse((string)key.GetValue("array")).ToObject<string[]>());
				Assert.Equal("s", key.GetValue("string"));
				Assert.Equal("True", key.GetValue("bool"));
				Assert.Equal("z", key.GetValue("last"));
			}
		}

		[Fact]
		public void UserKeyIsMadeOnceAndKept()
		{
			WriteEnvironment("LD_SDK_KEY_PROD_PLACEHOLDER", "{}");
			Run();
			string userKey = (string)Registry.CurrentUser.OpenSubKey(@"Software\Obrotro").GetValue("UserKey");
			Guid.Parse(userKey);
			// The second run must reuse the stored key, which shows up in the printed identify
			// event.
			Assert.Contains("\"key\":\"" + userKey + "\"", Run());
			Assert.Equal(userKey, Registry.CurrentUser.OpenSubKey(@"Software\Obrotro").GetValue("UserKey"));
		}

		[Fact]
		public void StoreHostOfAGoodSiteIsTargetedPastBadOnes()
		{
			WriteEnvironment("LD_SDK_KEY_PROD_PLACEHOLDER", "{'banner': {'value': 'default', 'rules': [{'attribute': 'GalretiaStoreHostName', 'values': ['b.example'], 'value': 'targeted'}]}}");
			// Site a has no configUrl and b's can't be parsed, so only c's host, b.example,
			// matches the rule and gives "targeted".
			Registry.CurrentUser.CreateSubKey(@"Software\Obrotro\Dazzle\Sites\a").Close();
			Registry.CurrentUser.CreateSubKey(@"Software\Obrotro\Dazzle\Sites\b").SetValue("configUrl", "not a url");
			Registry.CurrentUser.CreateSubKey(@"Software\Obrotro\Dazzle\Sites\c").SetValue("configUrl", "https://b.example/config");
			Run();
			Assert.Equal("targeted", Flag("banner"));
		}

		[Fact]
		public void TestEnvironmentIsChosenOnlyWhenEnabled()
		{
			WriteEnvironment("LD_SDK_KEY_PROD_PLACEHOLDER", "{'env': {'value': 'prod'}}");
			WriteEnvironment("LD_SDK_KEY_TEST_PLACEHOLDER", "{'env': {'value': 'test'}}");
			Run();
			Assert.Equal("prod", Flag("env"));
			// Only this HKLM value switches the program to the test key's file.
			Registry.LocalMachine.CreateSubKey(@"Software\Obrotro").SetValue("EnableFeatureFlagTestEnv", "TRUE");
			Run();
			Assert.Equal("test", Flag("env"));
		}

		[Fact]
		public void RunWritesNothingWhileAnotherInstanceHoldsTheMutex()
		{
			WriteEnvironment("LD_SDK_KEY_PROD_PLACEHOLDER", "{'flag': {'value': 1}}");
			bool isCreatedNew;
			// Holds the program's own named mutex, so the first run writes nothing; after release,
			// the second writes 1.
			var mutex = new Mutex(true, "Local\\ObrotroFFUpdater", out isCreatedNew);
			Run();
			mutex.ReleaseMutex();
			mutex.Dispose();
			Assert.Null(Flag("flag"));
			Run();
			Assert.Equal(1, Flag("flag"));
		}
	}
}
