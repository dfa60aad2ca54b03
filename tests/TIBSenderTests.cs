/*
 * Checks that TIBSender.SendRequest returns the message answered to its reply subject.
 */
using TIBCO.Rendezvous;
using Xunit;

namespace TIBRVClient.Tests
{
	public class TIBSenderTests
	{
		private const string SERVICE = "7614";

		[Fact]
		public void SendRequestReturnsTheAnswerSentToItsReplySubject()
		{
			// Assigned null first, so the delegate can use the transport it is passed to.
			Transport transport = null;
			transport = Client.Listen(SERVICE, "SR.REQ", delegate(Message p_request)
			{
				Message answer = new Message();
				// The answer goes to the request's inbox, the subject SendRequest waits on.
				answer.SendSubject = p_request.ReplySubject;
				answer.AddField("DATA", "ANSWER:" + p_request.GetField("DATA").Value);
				transport.Send(answer);
			});

			Message reply = Client.OpenSender(SERVICE, "SR.REQ").SendRequest("PING");

			Assert.Equal("ANSWER:PING", reply.GetField("DATA").Value);
		}
	}
}
