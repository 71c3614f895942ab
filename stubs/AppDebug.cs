// Stand-in for the maker's debug-log library: appends timestamped lines to AppDebug.log beside
// the program.
using System;
using System.IO;

namespace AppDebugNamespace
{
	public class AppDebug
	{
		private static AppDebug s_instance;

		private readonly string m_path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AppDebug.log");

		public static void createInstance()
		{
			s_instance = new AppDebug();
		}

		public static AppDebug getInstance()
		{
			return s_instance;
		}

		public void Log(object sender, string message)
		{
			lock (this)
			{
				File.AppendAllText(m_path, String.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}{3}", DateTime.Now, sender == null ? "-" : sender.GetType().Name, message, Environment.NewLine));
			}
		}
	}
}
