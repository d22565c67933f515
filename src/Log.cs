using System;
using System.IO;

namespace BriviZa
{
	public static class Log
	{
		private static readonly object WriteLock = new object();

		/// <summary>
		/// Appends a time-stamped line to OBSAFEN_Launcher.log; the text is formatted only when args are given.
		/// </summary>
		public static void Write(string format, params object[] args)
		{
			var text = args.Length > 0 ? string.Format(format, args) : format;

			lock (WriteLock)
			{
				File.AppendAllText(Handler.GameDir + "OBSAFEN_Launcher.log", $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {text}{Environment.NewLine}");
			}
		}
	}
}
