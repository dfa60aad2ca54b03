/*
 * Subscribes to one Rendezvous subject and puts the value of one named field of each received
 * message on a queue shared with its owner. Open first builds the transport from the network,
 * service and daemon values, then a listener bound to a private event queue, which a background
 * thread dispatches in an endless loop. The setters must be called before Open because both steps
 * read them. Close and Dispose abort that thread and destroy the transport and listener,
 * swallowing any errors.
 */
using System;
using System.Threading;
using System.Collections;

using TIBCO.Rendezvous;

namespace TIBRVClient
{	
	[Serializable]
	public class TIBListener
	{
		private string subject			 = "";
		private string network			 = "";
		private string serviceNo		 = "";
		private string daemon			 = "";
		private string fieldName         = "";
		
		private System.Collections.Queue  recvQueue;
		
		private TIBCO.Rendezvous.Queue m_ListenQueue 	 = new TIBCO.Rendezvous.Queue();
		private Transport m_Transport 	 = null;
		private Listener m_Listener 	 = null;
		private Thread m_DispatchThread	 = null;	
		
		private RecipeManager recipeManager = new RecipeManager();
		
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
			set { fieldName = value; }
		}
		public TIBListener(System.Collections.Queue p_recvQueue)
		{
			recvQueue = p_recvQueue;
		}
			
		~TIBListener()
		{
			Dispose();
		}	
		
		protected void Dispose()
		{	
			try
			{
				m_DispatchThread.Abort();
				m_DispatchThread = null;
			}
			catch 
			{
			}
			try
			{
				if (m_Listener != null)
				{
					m_Listener.Queue.Destroy();
					m_Listener.Transport.Destroy();
					m_Listener.Destroy();
				}
			}
			catch{}
			
			try
			{
				m_Transport.Destroy();							
				m_Transport = null;
			}
			catch{}			
		}
		
		public void Open()
		{
			CreateTransport();
			CreateListener();			
		}
		
		private void CreateListener() 
		{
			// A second Open leaves an existing listener untouched and starts no further dispatch
			// thread.
			if ( (this.subject != null) && (m_Listener == null) ) 
			{
				try
				{
					m_Listener = new Listener(m_ListenQueue, m_Transport, this.subject, null);					
					m_Listener.MessageReceived += new MessageReceivedEventHandler(OnMessageReceived);
					m_DispatchThread = new Thread(new ThreadStart(Dispatch));
					m_DispatchThread.Start();
				}
				catch
				{
					// The failure reaches the caller of Open, after this listener is torn down.
					this.Dispose();
					throw;
				}
			}
		}
		/// <summary>
		/// Each pass dispatches events from m_ListenQueue, which runs OnMessageReceived on this
		/// thread; errors are swallowed and the loop ends only when the thread is aborted.
		/// </summary>
		private void Dispatch() 
		{
			while(true) 
			{
				try
				{
					m_ListenQueue.Dispatch();
					Thread.Sleep(0);
				}
				catch{}
				Thread.Sleep(5);
			}
		}		
		private void CreateTransport() 
		{
			try 
			{
				m_Transport	= new NetTransport(this.serviceNo, this.network, this.daemon);				
			}
			catch 
			{													
				this.Dispose();
				// A transport that cannot be created ends the whole process with exit code 1
				// instead of throwing to the caller.
				System.Environment.Exit(1);
			}
		}
		private void OnMessageReceived(object listener, MessageReceivedEventArgs messageReceivedEventArgs) 
		{			
			Message msg = messageReceivedEventArgs.Message;
			// The consumer casts each dequeued item to string, so the field named by FieldName
			// must carry a string value.
			recvQueue.Enqueue(msg.GetField(fieldName).Value);									
		}
		public void Close()
		{
			try
			{
				if (m_DispatchThread != null) 
				{
					m_DispatchThread.Abort();					
				}
			}
			catch{}

			m_DispatchThread = null;

			try
			{
				if (m_Transport != null) 
				{
					m_Transport.Destroy();
					m_Transport = null;
				}
			}
			catch{}

			try
			{
				if (m_Listener != null) 
				{
					m_Listener.Destroy();
					m_Listener = null;
				}
				m_Listener = null;
			}
			catch(Exception e)
			{ 
				Console.WriteLine(e.Message);			
			}
		}	
	}	
}
