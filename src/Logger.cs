using System;
using System.IO;
namespace Syvetix.GSUtils
{
	/// <summary>
	/// Appends one dated line per call to WebAutomater.log in the program's folder. Calls from the
	/// page-load timer and the caller's thread are taken one at a time.
	/// </summary>
	public class Logger
	{
		private static object logLock = new object();

		public static void WriteToLog(string message)
		{
			lock (Logger.logLock)
			{
				File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WebAutomater.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
			}
		}

		public static void WriteToLog(string message, Exception e)
		{
			Logger.WriteToLog(message + " " + e.ToString());
		}
	}
}
