// Stand-in for the outside single-instance helper that the launcher calls: only Make(id), a named mutex.
using System;
using System.Threading;

namespace BriviZa
{
	public static class WpfSingleInstance
	{
		private static Mutex _mutex;

		/// <summary>
		/// Ends this launcher when another one holds the mutex named id. It waits a few seconds first, so that
		/// a launcher restarted by the one before it (Reinstall) gets the mutex once that one has exited.
		/// </summary>
		public static void Make(string id)
		{
			_mutex = new Mutex(false, id);
			try
			{
				if (!_mutex.WaitOne(TimeSpan.FromSeconds(5)))
				{
					Environment.Exit(0);
				}
			}
			catch (AbandonedMutexException)
			{
				// The launcher before this one ended without releasing the mutex; this one holds it now.
			}
		}
	}
}
