/*
 * Keeps an installed game in step with the versions published remotely, then starts it. The
 * constructor sets the install folder, reads the stored version and self-updates before the window
 * is built. CheckUpdate then chooses between a full install, a components install and a chain of
 * patches. Each download's completion feeds PostLegacyDownload, which verifies, extracts and
 * cleans up, saves the version reached, and starts the next download through PrepareNextVersion
 * and CompareVersions until Finish enables Play. All steps share state through static Handler
 * fields such as LocalVersion, NextVersion, RemoteVersion and the IsNeeding and
 * FinishAfterDownload flags.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.ComponentModel;
using static System.Environment;
using System.Globalization;
using System.Threading.Tasks;
using Ionic.Zip;

namespace BriviZa
{
	/// <summary>
	/// Interaktionslogik für MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window
	{
		/// <summary>
		/// All start-up work runs inside one try, so any failure is logged, shown in a message box
		/// and rethrown, and the window is then not constructed.
		/// </summary>
		public MainWindow()
		{
			try
			{
				// Called first, before any file or network work, with a fixed GUID string as its
				// identifier.
				WpfSingleInstance.Make("{CAEE8D2C-1E5B-40E6-A036-E98B2A92C9F7}");

				// GameDir ends in a backslash because every later path is built by plain
				// concatenation onto it, e.g. GameDir + "OBSAFEN.exe".
				Handler.GameDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\";

				// The old log is deleted before the first Log.Write, so each run starts a fresh
				// log file.
				if (File.Exists(Handler.GameDir + "OBSAFEN_Launcher.log"))
				{
					File.Delete(Handler.GameDir + "OBSAFEN_Launcher.log");
				}

				Log.Write($"[INFO] Initializing....");

				var osID = OSVersion.Platform;
				var osBuild = OSVersion.Version.Build;

				// Build numbers below 9200 (Windows versions before Windows 8) turn on legacy
				// mode. ChangelogText reads that flag to download the changelog to a file instead
				// of calling FetchRemote.
				if ((osBuild < 9200 && osID == PlatformID.Win32NT) || (osBuild < 9200 && osID == PlatformID.MacOSX))
				{
					Log.Write($"[INFO] Starting in legacy mode...");
					Handler.IsLegacy = true;
				}

				Log.Write($"[INFO] Starting application in {Handler.GameDir}");
				Log.Write($"[INFO] The current operating System identifier is {(int)osID} and the build number is {osBuild}");

				// A failed read only warns; start-up carries on with whatever LocalVersion holds.
				if (!Autopatcher.GetLocalVersion())
				{
					MessageBox.Show("Error thrown while fetching from registry.\nPlease consult the OBSAFEN_Launcher.log for more information.", "Error fetching from registry");
				}

				// SelfUpdate runs before InitializeComponent because it may start the patcher and
				// exit the process, in which case no window is built.
				SelfUpdate();

				InitializeComponent();

			}
			catch (Exception xAll)
			{
				Log.Write($"[ERROR] Could not initialize components:\n{xAll}");
				MessageBox.Show("Error thrown while initializing.\nPlease consult the OBSAFEN_Launcher.log for more information.", "Error starting application");
				throw;
			}
		}
		/// <summary>
		/// Makes sure DotNetZip.dll and the patcher are present, and re-fetches the patcher if its
		/// MD5 differs from PatcherHash. If the remote launcher version differs, it hands over to
		/// the patcher. The local config is read before the remote one, and either failure throws
		/// into the constructor's catch.
		/// </summary>
		private void SelfUpdate()
		{
			const string dotNetZip = @"DotNetZip.dll";

			// Null when there is no entry assembly; the method then stops after the file checks
			// and skips the launcher version comparison.
			Handler.LocalLauncherVersion = Assembly.GetEntryAssembly()?.GetName().Version;

			if (!ConfigManager.ReadLocalConfig(Handler.GameDir + "OBSAFEN_Launcher_Config.xml"))
			{
				throw new Exception("Could not read local config file");
			}

			// These ServicePointManager settings are process-wide: TLS 1.2, plus a callback that
			// accepts a certificate only when there are no policy errors. The same block is
			// repeated before each download in this class.
			ServicePointManager.Expect100Continue = true;
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
			ServicePointManager.ServerCertificateValidationCallback =
				(s, cert, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;

			WebClient wC = new WebClient();
			wC.Headers.Add(HttpRequestHeader.UserAgent, "Other");

			if (!ConfigManager.ReadRemoteConfig())
			{
				throw new Exception("Could not read remote config file");
			}

			// DotNetZip.dll is the library behind the Ionic.Zip namespace this file imports. It is
			// fetched only when absent, without a hash check.
			if (!File.Exists(Handler.GameDir + dotNetZip))
			{
				wC.DownloadFile(Handler.DotNetZipUrl, Handler.GameDir + dotNetZip);
			}

			if (!File.Exists(Handler.GameDir + "ObsaFen-Patcher.exe"))
			{
				wC.DownloadFile(Handler.PatcherUrl, Handler.GameDir + @"ObsaFen-Patcher.exe");
			}

			// A patcher that exists but whose MD5 hash differs from PatcherHash is downloaded one
			// more time.
			if (!Md5Password.VerifyMd5Hash(Handler.GameDir + @"ObsaFen-Patcher.exe", Handler.PatcherHash))
			{
				wC.DownloadFile(Handler.PatcherUrl, Handler.GameDir + @"ObsaFen-Patcher.exe");
			}

			if (Handler.LocalLauncherVersion == null)
			{
				return;
			}

			var launcherArgs = Environment.GetCommandLineArgs();

			// The second command-line argument is compared with a fixed string and only produces a
			// log line.
			if (launcherArgs.Length > 1 && (launcherArgs[1] == "933120571909770"))
			{
				Log.Write($"Launcher Update success!");
			}

			if (Handler.RemoteLauncherVersion != Handler.LocalLauncherVersion.ToString() && Handler.RemoteLauncherVersion.Length >= Handler.LocalLauncherVersion.ToString().Length)
			{
				// The file is hashed again just before it is started; a mismatch now throws
				// instead of downloading a third time.
				if (!Md5Password.VerifyMd5Hash(Handler.GameDir + @"ObsaFen-Patcher.exe", Handler.PatcherHash))
				{
					throw new Exception("Could not verify patcher file");
				}

				// The patcher receives LauncherPack as its argument, and the launcher exits at
				// once with code 0.
				new Process
				{
					StartInfo =
					{
						UseShellExecute = true,
						FileName = Handler.GameDir + "ObsaFen-Patcher.exe",
						Arguments = Handler.LauncherPack
					}
				}.Start();

				Environment.Exit(0);
			}

		}
		private void CheckUpdate(object sender, EventArgs e)
		{

			try
			{
				// Each local file name is the last URL segment, e.g. "a/b/patch.zip" gives
				// "patch.zip". PrepareNextVersion later overwrites PatchName.
				Handler.PatchName = Handler.PatchUrl.Split('/').Last();
				Handler.GameMediaName = Handler.GameMediaUrl.Split('/').Last();
				Handler.X64ComName = Handler.X64Comurl.Split('/').Last();
				Handler.X86ComName = Handler.X86Comurl.Split('/').Last();
				Handler.X64PrereqName = Handler.X64PrereqUrl.Split('/').Last();
				Handler.X86PrereqName = Handler.X86PrereqUrl.Split('/').Last();

				// When already current, NextVersion is set to LocalVersion. CompareVersions then
				// gets equal versions and goes to Finish unless IsNeedingDeploy is set.
				if (Handler.LocalVersion == Handler.RemoteVersion)
				{
					Handler.NextVersion = Handler.LocalVersion;
				}

				// Outside the two markers, an outdated install works out its first pending version
				// here.
				if (Handler.LocalVersion != "0.0.0.0" && Handler.LocalVersion != "0.0.0.1" && Handler.LocalVersion != Handler.RemoteVersion)
				{
					PrepareNextVersion(false, false);
				}

				Log.Write($"[INFO] Checking for updates...");

				// TempIsNeedingPatch takes effect only when an update is pending. IsNeedingPatch
				// later selects the components-then-patches branch in PostLegacyDownload.
				if (Handler.LocalVersion != Handler.RemoteVersion && Handler.TempIsNeedingPatch)
				{
					Handler.IsNeedingPatch = true;
					Log.Write($"[INFO] Enforcing patch for next update predefined, proceeding...");
				}

				if (Handler.IsNeedingDllFix || (Handler.LocalVersion == "0.0.0.1"))
				{
					Log.Write($"[INFO] Installing game components set via config file, proceeding...");
					DownloadPrereqisites();
					ProcessLegacyDownload(Handler.LocalVersion, Handler.Arch == "x64" ? Handler.X64Comurl : Handler.X86Comurl, Handler.Arch == "x64" ? Handler.TempPath + Handler.X64ComName : Handler.TempPath + Handler.X86ComName, Handler.Arch == "x64" ? Handler.X64ComHash : Handler.X86ComHash);
					Handler.LocalVersion = Handler.VersionList[0];
					PrepareNextVersion(false, false);
				}

				if (string.IsNullOrEmpty(Handler.LocalVersion) || string.IsNullOrEmpty(Handler.NextVersion) || (Handler.LocalVersion == "0.0.0.0") 
					|| (Handler.NextVersion == "0.0.0.0") || (Handler.LocalVersion != Handler.RemoteVersion && Handler.TempIsNeedingDeploy))
				{
					ConfigManager.WriteConfig("ForceReinstall", "true");
					Handler.LocalVersion = "0.0.0.0";
					Log.Write($"[INFO] Enforcing full client for next update predefined, proceeding...");
					Handler.IsNeedingDeploy = true;
				}

				Log.Write($"[INFO] Setting local version to {Handler.LocalVersion}");
				Log.Write($"[INFO] Setting next update version to {Handler.NextVersion}");
				Log.Write($"[INFO] Setting remote version to {Handler.RemoteVersion}");
				// Play stays disabled from here until Finish enables it again.
				if (Handler.RemoteVersion != null)
				{
					BtnPlay.IsEnabled = false;

					LabelRemoteVersion.Content = Handler.RemoteVersion;
					LabelLocalVersion.Content = Handler.LocalVersion;
					// Green means current; red means an update is pending.
					LabelLocalVersion.Foreground = Handler.LocalVersion == Handler.RemoteVersion ? Brushes.YellowGreen : Brushes.Red;
				}

				LauncherVerCaption.Content = Assembly.GetEntryAssembly()?.GetName().Name + " Version " + Handler.LocalLauncherVersion?.ToString();

				var soundUrl = Handler.SoundFileUrl.Replace("https://", "http://");

				Handler.MediaPlayer.Open(new Uri(soundUrl, UriKind.Absolute));
				Handler.MediaPlayer.Play();
				// Media_Ended rewinds and replays, so the track loops.
				Handler.MediaPlayer.MediaEnded += Media_Ended;

				// Stored volume uses a 0 to 10 scale and MediaPlayer.Volume takes 0 to 1, so 7
				// becomes 0.7. Values above 10 are ignored and leave the defaults in place.
				if (Handler.SoundVolumeValue <= 10)
				{
					VolumeSlider.Value = Handler.SoundVolumeValue;
					Handler.MediaPlayer.Volume = Handler.SoundVolumeValue / 10;
				}

				// Muting follows either a zero volume or the saved flag, which bool.ToString
				// writes as "True" or "False".
				if (ConfigManager.ReadConfigValue("OBSAFEN_Launcher_Config.xml", "SoundIsMuted") == "True" ||
					VolumeSlider.Value == 0)
				{
					Handler.MediaPlayer.IsMuted = true;
					VolumeToggle.IsChecked = true;
				}

				// Starts the first download, or calls Finish when the versions already match.
				CompareVersions(Handler.LocalVersion, Handler.NextVersion);
			}

			catch (Exception xAll)
			{
				Log.Write($"[ERROR] Error while checking for updates:\n{xAll}");
				throw;
			}
		}
		/// <summary>
		/// Chooses the version after the current one and loads its patch data into Handler.
		/// useExistingVersion starts from NextVersion instead of an empty string. preUpdate is
		/// stored in IgnoreVersionCheck, which later makes PostLegacyDownload run this method once
		/// more in normal mode.
		/// </summary>
		private void PrepareNextVersion(bool useExistingVersion, bool preUpdate)
		{
			try
			{
				string nextVer = useExistingVersion ? Handler.NextVersion : String.Empty;
				Handler.IgnoreVersionCheck = preUpdate;

				// Once the remote version is reached nothing changes, including NextVersion and
				// FinishAfterDownload.
				if (nextVer == Handler.RemoteVersion) return;

				if (preUpdate)
				{
					// In preUpdate mode, if GetNextVersion over the exclusion list returns
					// something other than the current version, the download for NextVersion
					// starts here. nextVer itself is not advanced.
					if (nextVer != Autopatcher.GetNextVersion(Handler.VersionExclusionList, nextVer, true))
					{
						CompareVersions(Handler.NextVersion, Handler.RemoteVersion);
					}
				}
				else
				{
					// Steps through VersionList, repeating while the candidate equals
					// GetNextVersion's result for it over VersionExclusionList. The loop ends on
					// the first candidate for which the two differ.
					do
					{
						nextVer = Autopatcher.GetNextVersion(Handler.VersionList, nextVer);
					} while (nextVer == Autopatcher.GetNextVersion(Handler.VersionExclusionList, nextVer, true));
				}

				Handler.NextVersion = nextVer;

				if (nextVer == "0.0.0.0")
				{
					Handler.IsNeedingDeploy = true;
					return;
				}

				// A false result becomes FileNotFoundException, so the catch below logs a
				// config-specific message before rethrowing.
				if (!ConfigManager.ReadPatchPorperties(Handler.NextVersion))
				{
					throw new FileNotFoundException();
				}

				Handler.PatchName = "patch_" + nextVer.Replace(".", "_") + ".zip";

				// Reaching the remote version marks this as the last download, so
				// PostLegacyDownload calls Finish afterwards.
				if (nextVer == Handler.RemoteVersion)
				{
					Handler.FinishAfterDownload = true;
				}

				Console.WriteLine(Handler.PatchUrl);
				Console.WriteLine(Handler.PatchHash);
			}
			catch (FileNotFoundException)
			{
				Log.Write($"[ERROR] Failed to fetch data for next patch, does the config file exist?");
				throw;
			}
			catch (Exception xAll)
			{
				Log.Write($"[ERROR] Could not prepare next version:\n{xAll}");
				throw;
			}
		}
		/// <summary>
		/// Starts one download: the full game media when IsNeedingDeploy is set, otherwise the
		/// patch prepared in Handler. With equal versions and no deploy pending, it finishes
		/// instead. The remoteVersion argument travels with the download and returns to
		/// PostLegacyDownload as the version just installed.
		/// </summary>
		private void CompareVersions(string localVersion, string remoteVersion)
		{
			try
			{
				if (localVersion != remoteVersion || Handler.IsNeedingDeploy)
				{
					if (Handler.IsNeedingDeploy)
					{
						PB_lbl.Content = "Downloading Game Data...";

						Log.Write($"[INFO] Proceeding to install base game...");

						ProcessLegacyDownload(remoteVersion, Handler.GameMediaUrl, Handler.TempPath + Handler.GameMediaName, Handler.GameMediaHash);
					}

					else
					{
						PB_lbl.Content = "Updating...";

						Log.Write($"[INFO] Detected an update, proceeding...");

						ProcessLegacyDownload(remoteVersion, Handler.PatchUrl, Handler.TempPath + Handler.PatchName, Handler.PatchHash);
					}
				}
				else
				{
					Finish();
				}
			}
			catch (Exception xAll)
			{
				Log.Write($"[ERROR] Could not process update versions:\n{xAll}");
				throw;
			}
		}
		/// <summary>
		/// Starts an asynchronous download whose completion calls PostLegacyDownload with the same
		/// version, path and hash. IsDownloading stays true until the completion handler runs, and
		/// meanwhile it blocks DownloadPrereqisites.
		/// </summary>
		private void ProcessLegacyDownload(string remoteVersion, string fileUrl, string downloadPath, string hash)
		{
			ServicePointManager.Expect100Continue = true;
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
			ServicePointManager.ServerCertificateValidationCallback =
				(s, cert, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;

			var uri = new Uri(fileUrl);
			WebClient dlClient = new WebClient();

			Handler.IsDownloading = true;

			// SkipDownload reuses whatever file is already at downloadPath and goes straight to
			// verification.
			if (Handler.SkipDownload)
			{
				Handler.IsDownloading = false;
				PostLegacyDownload(remoteVersion, downloadPath, hash);
				return;
			}

			try
			{
				dlClient.DownloadProgressChanged += (_, e) =>
				{
					
					var bytesIn = e.BytesReceived;
					var totalBytes = e.TotalBytesToReceive;
					// Sizes are shown in decimal megabytes, e.g. 52,428,800 bytes shows as 52.
					var megaBytesIn = (int)(bytesIn / 1000000);
					var totalMegaBytes = (int)(totalBytes / 1000000);

					// TotalBytesToReceive is -1 when the server sends no length; the bar and label
					// are then left unchanged.
					if (totalBytes > -1)
					{
						PB.Value = e.ProgressPercentage;
						DL_lbl_status.Visibility = Visibility.Visible;
						DL_lbl_status.Content = (megaBytesIn.ToString() + " of " + totalMegaBytes.ToString() + "mb downloaded...");
					}
				};

				// The three strings are the user state. Downloader_DownloadFileCompleted reads
				// them back by index 0, 1 and 2, so their order must not change.
				dlClient.DownloadFileAsync(uri, downloadPath, new[] { remoteVersion, downloadPath, hash });
				dlClient.DownloadFileCompleted += Downloader_DownloadFileCompleted;
			}
			catch (Exception xAll)
			{
				Log.Write("[ERROR] Error while downloading: ", xAll.Message);
				throw;
			}
		}
		/// <summary>
		/// Unpacks the user state set in ProcessLegacyDownload. Error and cancellation are not read
		/// here; PostLegacyDownload decides by whether the file exists and passes its hash check.
		/// </summary>
		private void Downloader_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
		{
			var deliveredArgs = (string[])e.UserState;
			var currentVersion = deliveredArgs[0];
			var downloadPath = deliveredArgs[1];
			var hash = deliveredArgs[2];

			DL_lbl_status.Visibility = Visibility.Hidden;

			Handler.IsDownloading = false;

			PostLegacyDownload(currentVersion, downloadPath, hash);
		}
		/// <summary>
		/// Handles one finished download: verify, extract into GameDir, clean up, then save
		/// progress and start the next step. Being async void, it leaves the UI thread free while
		/// work runs on pool threads. Each await resumes on the UI thread, which is why labels can
		/// be set between steps.
		/// </summary>
		private async void PostLegacyDownload(string currentVersion, string downloadPath, string hash)
		{
			Log.Write($"[INFO] Successfully downloaded files for version {currentVersion}...");

			var fileLoc = new FileInfo(downloadPath);

			if (fileLoc.Exists)
			{
				PB_lbl.Content = "Verifying...";

				// ChecksumHandler throws InvalidDataException on a hash mismatch; that case
				// deletes the file and shuts the launcher down.
				var hashsumTask = Task.Factory.StartNew(() => ChecksumHandler(downloadPath, hash));

				try { await hashsumTask; }
				catch (InvalidDataException)
				{
					fileLoc.Delete();
					MessageBox.Show("Problem with download\nPlease run the launcher again.", "Error while downloading");
					Log.Write($"[ERROR] Downloaded file failed verification, exiting...");
					Log.Write($"[ERROR] Please run the launcher again.");
					Application.Current.Shutdown();
					return;
				}
				catch (Exception) when (hashsumTask.Exception is AggregateException ae)
				{
					// await rethrows only the first inner exception, so the filter takes the
					// task's AggregateException to log every inner one. The chain then continues
					// to extraction.
					foreach (var e in ae.InnerExceptions)
					{
						Log.Write("[ERROR] Thrown in thread hashsumTask: ", e.Message);
					}
				}

				PB_lbl.Content = "Installing...";

				// TryExtract may retry with message boxes, and on final failure it closes the
				// window through the Dispatcher.
				var extractTask = Task.Factory.StartNew(() => TryExtract(downloadPath, Handler.GameDir, true));

				try { await extractTask; }
				catch (Exception) when (extractTask.Exception is AggregateException ae)
				{
					foreach (var e in ae.InnerExceptions)
					{
						Log.Write("[ERROR] Thrown in thread extractTask: ", e.Message);
					}
				}

				PB_lbl.Content = "Cleaning up...";

				// As with the checksum step, errors from extraction and cleanup are only logged
				// and do not stop the chain.
				var postPatchTask = Task.Factory.StartNew(() => Handler.CleanupFiles(Handler.PatchCleanup));

				try { await postPatchTask; }
				catch (Exception) when (postPatchTask.Exception is AggregateException ae)
				{
					foreach (var e in ae.InnerExceptions)
					{
						Log.Write("[ERROR] Thrown in thread cleanupTask: ", e.Message);
					}
				}

				if (!Handler.FinishAfterDownload && Handler.LocalVersion == "0.0.0.1")
				{
					Log.Write($"[INFO] Local version was 0.0.0.1, setting to {Handler.VersionList[0]}");
					Handler.LocalVersion = Handler.VersionList[0];
					currentVersion = Handler.VersionList[0];
				}

				// IgnoreVersionCheck is set when the last PrepareNextVersion ran with preUpdate.
				// This re-runs it in normal mode, starting from NextVersion, to move NextVersion
				// forward.
				if (!Handler.FinishAfterDownload && Handler.IgnoreVersionCheck)
				{
					PB_lbl.Content = "Updating...";

					var preInstallTask = Task.Factory.StartNew(() => PrepareNextVersion(true, false));

					try { await preInstallTask; }
					catch (Exception) when (preInstallTask.Exception is AggregateException ae)
					{
						foreach (var e in ae.InnerExceptions)
						{
							Log.Write("[ERROR] Thrown in thread patchingTask01: ", e.Message);
						}
					}
				}

				if (!Handler.FinishAfterDownload && Handler.IsNeedingDeploy)
				{
					Handler.IsNeedingDeploy = false;
					Handler.LocalVersion = "0.0.0.1";
					LabelLocalVersion.Content = Handler.LocalVersion;
					ConfigManager.WriteConfig("ForceReinstall", "false");
					Handler.NextVersion = Handler.VersionList[0];
					Autopatcher.SetLocalVersion("Version", "0.0.0.1");
					Log.Write($"[INFO] Successfully installed base game, installing components...");
					PB_lbl.Content = "Updating...";
					ProcessLegacyDownload(Handler.LocalVersion, Handler.Arch == "x64" ? Handler.X64Comurl : Handler.X86Comurl,
						Handler.TempDlPath + (Handler.Arch == "x64" ? Handler.X64ComName : Handler.X86ComName),
						Handler.Arch == "x64" ? Handler.X64ComHash : Handler.X86ComHash);
				}
				else
				{
					// Components are installed and a patch is required. preUpdate mode may itself
					// start the download for NextVersion. The following CompareVersions call, with
					// two equal versions, goes to Finish unless PrepareNextVersion set
					// IsNeedingDeploy again.
					if (!Handler.FinishAfterDownload && (currentVersion == Handler.NextVersion && Handler.IsNeedingPatch))
					{
						Handler.IsNeedingDeploy = false;
						
						PrepareNextVersion(true, true);

						LabelLocalVersion.Content = currentVersion;
						ConfigManager.WriteConfig("ForceReinstall", "false");
						Autopatcher.SetLocalVersion("Version", currentVersion);
						Handler.LocalVersion = currentVersion;

						PB_lbl.Content = "Updating...";
						CompareVersions(Handler.NextVersion, Handler.NextVersion);
						Log.Write($"[INFO] Successfully installed components, installing patches...");
					}

					else if (!Handler.FinishAfterDownload && currentVersion != Handler.RemoteVersion)
					{
						// An intermediate patch: its version is saved before the next one is
						// prepared and downloaded, so the stored version names the last patch
						// installed.
						Log.Write($"[INFO] Saving patch version {currentVersion}");
						Autopatcher.SetLocalVersion("Version", currentVersion);
						LabelLocalVersion.Content = currentVersion;
						Handler.LocalVersion = currentVersion;
						PB_lbl.Content = "Updating...";
						PrepareNextVersion(true, false);
						Log.Write($"[INFO] Installing patch version {Handler.NextVersion}");
						CompareVersions(Handler.LocalVersion, Handler.NextVersion);
					}

					else
					{
						// Reached when FinishAfterDownload is set, or when the installed version
						// already equals RemoteVersion.
						if (Handler.FinishAfterDownload)
						{
							Finish();
						}
						else
						{
							// One more download is queued. The second-to-last listed version is
							// saved, e.g. [1.0, 1.1, 1.2] saves 1.1, with LocalVersion as the
							// fallback for shorter lists. The patch for NextVersion is then
							// fetched, and its completion reaches Finish.
							Handler.FinishAfterDownload = true;
							var preRemoteVer = Handler.VersionList.Count >= 2 ? Handler.VersionList[Handler.VersionList.Count - 2] : Handler.LocalVersion;
							Log.Write($"[INFO] Saving patch version {preRemoteVer}");
							Autopatcher.SetLocalVersion("Version", preRemoteVer);
							LabelLocalVersion.Content = preRemoteVer;
							Handler.LocalVersion = preRemoteVer;
							PB_lbl.Content = "Updating...";
							ProcessLegacyDownload(Handler.NextVersion, Handler.PatchUrl, Handler.TempDlPath + Handler.PatchName, Handler.PatchHash);
						}
					}
				}
			}
			else
			{
				// A file missing after the download ends the launcher after a message.
				MessageBox.Show("Problem with download\nPlease run the launcher again.", "Error while downloading");
				Log.Write($"[ERROR] Encountered a problem with download, exiting...");
				Log.Write($"[ERROR] Please run the launcher again.");
				Application.Current.Shutdown();
			}
		}
		/// <summary>
		/// Marks the install as current: saves RemoteVersion as the local version, clears the
		/// deploy and patch flags and ForceReinstall, and enables Play.
		/// </summary>
		private void Finish()
		{
			Autopatcher.SetLocalVersion("Version", Handler.RemoteVersion);
			Log.Write($"[INFO] Successfully installed patches!");
			Log.Write($"[INFO] Game is up-to-date!");
			Handler.LocalVersion = Handler.RemoteVersion;
			Handler.IsNeedingDeploy = false;
			Handler.IsNeedingPatch = false;
			ConfigManager.WriteConfig("ForceReinstall", "false");
			Autopatcher.SetLocalVersion("Version", Handler.RemoteVersion);
			LabelLocalVersion.Content = Handler.RemoteVersion;
			LabelLocalVersion.Foreground = Brushes.YellowGreen;
			BtnPlay.IsEnabled = true;
			DL_lbl_status.Visibility = Visibility.Hidden;
			PB_lbl.Content = "Up-To-Date!";
			PB.Value = 100;
		}
		/// <summary>
		/// Runs on a pool thread from PostLegacyDownload. Each failed pass shows a retry box.
		/// attempts goes from 0 to 3, so there are at most four extraction calls, and once the
		/// fourth is reached the IOException at attempts == 3 is raised after it.
		/// </summary>
		private void TryExtract(string zipPath, string extractPath, bool overwrite)
		{
			var extracted = false;
			short attempts = 0;
			try
			{
				do
				{
					var fi = new FileInfo(zipPath);

					if (fi.Exists)
					{
						extracted = Autopatcher.DotNetZipExtract(zipPath, extractPath);
						if (!extracted)
						{
							MessageBox.Show("Couldn't extract all files. Please make sure there is enough space on the disk, no files are in use and you have permission to write into this directory.\nPress OK to try again...",
								"Failed to extract files", MessageBoxButton.OK, MessageBoxImage.Exclamation);
						}

						if (attempts == 3)
							throw new IOException("Failed to extract files to target directory");

						attempts++;
					}
				} while (extracted == false && attempts <= 3);
			}
			catch (IOException ioExc)
			{
				// An IOException, from the attempt limit or from extraction, opens the log file
				// with its default program. It then closes the window through Dispatcher.Invoke,
				// because this code is not on the UI thread.
				Log.Write($"[ERROR] Thrown while extracting files: {ioExc}");
				MessageBox.Show("Failed to extract files to target directory. Please send the log file OBSAFEN_Launcher.log to the developer(s) for inspection.",
					"Error while extracting", MessageBoxButton.OK, MessageBoxImage.Hand);
				new Process
				{
					StartInfo =
					{
						UseShellExecute = true,
						FileName = Handler.GameDir + "OBSAFEN_Launcher.log"
					}
				}.Start();
				Dispatcher.Invoke(Close);
			}

			catch (Exception xAll)
			{
				Log.Write($"[ERROR] Thrown while extracting files: {xAll}");
				throw;
			}
		}
		/// <summary>
		/// Raises InvalidDataException on a mismatch so PostLegacyDownload can tell a bad download
		/// from other errors. Handler.CalcedHash is logged as the calculated value.
		/// </summary>
		private void ChecksumHandler(string input, string hash)
		{
			var isIntegrityGood = Md5Password.VerifyMd5Hash(input, hash);

			Log.Write($"[INFO] Comparing MD5 Hash {hash} for file: {input.Split('\\').Last()}");

			if (isIntegrityGood)
			{
				Log.Write($"[INFO] Successfully verified hashes, extracting patch...");
			}
			else
			{
				Log.Write($"[WARN] Checksum did not match. your copy of the game may not be genuine.\n" +
						   "Target(s) to check: {0}\n" +
						   "Input Hash: {1}\n" +
						   "Calculated Hash: {2}\n", input, hash, Handler.CalcedHash);

				throw new InvalidDataException($"Checksum did not match for file: {input.Split('\\').Last()}");
			}
		}
		/// <summary>
		/// Saves the sound settings, starts the game from GameDir with a fixed argument string,
		/// deletes the architecture's components archive from GameDir and shuts the launcher down.
		/// </summary>
		private void BtnPlayClick(object sender, RoutedEventArgs e)
		{
			Directory.SetCurrentDirectory(Handler.GameDir);

			ConfigManager.WriteConfig("SoundIsMuted", Handler.SoundIsMuted.ToString());
			ConfigManager.WriteConfig("SoundVolume", Handler.SoundVolumeValue.ToString(CultureInfo.CurrentCulture));

			try
			{
				new Process
				{
					StartInfo =
					{
						UseShellExecute = true,
						FileName = Handler.GameDir + "OBSAFEN.exe",
						Arguments = @" -XfJX85EUckit0SLIqNqGlA=="
					}
				}.Start();

				File.Delete(Handler.Arch == "x64" ? Handler.GameDir + Handler.X64ComName : Handler.GameDir + Handler.X86ComName);

			}
			catch (DirectoryNotFoundException dirExc)
			{
				// DirectoryNotFoundException and FileNotFoundException derive from IOException, so
				// they must come before its catch. These three are logged and rethrown; any other
				// error closes the window after a message, without shutting down.
				Log.Write($"[ERROR] DirectoryNotFoundException:\n{dirExc}");
				throw;
			}
			catch (FileNotFoundException fileExc)
			{
				Log.Write($"[ERROR] FileNotFoundException:\n{fileExc}");
				throw;
			}
			catch (IOException ioExc)
			{
				Log.Write($"[ERROR] IOException:\n{ioExc}");
				throw;
			}
			catch (Exception xAll)
			{
				MessageBox.Show("Your application install seems to be damaged." + "\n" +
					"Please re-install."
					, "Error while starting the game", MessageBoxButton.OK);

				Log.Write($"[ERROR] while starting game:" + "\n" + "{0}", xAll);

				Close();
				return;
			}

			Log.Write($"[INFO] Game at {Handler.GameDir}OBSAFEN.exe started.");

			Application.Current.Shutdown();
		}
		private void ImgGrid_Initialized(object sender, EventArgs e)
		{
			if (!string.IsNullOrEmpty(Handler.OverlayImage))
			{
				Handler.Images.Add(new BitmapImage(new Uri(Handler.OverlayImage)));
				// The picture shows whichever image is first in Handler.Images.
				imgPicture.Source = Handler.Images[0];
			}
		}
		private void InitLabelLocalVer(object sender, EventArgs e)
		{
			LabelLocalVersion.Content = Handler.LocalVersion;
			LabelLocalVersion.Foreground = Handler.LocalVersion == Handler.RemoteVersion ? Brushes.YellowGreen : Brushes.Red;
		}
		private void InitLabelRemoteVer(object sender, EventArgs e)
		{
			// The label shows a placeholder until RemoteVersion passes validation.
			LabelRemoteVersion.Content = !Autopatcher.ValidateVersionString(Handler.RemoteVersion) ? "checking..." : Handler.RemoteVersion;
		}
		/// <summary>
		/// Legacy mode downloads the changelog to a file, reads it and deletes it, falling back to
		/// a welcome text when the file is absent. Otherwise FetchRemote is used, and a blank
		/// result falls back to Handler.ChangelogText.
		/// </summary>
		private void ChangelogText(object sender, EventArgs e)
		{

			try
			{
				if (Handler.IsLegacy)
				{
					var client = new WebClient
					{
						Headers = { { HttpRequestHeader.UserAgent, "Other" } }
					};

					client.DownloadFile(Handler.ChangelogUrl, Handler.GameDir + "en_changelog.txt");


					var tempIn = @"en_changelog.txt";
					if (new FileInfo(Handler.GameDir + tempIn).Exists)
					{
						Handler.ChangelogText = Autopatcher.ReadFile(Handler.GameDir + tempIn);
						new FileInfo(Handler.GameDir + tempIn).Delete();
						Log.Write("[INFO] Initializing changelog content... done");
					}
					else
					{
						Handler.ChangelogText = "Welcome to Stonewater Vale!";
						Log.Write("[WARN] Cannot find changelog file. Please double-check or assuming fresh-install");
					}
					ChangelogCaption.Text = Handler.ChangelogText;

					return;
				}

				var txtIn = Autopatcher.FetchRemote(Handler.ChangelogUrl, false);
				if (string.IsNullOrWhiteSpace(txtIn))
				{
					txtIn = Handler.ChangelogText;
				}

				ChangelogCaption.Text = txtIn;
			}
			catch (Exception xAll)
			{
				Log.Write($"[ERROR] Changelog: {xAll}");
				throw;
			}
		}
		private void OpenLink(string url)
		{
			try
			{
				// With UseShellExecute the URL goes to the shell, which opens it with the default
				// handler.
				var hRef = new Process();
				hRef.StartInfo.UseShellExecute = true;
				hRef.StartInfo.FileName = url;
				hRef.Start();
				Log.Write($"[INFO] Opened link {hRef.StartInfo.FileName} in default browser");
			}
			catch (Exception xAll)
			{
				Log.Write($"[ERROR] in HandleLinkClick {xAll}");
				throw;
			}
		}
		private void HandleLinkClick(object sender, RequestNavigateEventArgs e)
		{
			try
			{
				new Process
				{
					StartInfo =
					{
						UseShellExecute = true,
						FileName = e.Uri.AbsoluteUri
					}
				}.Start();
				e.Handled = true;
				Log.Write($"[INFO] Opened link {e.Uri.AbsoluteUri} in default browser");
			}
			catch (Exception xAll)
			{
				Log.Write($"[ERROR] in HandleLinkClick {xAll}");
				throw;
			}
		}

		private void OpenLinkDiscord(object sender, RoutedEventArgs e)
		{
			OpenLink(@"https://discord.gg/example");
			e.Handled = true;
		}
		private void OpenLinkWebsite(object sender, RoutedEventArgs e)
		{
			OpenLink(@"https://game.example/");
			e.Handled = true;
		}
		private void OpenLinkTwitter(object sender, RoutedEventArgs e)
		{
			OpenLink(@"https://twitter.com/examplegame");
			e.Handled = true;
		}
		private void OpenLinkCompanyWebsite(object sender, RoutedEventArgs e)
		{
			// Only marks the click handled; no link is opened.
			e.Handled = true;
		}
		private void DragMe_MouseDown(object sender, MouseButtonEventArgs e)
		{
			// DragMove throws InvalidOperationException if the left mouse button is not pressed.
			DragMove();
		}
		private void BtnClose_Click(object sender, RoutedEventArgs e)
		{
			// Sound settings are saved here as well as when Play is clicked.
			ConfigManager.WriteConfig("SoundIsMuted", Handler.SoundIsMuted.ToString());
			ConfigManager.WriteConfig("SoundVolume", Handler.SoundVolumeValue.ToString(CultureInfo.CurrentCulture));
			Close();
		}
		private void BtnMinimize_Click(object sender, RoutedEventArgs e)
		{
			WindowState = WindowState.Minimized;
		}
		private static void Media_Ended(object sender, EventArgs e)
		{
			// Rewinding to 1 ms and replaying loops the track.
			Handler.MediaPlayer.Position = TimeSpan.FromMilliseconds(1);
			Handler.MediaPlayer.Play();
		}
		private void VolumeToggle_Checked(object sender, RoutedEventArgs e)
		{
			Handler.MediaPlayer.IsMuted = true;
			Handler.SoundIsMuted = Handler.MediaPlayer.IsMuted;
		}
		private void VolumeToggle_Unchecked(object sender, RoutedEventArgs e)
		{
			Handler.MediaPlayer.IsMuted = false;
			Handler.SoundIsMuted = Handler.MediaPlayer.IsMuted;
			VolumeToggle.IsChecked = false;
		}
		/// <summary>
		/// Slider values 0 to 10 map to volume 0 to 1. Taken on their own, the two checks below
		/// leave the player muted only when SoundIsMuted is already true and the slider is at 0,
		/// because the second check runs last.
		/// </summary>
		private void VolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			VolumeSlider.Value = e.NewValue;
			Handler.MediaPlayer.Volume = e.NewValue / 10;
			Handler.SoundVolumeValue = e.NewValue;

			if (Handler.SoundIsMuted || VolumeSlider.Value == 0)
			{
				Handler.MediaPlayer.IsMuted = true;
				VolumeToggle.IsChecked = true;
			}

			if (!Handler.SoundIsMuted || VolumeSlider.Value > 0)
			{
				Handler.MediaPlayer.IsMuted = false;
				VolumeToggle.IsChecked = false;
			}
		}
		private void BtnReinstallClick(object sender, RoutedEventArgs e)
		{
			var result = MessageBox.Show("WARNING: This will completely re-download and reinstall the game!" + "\n" +
				"In some cases, it may fix crashes and strange behavior." + "\n" +
				$"This will restart the launcher and download the game for {Handler.Arch}." + "\n\n" +
				"Do you want to proceed?", "Perform a clean install", MessageBoxButton.YesNo, MessageBoxImage.Exclamation);
			switch (result)
			{
				case MessageBoxResult.Yes:
					ConfigManager.WriteConfig("ForceReinstall", "true");
					Autopatcher.SetLocalVersion("Version", "0.0.0.0");
					Process.Start(Application.ResourceAssembly.Location);
					Application.Current.Shutdown();
					break;
				}
		}
		private void BtnPrereqClick(object sender, RoutedEventArgs e)
		{
			PB_lbl.Content = "Please wait...";
			DownloadPrereqisites();
			e.Handled = true;
		}
		/// <summary>
		/// Runs the bundled redistributable installer if it exists and requests shutdown. Otherwise
		/// it downloads the architecture's installer to TempDlPath, and the completion handler
		/// starts it. It refuses to start while IsDownloading is set.
		/// </summary>
		private void DownloadPrereqisites()
		{
			var redistExe = Handler.GameDir + @"Engine\Extras\Redist\en-us\UE4PrereqSetup_x64.exe";

			if (Handler.IsDownloading)
			{
				MessageBox.Show("There is a download in progress. Please wait until no more downloads are being processed.", "Download in progress...");
				return;
			}

			if (File.Exists(redistExe))
			{
				new Process
				{
					StartInfo =
					{
						UseShellExecute = true,
						FileName = redistExe
					}
				}.Start();

				Application.Current.Shutdown();
				return;
			}

			ServicePointManager.Expect100Continue = true;
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
			ServicePointManager.ServerCertificateValidationCallback =
				(s, cert, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;

			var wC = new WebClient
			{
				Headers = { { HttpRequestHeader.UserAgent, "Other" } }
			};

			wC.DownloadProgressChanged += (_, e) =>
			{
				var bytesIn = e.BytesReceived;
				var totalBytes = e.TotalBytesToReceive;
				var megaBytesIn = (int)(bytesIn / 1000000);
				var totalMegaBytes = (int)(totalBytes / 1000000);

				if (totalBytes > -1)
				{
					PB.Value = e.ProgressPercentage;
					DL_lbl_status.Visibility = Visibility.Visible;
					DL_lbl_status.Content = (megaBytesIn.ToString() + " of " + totalMegaBytes.ToString() + "mb downloaded...");
				}
			};
			wC.DownloadFileAsync(new Uri(Handler.Arch == "x64" ? Handler.X64PrereqUrl : Handler.X86PrereqUrl),
				Handler.Arch == "x64" ? Handler.TempDlPath + Handler.X64PrereqName : Handler.TempDlPath + Handler.X86PrereqName);
			wC.DownloadFileCompleted += DownloadPrereqisitesCompleted;
		}
		private void DownloadPrereqisitesCompleted(object sender, AsyncCompletedEventArgs e)
		{
			// The path is rebuilt the same way it was chosen when the download started, so the two
			// must stay in step.
			var fileToStart = Handler.Arch == "x64" ? Handler.TempDlPath + Handler.X64PrereqName : Handler.TempDlPath + Handler.X86PrereqName;
			try
			{
				new Process
				{
					StartInfo =
					{
						UseShellExecute = true,
						FileName = fileToStart
					}
				}.Start();

				PB_lbl.Content = "Up-To-Date!";
				Log.Write($"[INFO] Prerequisities Setup started at {(Handler.Arch == "x64" ? Handler.TempDlPath + Handler.X64PrereqName : Handler.TempDlPath + Handler.X86PrereqName)}");
			}
			catch (Exception xAll)
			{
				Log.Write($"[ERROR] Thrown while trying to execute {fileToStart}:\n{xAll}");
				MessageBox.Show("Failed to start the prerequisites for Unreal Engine. Please send the log file OBSAFEN_Launcher.log to the developer(s) for inspection.",
					"Error while trying to start Unreal Engine Prerequisites", MessageBoxButton.OK, MessageBoxImage.Hand);
				throw;
			}
		}

		private void BtnMarkingsFolderClick(object sender, RoutedEventArgs e)
		{
			// The folder is created first so Explorer always has a target to open.
			string markingsDir = Handler.GameDir + "Custom";

			if (!Directory.Exists(markingsDir))
			{
				Directory.CreateDirectory(markingsDir);
			}

			Process.Start("explorer.exe", markingsDir);
			e.Handled = true;
		}
		private void BtnScreenshotFolderClick(object sender, RoutedEventArgs e)
		{
			// The screenshot folder sits under the user's local application data.
			string screenShotsDir = Environment.GetFolderPath(SpecialFolder.LocalApplicationData) + @"\OBSAFEN\Saved\Screenshots";

			if (!Directory.Exists(screenShotsDir))
			{
				Directory.CreateDirectory(screenShotsDir);
			}

			Process.Start("explorer.exe", screenShotsDir);
			e.Handled = true;
		}
	}
}
