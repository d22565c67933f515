/*
 * Static fields shared by every class of the launcher without any locking: ConfigManager fills the
 * config values, while Autopatcher and Md5Password write the update-flow values. All file paths
 * are built as GameDir plus a relative name. CleanupFiles deletes the files that a patch lists.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace BriviZa
{
	/// <summary>
	/// Shared state of the launcher: local and remote config values and the progress of the update flow.
	/// </summary>
	public static partial class Handler
	{
		/// <summary>
		/// Must end with a directory separator, since every path is formed by plain concatenation,
		/// as in GameDir + "OBSAFEN_Launcher.log".
		/// </summary>
		public static string GameDir;
		public static bool IsLegacy;
		public static Version LocalLauncherVersion;

		// Local config
		public static string RemoteConfigUrl;
		public static double SoundVolumeValue;
		public static bool SoundIsMuted;
		public static bool IsNeedingDeploy;

		// Remote config
		public static string RemoteLauncherVersion;
		public static string LauncherPack;
		public static string DotNetZipUrl;
		public static string PatcherUrl;
		public static string PatcherHash;
		/// <summary>
		/// Start empty rather than null, so code that runs before a remote read sees no versions;
		/// ReadRemoteConfig replaces both lists.
		/// </summary>
		public static List<string> VersionList = new List<string>();
		public static List<string> VersionExclusionList = new List<string>();
		public static string RemoteVersion;
		public static string GameMediaUrl;
		public static string GameMediaHash;
		public static string X64Comurl;
		public static string X64ComHash;
		public static string X86Comurl;
		public static string X86ComHash;
		public static string X64PrereqUrl;
		public static string X86PrereqUrl;
		public static string SoundFileUrl;
		public static string OverlayImage;
		public static string ChangelogUrl;
		public static bool TempIsNeedingPatch;
		public static bool TempIsNeedingDeploy;
		public static bool IsNeedingDllFix;
		public static string PatchUrl;
		public static string PatchHash;
		public static List<string> PatchCleanup = new List<string>();

		// Update flow
		public static string LocalVersion = "0.0.0.0";
		public static string NextVersion;
		public static string PatchName;
		public static string GameMediaName;
		public static string X64ComName;
		public static string X86ComName;
		public static string X64PrereqName;
		public static string X86PrereqName;
		public static bool IsNeedingPatch;
		public static bool IgnoreVersionCheck;
		public static bool FinishAfterDownload;
		public static bool IsDownloading;
		public static bool SkipDownload;
		/// <summary>
		/// Follows the bitness of the operating system, not of the process, and is computed once
		/// when the type is first used.
		/// </summary>
		public static string Arch = Environment.Is64BitOperatingSystem ? "x64" : "x86";
		public static string TempPath = Path.GetTempPath();
		/// <summary>
		/// Starts as the system temp folder.
		/// </summary>
		public static string TempDlPath = TempPath;
		/// <summary>
		/// Lower-case hex of the last file checked by Md5Password.VerifyMd5Hash.
		/// </summary>
		public static string CalcedHash;
		public static string ChangelogText = "Welcome to Stonewater Vale!";

		public static void CleanupFiles(List<string> files)
		{
			foreach (var file in files)
			{
				// Names are relative to GameDir. Missing files are skipped without a log line, and
				// a failed delete throws to the caller.
				if (File.Exists(GameDir + file))
				{
					File.Delete(GameDir + file);
					Log.Write($"[INFO] Removed {file}");
				}
			}
		}
	}
}
