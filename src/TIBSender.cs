/*
 * Publishes strings on one Rendezvous subject. The constructor opens the Rendezvous environment
 * and the finalizer closes it. Open builds the network transport from the values set through the
 * properties, and Send or SendRequest wrap the text in a single named field.
 */
using System;
using System.Collections;
using TIBCO.Rendezvous;

namespace TIBRVClient
{
	public class TIBSender
	{		
		private string subject			= "";
		private string network			= "";
		private string serviceNo		= "";
		private string daemon			= "";
		private string fieldname		= "";
		private Transport transport;
		private Hashtable rvAddField;
		
		public TIBSender()
		{
			TIBCO.Rendezvous.Environment.Open();
		}
		
		~TIBSender()
		{
			TIBCO.Rendezvous.Environment.Close();
		}

		/// <summary>
		/// Must follow the property setters, since it reads service, network and daemon once; a
		/// Send before Open throws inside its try and returns false.
		/// </summary>
		public void Open()
		{
			transport = new NetTransport(this.serviceNo, this.network, this.daemon);					
		}
		
		public bool Send(string message)
		{
			bool ret = true;
			
			try
			{			
				Message rvMsg = new Message();
				Opaque rvMessageType = new Opaque(); 
				rvMessageType.Value	= new byte[] { Byte.Parse("63") };
				
				rvMsg.SendSubject = subject;
				
				rvMsg.AddField(fieldname, message);			
				
				// Each extra entry becomes an int field, so keys must be strings and values boxed
				// ints, as parseConfig stores them.
				if(rvAddField != null)
				{
					ICollection cols = rvAddField.Keys;
					foreach(string key in cols)
						rvMsg.AddField(key, (int)rvAddField[key]);
				}
				
				transport.Send(rvMsg);
			}
			catch
			{
				ret = false;
			}
			
			return ret;
		}
		
		public Message SendRequest(string message)
		{		
			Message replyMsg = null;			
			try
			{			
				Message rvMsg = new Message();
				Opaque rvMessageType = new Opaque(); 
				rvMessageType.Value	= new byte[] { Byte.Parse("63") };

				rvMsg.SendSubject = subject;								
				rvMsg.AddField(fieldname, message);
				// Blocks for a reply for up to 10 seconds; an exception leaves null as the result.
				replyMsg = transport.SendRequest(rvMsg, 10.0);
			}
			catch
			{			
			}

			return replyMsg;
		}

		public string Subject
		{
			get { return subject; }
			set { subject = value; }
		}
		
		public string Network
		{
			set { network = value; }
		}
		
		public string ServiceNo
		{
			set { serviceNo = value; }
		}
		
		public string Daemon
		{
			set { daemon = value; }
		}
		
		public string FieldName
		{
			set { fieldname = value; }
		}
		
		public Hashtable TibrvAddField
		{
			set { rvAddField = value; }
		}		
	}
}
