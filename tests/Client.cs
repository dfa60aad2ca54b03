using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using TIBCO.Rendezvous;

namespace TIBRVClient.Tests
{
	/// <summary>
	/// Starts the built TIBRVClient.exe under mono and listens on the bus through the stand-in.
	/// </summary>
	internal static class Client
	{
		// xunit shadow-copies the test assembly, so the exe is found through the base directory.
		public static readonly string ExeDir = AppDomain.CurrentDomain.BaseDirectory;

		public static Process Start(string p_arguments)
		{
			ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(ExeDir, "TIBRVClient.exe") + "\" " + p_arguments);
			info.UseShellExecute = false;
			info.RedirectStandardInput = true;
			info.RedirectStandardOutput = true;
			Process process = Process.Start(info);
			process.StandardInput.Close();
			return process;
		}

		/// <summary>
		/// Runs the exe to its end, or kills it after a minute, and returns what it printed.
		/// </summary>
		public static string Run(string p_arguments, out int p_exitCode)
		{
			using(Process process = Start(p_arguments))
			{
				Task<string> output = process.StandardOutput.ReadToEndAsync();
				if(!process.WaitForExit(60000))
				{
					process.Kill();
					process.WaitForExit();
				}
				p_exitCode = process.ExitCode;
				return output.Result;
			}
		}

		public static string WriteFile(string p_text)
		{
			string path = Path.Combine(Path.GetTempPath(), "tibrvclient-" + Guid.NewGuid().ToString("N") + ".xml");
			File.WriteAllText(path, p_text);
			return path;
		}

		public static TIBSender OpenSender(string p_service, string p_subject)
		{
			TIBSender sender = new TIBSender();
			sender.Subject = p_subject;
			sender.ServiceNo = p_service;
			sender.FieldName = "DATA";
			sender.Open();
			return sender;
		}

		/// <summary>
		/// A sender config sending every 100 ms with one integer field SEQ=5: COUNT sends twice,
		/// DURATION runs for 0 minutes.
		/// </summary>
		public static string SenderConfig(string p_appName, string p_testerType, string p_condition, string p_msgType, string p_msg, string p_service)
		{
			return WriteFile("<config><application name=\"" + p_appName + "\"/>"
				+ "<tester testerType=\"" + p_testerType + "\" mode=\"TRACE\" subject=\"TEST.SEND\"/>"
				+ "<condition conditionType=\"" + p_condition + "\" interval=\"100\" upto=\"" + (p_condition == "COUNT" ? 2 : 0) + "\"/>"
				+ "<message msgType=\"" + p_msgType + "\" msg=\"" + p_msg + "\"/>"
				+ "<tibrv network=\"\" serviceno=\"" + p_service + "\" daemon=\"\" fieldname=\"DATA\"><field name=\"SEQ\" data=\"5\"/></tibrv></config>");
		}

		/// <summary>
		/// Hands each message on p_subject to p_onMessage on a background dispatch thread.
		/// </summary>
		public static Transport Listen(string p_service, string p_subject, Action<Message> p_onMessage)
		{
			Transport transport = new NetTransport(p_service, "", "");
			TIBCO.Rendezvous.Queue queue = new TIBCO.Rendezvous.Queue();
			Listener listener = new Listener(queue, transport, p_subject, null);
			listener.MessageReceived += delegate(object p_listener, MessageReceivedEventArgs p_args) { p_onMessage(p_args.Message); };
			Thread thread = new Thread(delegate() { while(true) queue.Dispatch(); });
			thread.IsBackground = true;
			thread.Start();
			return transport;
		}

		public static Message Next(BlockingCollection<Message> p_messages)
		{
			Message message = null;
			p_messages.TryTake(out message, TimeSpan.FromSeconds(20));
			return message;
		}
	}
}
