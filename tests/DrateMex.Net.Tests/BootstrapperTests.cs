/*
 * These tests run the launcher's Main and DownloadRuntime by reflection inside a fresh temp folder
 * that each test makes the current directory; Dispose restores the old folder and deletes the temp
 * folder and the config file. Fake clients are shell scripts that write the arguments they were
 * started with to a file, which WaitFor polls. The tests check which client starts, with which
 * arguments, and that a runtime folder already holding "ok" or "lock" is left as it was.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace DrateMex.Net.Tests
{
	// The launcher works on the current folder, so these tests run alone.
	[CollectionDefinition("CurrentDirectory", DisableParallelization = true)]
	public class CurrentDirectoryCollection
	{
	}

	[Collection("CurrentDirectory")]
	public class BootstrapperTests : IDisposable
	{
		/// <summary>
		/// Passing true makes a missing bootstrapper assembly fail each test's construction instead
		/// of giving null.
		/// </summary>
		private readonly Type program = Type.GetType("bootstrapper.Program, bootstrapper", true);
		private readonly string dir = Path.Combine(Path.GetTempPath(), "bootstrapper-" + Guid.NewGuid().ToString("N"));
		private readonly string oldDir = Environment.CurrentDirectory;
		/// <summary>
		/// The config sits beside the test binaries, outside the temp folder, so Dispose deletes it
		/// separately. File.Delete does nothing when the file is missing, so tests that never write
		/// it still dispose.
		/// </summary>
		private readonly string config = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bootstrapper.config");

		public BootstrapperTests()
		{
			Directory.CreateDirectory(dir);
			Environment.CurrentDirectory = dir;
		}

		public void Dispose()
		{
			Environment.CurrentDirectory = oldDir;
			File.Delete(config);
			Directory.Delete(dir, true);
		}

		// A client exe that writes the arguments it was started with.
		private string FakeClient(string name)
		{
			var output = Path.Combine(dir, name + ".args");
			var exe = Path.Combine(dir, name);
			// The script joins "$@" with single spaces, so the asserts compare arguments as one
			// space-separated string.
			File.WriteAllText(exe, "#!/bin/sh\necho \"$@\" > '" + output + "'\n");
			Process.Start("chmod", "+x '" + exe + "'").WaitForExit();
			return output;
		}

		private void Main(params string[] args)
		{
			// The args array is wrapped in an object array, so Main gets it as its one string[]
			// parameter instead of having it spread.
			program.GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] {args});
		}

		private static string WaitFor(string file)
		{
			// This polls at most 100 times at 100 ms, about 10 s; a file that never appears makes
			// ReadAllText throw and fails the test.
			for (var i = 0; i < 100 && !File.Exists(file); i++)
				Thread.Sleep(100);
			// This extra pause lets the script finish writing after the file first appears.
			Thread.Sleep(100);
			return File.ReadAllText(file).Trim();
		}

		[Fact]
		public void Starts_client_with_user_arguments_and_own_path_without_fetching()
		{
			Directory.CreateDirectory(Path.Combine(dir, "runtime"));
			File.WriteAllText(Path.Combine(dir, "runtime", "ok"), "");
			var output = FakeClient("DrateMex.Net.exe");

			Main("--import", "x");

			var self = Process.GetCurrentProcess().MainModule.FileName;
			Assert.Equal("--import x --bin " + self, WaitFor(output));
			Assert.Equal(new[] {Path.Combine(dir, "runtime", "ok")}, Directory.GetFileSystemEntries(Path.Combine(dir, "runtime")));
		}

		[Fact]
		public void Starts_x86_client_when_config_says_so_on_64_bit()
		{
			// The test needs a 64-bit process, where the config's choice of x86 matters.
			Assert.Equal(8, IntPtr.Size);
			Directory.CreateDirectory(Path.Combine(dir, "runtime"));
			File.WriteAllText(Path.Combine(dir, "runtime", "ok"), "");
			// The padded text with CRLF still has to select the x86 client.
			File.WriteAllText(config, " x86\r\n");
			var x86 = FakeClient("DrateMex.Net.x86.exe");
			var x64 = FakeClient("DrateMex.Net.exe");

			Main();

			Assert.Equal("--bin " + Process.GetCurrentProcess().MainModule.FileName, WaitFor(x86));
			// The x64 fake never wrote its args file, so it was not started.
			Assert.False(File.Exists(x64));
		}

		[Fact]
		public void Fetches_nothing_while_another_start_holds_the_lock()
		{
			var runtime = Directory.CreateDirectory(Path.Combine(dir, "runtime")).FullName;
			File.WriteAllText(Path.Combine(runtime, "lock"), "");

			// A GetMethod call without flags finds only a public method, so DownloadRuntime must
			// be public static.
			var task = (Task)program.GetMethod("DownloadRuntime").Invoke(null, null);

			// The 5 s bound turns a hang into a failure.
			Assert.True(task.Wait(TimeSpan.FromSeconds(5)));
			Assert.Equal(new[] {Path.Combine(runtime, "lock")}, Directory.GetFileSystemEntries(runtime));
		}
	}
}
