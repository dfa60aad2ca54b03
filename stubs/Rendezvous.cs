// Stand-in for the TIBCO Rendezvous library (TIBCO.Rendezvous), which can't be had here. It really
// carries messages between processes on this machine: each transport sends a message as one UDP
// datagram to 127.255.255.255 on the port given as the service number (7500 when empty) and
// receives on that port with address reuse, so every transport gets every message, its own too.
// Subjects match exactly, and a listener refuses one that is empty or has an empty element; network
// and daemon are accepted and not used.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace TIBCO.Rendezvous
{
	public class Environment
	{
		public static void Open()
		{
		}

		public static void Close()
		{
		}
	}

	public delegate void MessageReceivedEventHandler(object listener, MessageReceivedEventArgs args);

	public class MessageReceivedEventArgs : EventArgs
	{
		private Message message;

		internal MessageReceivedEventArgs(Message p_message)
		{
			message = p_message;
		}

		public Message Message
		{
			get { return message; }
		}
	}

	public class Opaque
	{
		private byte[] value;

		public byte[] Value
		{
			get { return value; }
			set { this.value = value; }
		}
	}

	/// <summary>
	/// A named field whose value is a string or an int.
	/// </summary>
	public class MessageField
	{
		private string name;
		private object value;

		internal MessageField(string p_name, object p_value)
		{
			name = p_name;
			value = p_value;
		}

		internal string Name
		{
			get { return name; }
		}

		public object Value
		{
			get { return value; }
		}
	}

	public class Message
	{
		private string sendSubject = "";
		private string replySubject = null;
		private ArrayList fields = new ArrayList();

		public string SendSubject
		{
			get { return sendSubject; }
			set { sendSubject = value; }
		}

		public string ReplySubject
		{
			get { return replySubject; }
			set { replySubject = value; }
		}

		public void AddField(string p_name, string p_value)
		{
			fields.Add(new MessageField(p_name, p_value));
		}

		public void AddField(string p_name, int p_value)
		{
			fields.Add(new MessageField(p_name, p_value));
		}

		/// <summary>
		/// Returns the first field of that name, or null when there is none.
		/// </summary>
		public MessageField GetField(string p_name)
		{
			foreach(MessageField field in fields)
			{
				if(field.Name == p_name) return field;
			}
			return null;
		}

		/// <summary>
		/// Subjects, then each field as its name, a flag telling an int from a string, and its value.
		/// </summary>
		internal byte[] ToBytes()
		{
			MemoryStream stream = new MemoryStream();
			BinaryWriter writer = new BinaryWriter(stream);
			writer.Write(sendSubject ?? "");
			writer.Write(replySubject ?? "");
			writer.Write(fields.Count);
			foreach(MessageField field in fields)
			{
				writer.Write(field.Name);
				writer.Write(field.Value is int);
				if(field.Value is int) writer.Write((int)field.Value);
				else writer.Write((string)field.Value);
			}
			return stream.ToArray();
		}

		internal static Message FromBytes(byte[] p_data)
		{
			BinaryReader reader = new BinaryReader(new MemoryStream(p_data));
			Message message = new Message();
			message.sendSubject = reader.ReadString();
			message.replySubject = reader.ReadString();
			if(message.replySubject == "") message.replySubject = null;
			int count = reader.ReadInt32();
			for(int i = 0; i < count; i++)
			{
				string name = reader.ReadString();
				if(reader.ReadBoolean()) message.AddField(name, reader.ReadInt32());
				else message.AddField(name, reader.ReadString());
			}
			return message;
		}
	}

	public class Transport
	{
		private UdpClient client;
		private IPEndPoint target;
		private ArrayList listeners = ArrayList.Synchronized(new ArrayList());
		private Hashtable inboxes = Hashtable.Synchronized(new Hashtable());

		protected Transport(int p_port)
		{
			client = new UdpClient();
			client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
			client.Client.Bind(new IPEndPoint(IPAddress.Any, p_port));
			client.EnableBroadcast = true;
			target = new IPEndPoint(IPAddress.Parse("127.255.255.255"), p_port);

			Thread receiveThread = new Thread(new ThreadStart(Receive));
			receiveThread.IsBackground = true;
			receiveThread.Start();
		}

		public void Send(Message p_message)
		{
			byte[] data = p_message.ToBytes();
			client.Send(data, data.Length, target);
		}

		/// <summary>
		/// Sends with a fresh inbox as the reply subject and returns the first message sent to that
		/// inbox within p_timeout seconds, else null.
		/// </summary>
		public Message SendRequest(Message p_message, double p_timeout)
		{
			string inbox = "_INBOX." + Guid.NewGuid().ToString("N");
			BlockingCollection<Message> replies = new BlockingCollection<Message>();
			inboxes[inbox] = replies;
			try
			{
				p_message.ReplySubject = inbox;
				Send(p_message);
				Message reply = null;
				replies.TryTake(out reply, TimeSpan.FromSeconds(p_timeout));
				return reply;
			}
			finally
			{
				inboxes.Remove(inbox);
			}
		}

		public void Destroy()
		{
			client.Close();
		}

		internal ArrayList Listeners
		{
			get { return listeners; }
		}

		/// <summary>
		/// Runs on a background thread until Destroy closes the socket.
		/// </summary>
		private void Receive()
		{
			IPEndPoint sender = null;
			try
			{
				while(true)
				{
					Message message = Message.FromBytes(client.Receive(ref sender));
					BlockingCollection<Message> replies = (BlockingCollection<Message>)inboxes[message.SendSubject];
					if(replies != null) replies.Add(message);

					foreach(Listener listener in listeners.ToArray())
					{
						if(listener.Subject == message.SendSubject) listener.Queue.Add(listener, message);
					}
				}
			}
			catch(Exception)
			{
			}
		}
	}

	public class NetTransport : Transport
	{
		public NetTransport(string p_service, string p_network, string p_daemon)
			: base(string.IsNullOrEmpty(p_service) ? 7500 : int.Parse(p_service))
		{
		}
	}

	public class Queue
	{
		private BlockingCollection<KeyValuePair<Listener, Message>> pending = new BlockingCollection<KeyValuePair<Listener, Message>>();

		internal void Add(Listener p_listener, Message p_message)
		{
			pending.Add(new KeyValuePair<Listener, Message>(p_listener, p_message));
		}

		/// <summary>
		/// Waits for the next message for one of this queue's listeners and raises that listener's
		/// MessageReceived on the calling thread.
		/// </summary>
		public void Dispatch()
		{
			KeyValuePair<Listener, Message> next = pending.Take();
			next.Key.Raise(next.Value);
		}

		public void Destroy()
		{
			pending.CompleteAdding();
		}
	}

	public class Listener
	{
		public event MessageReceivedEventHandler MessageReceived;

		private Queue queue;
		private Transport transport;
		private string subject;

		public Listener(Queue p_queue, Transport p_transport, string p_subject, object p_closure)
		{
			if(Array.IndexOf(p_subject.Split('.'), "") >= 0) throw new ArgumentException("Invalid subject: \"" + p_subject + "\"");
			queue = p_queue;
			transport = p_transport;
			subject = p_subject;
			transport.Listeners.Add(this);
		}

		public Queue Queue
		{
			get { return queue; }
		}

		public Transport Transport
		{
			get { return transport; }
		}

		internal string Subject
		{
			get { return subject; }
		}

		public void Destroy()
		{
			transport.Listeners.Remove(this);
		}

		internal void Raise(Message p_message)
		{
			MessageReceivedEventHandler handler = MessageReceived;
			if(handler != null) handler(this, new MessageReceivedEventArgs(p_message));
		}
	}
}
