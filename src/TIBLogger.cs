/*
 * Writes tab-separated lines, each prefixed with a millisecond timestamp, through the shared
 * LogExecuter under the logger name TIBSender, in the directory given at construction or a fixed
 * default.
 */
using System;
using BISTel.PeakPerformance.Utility.Logger;

namespace TIBRVClient
{
	public class TIBLogger
	{
		private const string TIBSENDER = "TIBSender";

		private LogExecuter tibLogger = null;
				
		public TIBLogger()
		{
			setLogger("C:\\LogDir\\TIBSender\\");
		}

		public TIBLogger(String p_logDir)
		{
			setLogger(p_logDir);
		}

		~TIBLogger()
		{
			if(tibLogger != null) tibLogger = null;
		}
		
		private void setLogger(String p_logDir)
		{				
			tibLogger = LogExecuter.getLogExecuter();
			tibLogger.open(TIBSENDER, p_logDir, 40, 1, 10485760L, 1024, 30, 2);
		}
		
		/// <summary>
		/// For example, target EQP01, an empty description, count 3 and message x give EQP01, an
		/// empty column, Count=3 and Msg=x joined by tabs, and writeLogFile then prepends the
		/// timestamp.
		/// </summary>
		public void writeLog(bool p_isSender, String p_target, String p_desc, long p_count, String p_msg)
		{
			String mLog = "";
			mLog += p_target + "\t";
			mLog += p_desc + "\t" +
						"Count" + "="+ p_count + "\t";
			mLog += "Msg=" + p_msg;
			writeLogFile(TIBSENDER, mLog);			
		}
		
		public void writeLog(String p_msg)
		{
			writeLogFile(TIBSENDER, p_msg);
		}
		
		private void writeLogFile(String p_loggerName, String p_logMsg)
		{
			// 2006-09-04 17:04:34.343
			String time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
			tibLogger.write(p_loggerName, time + "\t" + p_logMsg, 40);
		}
	}
}
