/*
 * Runs TIBRVClient.exe as a sender and checks, through a listener on the same service, what it
 * sends. Each test gets its config from Client.SenderConfig, so the subject, interval and SEQ
 * field are the same in both.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using TIBCO.Rendezvous;
using Xunit;

namespace TIBRVClient.Tests
{
	public class SenderTests
	{
		private const string SERVICE = "7611";

		[Fact]
		public void SenderSendsEachMessageWithItsFieldsAndWritesTheSummary()
		{
			BlockingCollection<Message> messages = new BlockingCollection<Message>();
			Client.Listen(SERVICE, "TEST.SEND", messages.Add);
			// The unique name lets Single pick exactly one summary line, whatever earlier runs
			// left in ExeDir.
			string appName = "SenderTest" + Guid.NewGuid().ToString("N");
			string config = Client.SenderConfig(appName, "SENDER", "COUNT", "TEXT", "TID=[TID]", SERVICE);

			int exitCode;
			Client.Run("Sender.xml," + config + ",1,1,EQP", out exitCode);

			for(int tid = 1; tid <= 2; tid++)
			{
				Message message = Client.Next(messages);
				Assert.Equal("TID=" + tid, message.GetField("DATA").Value);
				// SEQ arrives as an int.
				Assert.Equal(5, message.GetField("SEQ").Value);
			}
			string summary = Directory.GetFiles(Client.ExeDir, "*TIBSender_*.log").SelectMany(File.ReadAllLines).Single(line => line.Contains("APPNAME=" + appName));
			Assert.Contains("EQPID=EQP01\tSEND=2", summary);
		}

		[Fact]
		public void LowerCaseSenderSendsTheFileForItsDurationThenExits()
		{
			BlockingCollection<Message> messages = new BlockingCollection<Message>();
			Client.Listen(SERVICE, "TEST.SEND", messages.Add);
			// With FILE, msg is the path of a file whose text is sent.
			string message = Client.WriteFile("EQ=[EQID];TID=[TID]");
			string config = Client.SenderConfig("DurationTest", "sender", "DURATION", "FILE", message, SERVICE);

			int exitCode;
			// The arguments 1,7,EQP make the equipment id EQP07.
			Client.Run("Sender.xml," + config + ",1,7,EQP", out exitCode);

			Assert.Equal("EQ=EQP07;TID=1", Client.Next(messages).GetField("DATA").Value);
			Assert.Equal(0, exitCode);
		}
	}
}
