/*
 * Loads the local XML settings into Handler, and downloads the remote XML settings through
 * Autopatcher.FetchRemote. ReadRemoteConfig fills the remote fields, keeps the parsed tree in
 * _remoteConfig and then reads the patch for the last listed version. ReadPatchPorperties searches
 * only that kept tree, so it returns false until a remote read has succeeded. WriteConfig and
 * ReadConfigValue work on files directly under Handler.GameDir.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace BriviZa
{
	/// <summary>
	/// Reads the local config (OBSAFEN_Launcher_Config.xml) and the remote config of the update server into Handler.
	/// Element names are the Handler names they fill.
	/// </summary>
	public static class ConfigManager
	{
		private const string LocalConfigFile = "OBSAFEN_Launcher_Config.xml";

		/// <summary>
		/// Null until the first successful remote read; kept so that patches for other versions can
		/// be looked up without fetching again.
		/// </summary>
		private static XElement _remoteConfig;

		public static bool ReadLocalConfig(string path)
		{
			try
			{
				var config = XElement.Load(path);
				Handler.RemoteConfigUrl = (string)config.Element("RemoteConfigUrl");
				// A missing element gives a null string that Parse rejects, so the method returns
				// false. Fields assigned before the failing element keep their new values.
				Handler.SoundVolumeValue = double.Parse((string)config.Element("SoundVolume"), CultureInfo.CurrentCulture);
				Handler.SoundIsMuted = bool.Parse((string)config.Element("SoundIsMuted"));
				Handler.IsNeedingDeploy = bool.Parse((string)config.Element("ForceReinstall"));
				return true;
			}
			catch (Exception xAll)
			{
				Log.Write($"[ERROR] Could not read local config {path}:\n{xAll}");
				return false;
			}
		}

		public static bool ReadRemoteConfig()
		{
			try
			{
				// Passing true makes a failed download throw into the catch below, so this method
				// returns false.
				var config = XElement.Parse(Autopatcher.FetchRemote(Handler.RemoteConfigUrl, true));
				// A missing element yields null here rather than an exception.
				string Value(string name) => (string)config.Element(name);

				Handler.RemoteLauncherVersion = Value("RemoteLauncherVersion");
				Handler.LauncherPack = Value("LauncherPack");
				Handler.DotNetZipUrl = Value("DotNetZipUrl");
				Handler.PatcherUrl = Value("PatcherUrl");
				Handler.PatcherHash = Value("PatcherHash");
				// A missing VersionList element throws and ends in false; values keep document
				// order.
				Handler.VersionList = config.Element("VersionList").Elements().Select(v => v.Value).ToList();
				Handler.VersionExclusionList = config.Element("VersionExclusionList").Elements().Select(v => v.Value).ToList();
				Handler.GameMediaUrl = Value("GameMediaUrl");
				Handler.GameMediaHash = Value("GameMediaHash");
				Handler.X64Comurl = Value("X64Comurl");
				Handler.X64ComHash = Value("X64ComHash");
				Handler.X86Comurl = Value("X86Comurl");
				Handler.X86ComHash = Value("X86ComHash");
				Handler.X64PrereqUrl = Value("X64PrereqUrl");
				Handler.X86PrereqUrl = Value("X86PrereqUrl");
				Handler.SoundFileUrl = Value("SoundFileUrl");
				Handler.OverlayImage = Value("OverlayImage");
				Handler.ChangelogUrl = Value("ChangelogUrl");
				// The explicit bool conversion throws when the element is missing or is not a
				// boolean, and the method then returns false.
				Handler.TempIsNeedingPatch = (bool)config.Element("TempIsNeedingPatch");
				Handler.TempIsNeedingDeploy = (bool)config.Element("TempIsNeedingDeploy");
				Handler.IsNeedingDllFix = (bool)config.Element("IsNeedingDllFix");
				// The last listed version counts as the remote version; an empty list makes Last
				// throw, so the method returns false.
				Handler.RemoteVersion = Handler.VersionList.Last();

				// Set only after every field was read, so a failed read leaves the previous tree
				// in place.
				_remoteConfig = config;
				return ReadPatchPorperties(Handler.RemoteVersion);
			}
			catch (Exception xAll)
			{
				Log.Write($"[ERROR] Could not read remote config {Handler.RemoteConfigUrl}:\n{xAll}");
				return false;
			}
		}

		/// <summary>
		/// PatchUrl, PatchHash and PatchCleanup of the patch that brings the game to the given version.
		/// </summary>
		public static bool ReadPatchPorperties(string version)
		{
			var patch = _remoteConfig?.Elements("Patch").FirstOrDefault(p => (string)p.Attribute("Version") == version);

			if (patch == null)
			{
				Log.Write($"[ERROR] The remote config holds no patch for version {version}");
				return false;
			}

			Handler.PatchUrl = (string)patch.Attribute("Url");
			Handler.PatchHash = (string)patch.Attribute("Hash");
			// A patch without Cleanup children gives an empty list.
			Handler.PatchCleanup = patch.Elements("Cleanup").Select(c => c.Value).ToList();
			return true;
		}

		public static void WriteConfig(string key, string value)
		{
			// The file must already exist, or Load throws and nothing is caught. SetElementValue
			// overwrites an existing element and adds a missing one.
			var config = XElement.Load(Handler.GameDir + LocalConfigFile);
			config.SetElementValue(key, value);
			config.Save(Handler.GameDir + LocalConfigFile);
		}

		public static string ReadConfigValue(string file, string key)
		{
			// Gives null when the element is missing.
			return (string)XElement.Load(Handler.GameDir + file).Element(key);
		}
	}
}
