/*
 * Tests the launcher's static helpers against a fresh temporary GameDir per test, which the
 * constructor creates and Dispose removes, since xUnit builds a new instance for each test. The
 * parallelization attribute keeps the tests from overwriting each other's Handler fields. Remote
 * documents are read from files in the repository through file URIs, which WebClient accepts like
 * web addresses. The registry test uses the real current-user hive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Ionic.Zip;
using Microsoft.Win32;
using Xunit;

// The tests share Handler's static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BriviZa.Tests
{
	public class LauncherTests : IDisposable
	{
		/// <summary>
		/// Climbs four directories from the test binaries to reach the folder that holds src and
		/// stubs.
		/// </summary>
		private static readonly string RepoDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..");

		public LauncherTests()
		{
			// The GUID makes the folder unique; the trailing separator is needed because the code
			// under test concatenates GameDir with file names.
			Handler.GameDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
			Directory.CreateDirectory(Handler.GameDir);
		}

		public void Dispose()
		{
			// The recursive delete also removes the log, configs and extracted files that the test
			// wrote.
			Directory.Delete(Handler.GameDir, true);
		}

		private static string ServerUrl(string file)
		{
			// Gives a file URI, so a missing file makes WebClient throw just as a failed download
			// would.
			return new Uri(Path.GetFullPath(Path.Combine(RepoDir, "stubs", "server", file))).AbsoluteUri;
		}

		[Fact]
		public void CleanupFilesDeletesListedFilesThatExist()
		{
			File.WriteAllText(Handler.GameDir + "old.pak", "old");
			File.WriteAllText(Handler.GameDir + "kept.pak", "kept");

			// "missing.pak" exercises the skip of absent files; "kept.pak" is not listed and must
			// survive.
			Handler.CleanupFiles(new List<string> { "old.pak", "missing.pak" });

			Assert.False(File.Exists(Handler.GameDir + "old.pak"));
			Assert.True(File.Exists(Handler.GameDir + "kept.pak"));
		}

		[Fact]
		public void LogWritesTextWithBracesWholeAndFormatsArgs()
		{
			// With no args the text is written whole; passing it through string.Format would throw
			// a FormatException on the braces.
			Log.Write("[ERROR] Thrown: {not a placeholder}");
			Log.Write("[WARN] Target: {0}", "game.zip");

			var log = File.ReadAllText(Handler.GameDir + "OBSAFEN_Launcher.log");
			Assert.Contains("[ERROR] Thrown: {not a placeholder}", log);
			Assert.Contains("[WARN] Target: game.zip", log);
		}

		[Fact]
		public void LocalConfigIsReadAndWrittenValuesReadBack()
		{
			// Copied into GameDir because WriteConfig and ReadConfigValue only look there.
			File.Copy(Path.Combine(RepoDir, "src", "OBSAFEN_Launcher_Config.xml"), Handler.GameDir + "OBSAFEN_Launcher_Config.xml");

			Assert.True(ConfigManager.ReadLocalConfig(Handler.GameDir + "OBSAFEN_Launcher_Config.xml"));
			Assert.Equal("http://127.0.0.1:8080/launcher.xml", Handler.RemoteConfigUrl);
			Assert.Equal(5, Handler.SoundVolumeValue);
			Assert.False(Handler.SoundIsMuted);
			Assert.False(Handler.IsNeedingDeploy);

			// ForceReinstall is overwritten and NewKey is added; the reread then shows
			// IsNeedingDeploy following the file.
			ConfigManager.WriteConfig("ForceReinstall", "true");
			ConfigManager.WriteConfig("NewKey", "added");

			Assert.Equal("true", ConfigManager.ReadConfigValue("OBSAFEN_Launcher_Config.xml", "ForceReinstall"));
			Assert.Equal("added", ConfigManager.ReadConfigValue("OBSAFEN_Launcher_Config.xml", "NewKey"));
			Assert.True(ConfigManager.ReadLocalConfig(Handler.GameDir + "OBSAFEN_Launcher_Config.xml"));
			Assert.True(Handler.IsNeedingDeploy);
		}

		[Fact]
		public void MissingLocalConfigGivesFalse()
		{
			Assert.False(ConfigManager.ReadLocalConfig(Handler.GameDir + "OBSAFEN_Launcher_Config.xml"));
		}

		[Fact]
		public void RemoteConfigFillsVersionsAndPatchOfRemoteVersion()
		{
			Handler.RemoteConfigUrl = ServerUrl("launcher.xml");

			Assert.True(ConfigManager.ReadRemoteConfig());
			// RemoteVersion is the last list entry, and PatchUrl and PatchCleanup come from its
			// Patch element.
			Assert.Equal(new List<string> { "1.0.0.0", "1.0.1.0", "1.0.2.0" }, Handler.VersionList);
			Assert.Equal("1.0.2.0", Handler.RemoteVersion);
			Assert.Equal("http://127.0.0.1:8080/patch_1_0_2_0.zip", Handler.PatchUrl);
			Assert.Equal(new List<string> { "patch_1_0_1_0.txt" }, Handler.PatchCleanup);

			// Uses the tree kept from the remote read. The unknown version returns false and
			// leaves the previous patch values as they were.
			Assert.True(ConfigManager.ReadPatchPorperties("1.0.1.0"));
			Assert.Equal("http://127.0.0.1:8080/patch_1_0_1_0.zip", Handler.PatchUrl);
			Assert.Empty(Handler.PatchCleanup);
			Assert.False(ConfigManager.ReadPatchPorperties("9.9.9.9"));
		}

		[Fact]
		public void UnreadableRemoteConfigGivesFalse()
		{
			// The absent file makes FetchRemote throw, and ReadRemoteConfig turns that into false.
			Handler.RemoteConfigUrl = ServerUrl("missing.xml");

			Assert.False(ConfigManager.ReadRemoteConfig());
		}

		[Fact]
		public void LocalVersionIsKeptInTheRegistry()
		{
			using (var key = Registry.CurrentUser.CreateSubKey(Autopatcher.RegistryKeyName))
			{
				// Deleting without throwOnMissingValue lets the test start from the default no
				// matter what earlier runs stored.
				key.DeleteValue("Version", false);
			}
			Assert.True(Autopatcher.GetLocalVersion());
			Assert.Equal("0.0.0.0", Handler.LocalVersion);

			Autopatcher.SetLocalVersion("Version", "1.0.1.0");

			Assert.True(Autopatcher.GetLocalVersion());
			Assert.Equal("1.0.1.0", Handler.LocalVersion);
		}

		[Fact]
		public void NextVersionWalksTheListAndExclusionListGivesExcludedVersionBack()
		{
			var versions = new List<string> { "1.0.0.0", "1.0.1.0", "1.0.2.0" };
			Handler.LocalVersion = "1.0.0.0";

			Assert.Equal("1.0.1.0", Autopatcher.GetNextVersion(versions, string.Empty));
			Assert.Equal("1.0.2.0", Autopatcher.GetNextVersion(versions, "1.0.1.0"));
			Assert.Equal("0.0.0.0", Autopatcher.GetNextVersion(versions, "1.0.2.0"));
			Assert.Equal("0.0.0.0", Autopatcher.GetNextVersion(versions, "0.9.0.0"));

			var excluded = new List<string> { "1.0.1.0" };
			// In exclusion mode a listed version comes back unchanged and an unlisted one gives an
			// empty string.
			Assert.Equal("1.0.1.0", Autopatcher.GetNextVersion(excluded, "1.0.1.0", true));
			Assert.Equal(string.Empty, Autopatcher.GetNextVersion(excluded, "1.0.2.0", true));
		}

		[Fact]
		public void VersionStringsAreValidatedAsDottedNumbers()
		{
			Assert.True(Autopatcher.ValidateVersionString("1.0.2.0"));
			Assert.False(Autopatcher.ValidateVersionString(null));
			Assert.False(Autopatcher.ValidateVersionString("1.0.x"));
		}

		[Fact]
		public void Md5HashIsComparedIgnoringCase()
		{
			File.WriteAllText(Handler.GameDir + "file.bin", "abc");

			// The MD5 of "abc"; the upper-case form also passes because the comparison ignores
			// case, while CalcedHash stays lower-case.
			Assert.True(Md5Password.VerifyMd5Hash(Handler.GameDir + "file.bin", "9098b617171e5464c43a69093fed6963"));
			Assert.Equal("9098b617171e5464c43a69093fed6963", Handler.CalcedHash);
			Assert.True(Md5Password.VerifyMd5Hash(Handler.GameDir + "file.bin", "90DAD17FCFF9DC007EECF3757E79146E"));
			Assert.False(Md5Password.VerifyMd5Hash(Handler.GameDir + "file.bin", "00000000000000000000000000000000"));
		}

		[Fact]
		public void ZipIsExtractedOverOlderFilesAndNonZipGivesFalse()
		{
			var folder = Handler.GameDir + "game";
			Directory.CreateDirectory(folder);
			File.WriteAllText(Path.Combine(folder, "data.txt"), "old");
			using (var zip = new ZipFile())
			{
				zip.AddEntry("data.txt", "new");
				zip.Save(Handler.GameDir + "patch.zip");
			}
			// Content that is not a zip makes ZipFile.Read throw, so the extraction returns false.
			File.WriteAllText(Handler.GameDir + "broken.zip", "no zip");

			Assert.True(Autopatcher.DotNetZipExtract(Handler.GameDir + "patch.zip", folder));
			Assert.Equal("new", File.ReadAllText(Path.Combine(folder, "data.txt")));
			Assert.False(Autopatcher.DotNetZipExtract(Handler.GameDir + "broken.zip", folder));
		}

		[Fact]
		public void FetchRemoteReadsTextAndFailsQuietlyOrThrows()
		{
			Assert.Contains("Version 1.0.2.0", Autopatcher.FetchRemote(ServerUrl("en_changelog.txt"), false));
			Assert.Equal(string.Empty, Autopatcher.FetchRemote(ServerUrl("missing.txt"), false));
			// With throwOnError true the exception reaches the caller after it is logged.
			Assert.ThrowsAny<Exception>(() => Autopatcher.FetchRemote(ServerUrl("missing.txt"), true));
		}
	}
}
