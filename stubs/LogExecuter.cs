// Stand-in for the maker's logger library (BISTel.PeakPerformance.Utility.Logger), which can't be
// had here: open() names the folder of a logger and creates it, and write() appends each text as
// one line to <folder>/<logger name>_<yyyyMMdd>.log.
using System;
using System.Collections;
using System.IO;

namespace BISTel.PeakPerformance.Utility.Logger
{
	public class LogExecuter
	{
		private static LogExecuter logExecuter = new LogExecuter();

		private Hashtable logDirs = Hashtable.Synchronized(new Hashtable());

		public static LogExecuter getLogExecuter()
		{
			return logExecuter;
		}

		/// <summary>
		/// Only the name and the folder are used; the other settings are accepted as given.
		/// </summary>
		public void open(string p_name, string p_logDir, short p_level, short p_type, long p_maxFileSize, int p_bufferSize, int p_keepDays, short p_option)
		{
			Directory.CreateDirectory(p_logDir);
			logDirs[p_name] = p_logDir;
		}

		public void write(string p_loggerName, string p_text, short p_level)
		{
			string logPath = Path.Combine((string)logDirs[p_loggerName], p_loggerName + "_" + DateTime.Now.ToString("yyyyMMdd") + ".log");
			lock(this)
			{
				File.AppendAllText(logPath, p_text + System.Environment.NewLine);
			}
		}
	}
}
