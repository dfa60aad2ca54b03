/*
 * Runs TIBRVClient.exe as a receiver that answers S7F25 recipe requests, and checks that two
 * threads share one configuration load. The first test listens for replies before starting the
 * exe, waits for it to report its listener subject, then sends requests and reads the replies and
 * the log. The second test runs ConfigManager in this process with a pipe as its configuration
 * file.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using TIBCO.Rendezvous;
using Xunit;

namespace TIBRVClient.Tests
{
	public class ReceiverTests
	{
		private const string SERVICE = "7612";

		private static string Request(string p_eqpId, string p_msgId, string p_ppid)
		{
			// The PPID is sent as an SML A item, XML-escaped inside the message attribute.
			return "<Envelop><Header><Command>RECIPE_REQUEST</Command></Header><Body><Service><Eqp id=\"" + p_eqpId + "\"/><Message id=\"" + p_msgId
				+ "\"/><Secs stream=\"7\" function=\"25\" message=\"&lt;A &quot;" + p_ppid + "&quot;&gt;\"/></Service></Body></Envelop>";
		}

		[Fact]
		public void ReceiverRepliesWithTheMatchingRecipeAndLogsEachReply()
		{
			// On a Unix system this path is not rooted, so Path.Combine keeps it as a folder below
			// ExeDir.
			string logDir = Path.Combine(Client.ExeDir, "C:\\LogDir\\TIBListener\\EQP01");
			if(Directory.Exists(logDir)) Directory.Delete(logDir, true);
			BlockingCollection<Message> replies = new BlockingCollection<Message>();
			// Listening starts before the receiver, so no reply can be sent before this transport
			// is bound.
			Client.Listen(SERVICE, "RT.REPLY", replies.Add);
			string config = Client.WriteFile("<config><application name=\"ReceiverTest\"/><tester testerType=\"RECEIVER\" mode=\"TRACE\" mySubject=\"RT.[EQID].REQ\" subject=\"RT.REPLY\"/>"
				+ "<tibrv network=\"\" serviceno=\"" + SERVICE + "\" daemon=\"\" fieldname=\"DATA\"/></config>");

			Process receiver = Client.Start("Receiver.xml," + config + ",1,1,EQP");
			try
			{
				string line;
				// Requests are sent only after this line, because datagrams sent before the
				// receiver's listener binds its port are lost. A null line means the exe ended
				// first.
				while((line = receiver.StandardOutput.ReadLine()) != null && !line.Contains("TIB/rv Listener Subject: RT.EQP01.REQ")) { }
				Assert.NotNull(line);

				TIBSender sender = Client.OpenSender(SERVICE, "RT.EQP01.REQ");
				sender.Send(Request("EQP01", "M1", "RCP002"));
				sender.Send(Request("EQP99", "M2", "RCP001"));
				sender.Send(Request("EQP01", "M3", "NO_SUCH_PPID"));

				string reply = (string)Client.Next(replies).GetField("DATA").Value;
				Assert.Contains("<Message id=\"M1\"/>", reply);
				Assert.Contains("&quot;RCP002&quot;", reply);
				// A reply must be one line, with no tab or line break.
				Assert.DoesNotContain("\t", reply);
				Assert.DoesNotContain("\n", reply);
				Assert.DoesNotContain("\r", reply);

				// The unknown equipment gets no reply, so the next one answers M3, with the last recipe.
				reply = (string)Client.Next(replies).GetField("DATA").Value;
				Assert.Contains("<Message id=\"M3\"/>", reply);
				Assert.Contains("&quot;RCP003&quot;", reply);

				string log = File.ReadAllText(Directory.GetFiles(logDir, "*.log")[0]);
				Assert.Contains("EQP01\t\tCount=1\tMsg=REPLY : RECIPE_REPLY\tS=7\tF=26", log);
				// Two replies were sent, but every logged line must still read Count=1.
				Assert.DoesNotContain("Count=2", log);
			}
			finally
			{
				// The receiver does not exit on its own.
				receiver.Kill();
			}
		}

		[Fact]
		public void ASecondThreadGetsTheConfigurationOnlyOnceItIsLoaded()
		{
			// Configuration.xml is a pipe here, so the first thread waits inside the load until the
			// test writes it.
			string dir = Path.Combine(Path.GetTempPath(), "tibrvclient-" + Guid.NewGuid().ToString("N"));
			string pipe = Path.Combine(dir, "Configuration.xml");
			Directory.CreateDirectory(dir);
			// Opening a FIFO for reading blocks until a writer opens it.
			Process.Start("mkfifo", "\"" + pipe + "\"").WaitForExit();
			ConfigManager.TRecipe recipe = null;
			Thread first = new Thread(delegate() { ConfigManager.getInstance(); });
			Thread second = new Thread(delegate() { recipe = ConfigManager.getInstance().getRecipeInfo("EQP01", "7", "25", "RCP002"); });
			string current = System.Environment.CurrentDirectory;
			// The current directory applies to the whole process, so it is restored in finally.
			System.Environment.CurrentDirectory = dir;
			try
			{
				first.Start();
				Thread.Sleep(1000);
				second.Start();
				// Each sleep gives the thread just started time to reach its point in the load.
				Thread.Sleep(1000);
				File.WriteAllText(pipe, File.ReadAllText(Path.Combine(Client.ExeDir, "Configuration.xml")));
				first.Join();
				second.Join();
			}
			finally
			{
				System.Environment.CurrentDirectory = current;
			}

			// The second thread must see the loaded recipe, not a configuration that is still
			// empty.
			Assert.NotNull(recipe);
			Assert.Equal("RCP002", recipe.PPID);
		}
	}
}
