/*
 * Keeps the installed game version in the current user's registry, walks a version list to find
 * the next version, checks version strings, extracts zip archives and downloads text. Failures are
 * logged through Log.Write, which writes under Handler.GameDir, so GameDir must be set first.
 * GetLocalVersion fills Handler.LocalVersion, and GetNextVersion reads that value when it gets an
 * empty version, so it must run before that call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Ionic.Zip;
using Microsoft.Win32;

namespace BriviZa
{
	public static class Autopatcher
	{
		public const string RegistryKeyName = @"Software\OBSAFEN_Launcher";

		/// <summary>
		/// Reads the installed game version from the registry into Handler.LocalVersion, "0.0.0.0" when none is stored.
		/// </summary>
		public static bool GetLocalVersion()
		{
			try
			{
				using (var key = Registry.CurrentUser.OpenSubKey(RegistryKeyName))
				{
					Handler.LocalVersion = key?.GetValue("Version") as string ?? "0.0.0.0";
				}
				return true;
			}
			catch (Exception xAll)
			{
				Log.Write($"[ERROR] Could not read the local version from the registry:\n{xAll}");
				return false;
			}
		}

		public static void SetLocalVersion(string name, string value)
		{
			// CreateSubKey opens the key or creates it, so the first write also works; exceptions
			// are not caught here.
			using (var key = Registry.CurrentUser.CreateSubKey(RegistryKeyName))
			{
				key.SetValue(name, value);
			}
		}

		/// <summary>
		/// The entry after version (after LocalVersion when version is empty), "0.0.0.0" when there is none.
		/// For the exclusion list (isExclusionList): version itself when the list holds it, else an empty string.
		/// </summary>
		public static string GetNextVersion(List<string> versions, string version, bool isExclusionList = false)
		{
			if (isExclusionList)
			{
				return versions.Contains(version) ? version : string.Empty;
			}

			var index = versions.IndexOf(string.IsNullOrEmpty(version) ? Handler.LocalVersion : version);
			return index >= 0 && index + 1 < versions.Count ? versions[index + 1] : "0.0.0.0";
		}

		public static bool ValidateVersionString(string version)
		{
			return version != null && Regex.IsMatch(version, @"^\d+(\.\d+){1,3}$");
		}

		public static bool DotNetZipExtract(string zip, string folder)
		{
			try
			{
				using (var archive = ZipFile.Read(zip))
				{
					// Existing files in folder are replaced without a prompt, so the archive's
					// contents win over older copies.
					archive.ExtractAll(folder, ExtractExistingFileAction.OverwriteSilently);
				}
				Log.Write($"[INFO] Extracted {zip} to {folder}");
				return true;
			}
			catch (Exception xAll)
			{
				Log.Write($"[ERROR] Could not extract {zip}:\n{xAll}");
				return false;
			}
		}

		public static string ReadFile(string path)
		{
			return File.ReadAllText(path);
		}

		public static string FetchRemote(string url, bool throwOnError)
		{
			try
			{
				using (var client = new WebClient { Encoding = Encoding.UTF8 })
				{
					client.Headers.Add(HttpRequestHeader.UserAgent, "Other");
					return client.DownloadString(url);
				}
			}
			catch (Exception xAll)
			{
				Log.Write($"[ERROR] Could not fetch {url}:\n{xAll}");
				// With throwOnError the exception goes on to the caller after logging; otherwise
				// the caller gets an empty string.
				if (throwOnError)
				{
					throw;
				}
				return string.Empty;
			}
		}
	}
}
