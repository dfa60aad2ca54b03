/*
 * Checks that each start error is printed and ends the exe with a nonzero exit code.
 */
using Xunit;

namespace TIBRVClient.Tests
{
	public class StartErrorTests
	{
		private static void AssertStartError(string p_arguments, string p_error)
		{
			int exitCode;
			string output = Client.Run(p_arguments, out exitCode);

			Assert.Contains(p_error, output);
			Assert.NotEqual(0, exitCode);
		}

		[Fact]
		public void StartErrorsArePrintedAndEndTheRun()
		{
			string missingMessage = Client.SenderConfig("ErrorTest", "SENDER", "COUNT", "FILE", "/no/such/message.xml", "7613");
			string emptySubject = Client.WriteFile("<config><application name=\"ErrorTest\"/><tester testerType=\"RECEIVER\" mode=\"TRACE\" mySubject=\"\" subject=\"ET.REPLY\"/>"
				+ "<tibrv network=\"\" serviceno=\"7613\" daemon=\"\" fieldname=\"DATA\"/></config>");

			// The two space-separated words reach the exe as two arguments.
			AssertStartError("a b", "[ERROR] Parameter is incorrect(args.Length: 2)");
			AssertStartError("Sender.xml,/no/such/config.xml,1,1,EQP", "[ERROR] The configuration file does not exist.");
			// The message type is FILE, so the msg path must exist.
			AssertStartError("Sender.xml," + missingMessage + ",1,1,EQP", "[ERROR] The message file does not exist.");
			// The empty mySubject reaches the Listener constructor, which throws this message.
			AssertStartError("Receiver.xml," + emptySubject + ",1,1,EQP", "Invalid subject: \"\"");
		}
	}
}
