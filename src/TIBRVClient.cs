/*
 * Runs a Rendezvous test client whose role comes from an XML configuration named in a single
 * comma-separated command-line argument. As a sender it publishes a templated message at a fixed
 * interval until a count or a number of minutes is reached, appends a summary line to a log file
 * and exits. As a receiver it loads the recipe table, starts a listener that fills a synchronized
 * queue, and starts a dispatch thread that turns each queued request into a recipe reply published
 * on the target subject. parseParameter and parseConfig fill the settings fields before either
 * role starts.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml;
using System.Windows.Forms;
using System.Threading;
using System.Diagnostics;

namespace TIBRVClient
{
	class TIBRVClient
	{
		// cooperation properties
		private Queue			recvQueue = Queue.Synchronized(new Queue());	
		private TIBSender		tibSender;
		private TIBListener		tibListener;
		private Thread			dispatchThread;
		private string			targetSubject = "";
		private string			mySubject     = "";
		private string			tibrvNetwork  = "";
		private string			tibrvServiceNo= "";
		private string			tibrvDaemon	  = "";
		private string			tibrvFieldName = "";
		private string			appName		  = "";
		private string			sendMessage	  = "";		
		private int				sendInterval  = 1000;
		private string			testerType	  = "";
		private bool			isCount		  = true;
		private string			startPath	  = "";
		private string			eqpID		  = "";
		private string			testerMode    = "";
		private string			msgCommand	  = "";

		private TIBLogger		tibSenderLogger = null;
		private TIBLogger		tibListenerLogger = null;
		
		// system run properties
		private static TIBRVClient tibrvClient;

		private Hashtable		tibrvAddFieldHash;
		private long			sendCount	  = 0;
		private int				appId		  = 0;
		private int				senderId	  = 0;

		/// <summary>
		/// testerType is compared case-insensitively, as parseConfig does.
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
			try
			{
				// SET SYSTEM VARIABLES
				tibrvClient = new TIBRVClient();
				tibrvClient.initializeTester(args);
				
				// With no arguments initializeTester sets nothing, testerType stays empty and Main
				// returns without starting either role.
				if(tibrvClient.testerType.ToUpper().Equals("SENDER"))
					tibrvClient.startSend();
				else if (tibrvClient.testerType.ToUpper().Equals("RECEIVER"))
					tibrvClient.startListener();						
			}
			catch(Exception e)
			{
				Console.WriteLine(e.Message);
				Console.ReadLine();
				System.Environment.Exit(-1);
			}
		}
		
		~TIBRVClient()
		{
			if (tibSender != null)    tibSender = null;
			if (tibListener != null)  tibListener = null;			
		}
		
		public void initializeTester(String[] args)
		{			
			if(args != null && args.Length > 0) 
			{
				startPath  = Application.ExecutablePath;
				// Keeps the executable's folder by cutting at the last separator, so
				// dir\client.exe becomes dir.
				startPath  = startPath.Substring(0, startPath.LastIndexOf(Path.DirectorySeparatorChar));
				displayMessage("Environment Path: " + startPath);
				
				// SET PARAMETER
				parseParameter(args);
			}
		}		
		
		private void startSend() // Thread Sender ID/Process ID !!!
		{
			int processId = Process.GetCurrentProcess().Id;
			long sendNo  = 0;
			long tick	 = 0;
			long tickNow = 0;
			bool isFirst = true;
			string startTime = "";
			string endTime = "";
			string curDate = "";
			
			initializeTibSender();
			
			if(sendMessage.Length < 1000)
				displayMessage("Send Message: " + sendMessage);
			else
				displayMessage("Message Length: " + sendMessage.Length);
			
			while(true)
			{	
				// sendNo starts at 1 and replaces [TID], while [TIME] gets the current time with
				// milliseconds.
				sendNo++;
				DateTime time = DateTime.Now;
				curDate = time.ToString("yyyy-MM-dd HH:mm:ss.fff");
				if(isFirst)
				{
					// The start tick is parsed back from the formatted string, so it is truncated
					// to whole milliseconds like the times reported later.
					DateTime firstTime = DateTime.Parse(curDate);					
					tick = firstTime.Ticks;
					startTime = curDate;
					isFirst = false;
				}
				
				string strSendNo = string.Format("{0}", sendNo);
				string strSendMessage = sendMessage.Replace("[TIME]", curDate).Replace("[TID]", strSendNo);
								
				tibSender.Send(strSendMessage);
				if(isCount)
				{				
					// In count mode an upto of 0 or less never ends the loop; with upto 100 the
					// loop stops right after the hundredth send, without a final sleep.
					if(sendCount > 0 && sendNo >= sendCount)
					{
						endTime = curDate;
						break;
					}						
				}
				else
				{
					DateTime dtTimeNow = DateTime.Now;
					tickNow = dtTimeNow.Ticks;
					TimeSpan span = new TimeSpan(tickNow - tick);
					// In duration mode upto counts minutes: upto 5 stops after the first send made
					// more than 300000 ms after the first one.
					if(span.TotalMilliseconds > sendCount *60 *1000)
					{
						endTime = curDate;
						break;
					}
				}
				Thread.Sleep(sendInterval);
			}			
			
			// The summary is written only when the configuration named an application; the file
			// name carries the hour, so runs within the same hour append to one file.
			if(appName.Length > 0)
			{
				string sendLogDir =	"C:\\LogDir\\TIBSender\\";
				if(!Directory.Exists(sendLogDir)) Directory.CreateDirectory(sendLogDir);
				string sendLogPath = "TIBSender_" + DateTime.Now.ToString("yyyyMMddHH") + ".log";
				StreamWriter sr = null;
				
				try
				{
					sr = new StreamWriter(sendLogDir + sendLogPath, true);
					double durms = getDuration(startTime, endTime);
					// Duration is reported in minutes to one decimal, for example 90000 ms becomes
					// 1.5.
					string logMessage = string.Format("START_TIME={0}\tEND_TIME={1}\tDURATION(MIN)={2}\tAPPNAME={3}\tEQPID={4}\tSEND={5}", startTime, endTime, Math.Round(durms/1000.0/60.0,1), appName, eqpID, sendNo);
					sr.WriteLine(logMessage);
				}
				catch(Exception er)
				{
					Console.WriteLine(er.StackTrace);					
				}
				finally
				{
					if(sr != null) sr.Close();
				}
			}

			Thread.Sleep(5000);
			System.Environment.Exit(0);
		}
		
		private void parseParameter(String[] args)
		{
			String[] arrParam = null; 
						
			// The only accepted form is one argument whose comma-separated fields hold the
			// configuration file at index 0 or 1, the application id at 2, the sender id at 3 and
			// the equipment prefix at 4; any other count prints the arguments, waits for Enter and
			// exits with -1.
			if(args.Length == 1)
			{
				String tibrvConfig	= "";
				arrParam = args[0].Split(',');
				// With the executable folder as current directory, relative message-file paths in
				// parseConfig resolve there.
				System.Environment.CurrentDirectory = startPath;				
				String line = "";
				for(int i=0; i < arrParam.Length; i++)
				{
					line += arrParam[i] + ",";
				}
				displayMessage("Parameter: " + line);
				
				if(Path.IsPathRooted(arrParam[1]))
				{
					tibrvConfig = arrParam[1];
				}
				else
				{
					tibrvConfig = Path.Combine(startPath, arrParam[0]);
					displayMessage("Config File: " + tibrvConfig);
				}
								
				appId    = int.Parse(arrParam[2]);
				senderId = int.Parse(arrParam[3]);
				// eqpID is the prefix followed by the sender id padded to two digits, so prefix
				// EQP and sender id 7 give EQP07; it is set before parseConfig, which substitutes
				// it for [EQID].
				eqpID	 = arrParam[4] + senderId.ToString("00");
				
				if(File.Exists(tibrvConfig))
				{
					parseConfig(tibrvConfig);						
				}
				else
				{					
					displayMessage("[ERROR] The configuration file does not exist.");
					Console.ReadLine();
					System.Environment.Exit(-1);					
				}
			}
			else
			{
				displayMessage("[ERROR] Parameter is incorrect(args.Length: " + args.Length + ")");
				for(int i=0; i<args.Length; i++)
				{
					Console.WriteLine("\tParameter[{0}]: {1}", i, args[i]);
				}

				Console.ReadLine();			
				System.Environment.Exit(-1);
			}
		}
		
		public void parseConfig(string p_config)
		{
			if(p_config != null)
			{
				XmlDocument doc = new XmlDocument();
				doc.XmlResolver = null;
				doc.Load(p_config);
				XmlNode node = doc.DocumentElement;
				// The root element must contain application and tester children with these
				// attributes, or a NullReferenceException reaches Main's catch.
				appName       = node["application"].Attributes["name"].Value;
				testerType    = node["tester"].Attributes["testerType"].Value; //SENDER or RECEIVER				
				testerMode    = node["tester"].Attributes["mode"].Value; //TRACE or NOTR 
							
				if(testerType.ToUpper().Equals("SENDER"))
				{
					string conditionType   = node["condition"].Attributes["conditionType"].Value; 
					string msgType         = node["message"].Attributes["msgType"].Value; 
					sendMessage            = node["message"].Attributes["msg"].Value;

					// Duration or Count    
					if(conditionType.ToUpper() == "COUNT") isCount = true;
					// isCount keeps its default of true unless conditionType is DURATION, so any
					// other value means count mode.
					if(conditionType.ToUpper() == "DURATION") isCount = false;

					switch (msgType.ToUpper())
					{
						case "TEXT":
							sendMessage = node["message"].Attributes["msg"].Value;
							break;
						case "FILE":
							string filePath ="";
							string message = node["message"].Attributes["msg"].Value;

							// A relative message path is resolved against the current directory,
							// which parseParameter set to the executable folder.
							if(Path.IsPathRooted(message))
							{
								filePath = message;
							}
							else
							{
								filePath = Path.Combine(Environment.CurrentDirectory, message);
							}

							if(File.Exists(filePath))
							{								 
								StreamReader sr = File.OpenText(message);
								string msg = sr.ReadToEnd();
								// In FILE mode the message is the file's full text with each
								// [EQID] replaced by this client's equipment id.
								sendMessage =  msg.Replace("[EQID]", eqpID);
								sr.Close();
							}
							else
							{
								displayMessage("[ERROR] The message file does not exist.");
								Console.ReadLine();
								System.Environment.Exit(-1);
							}
							break;
						default:
							break;
					}					
					targetSubject  = node["tester"].Attributes["subject"].Value;
					sendInterval   = int.Parse(node["condition"].Attributes["interval"].Value);
					sendCount	   = long.Parse(node["condition"].Attributes["upto"].Value);
					
					tibrvNetwork   = node["tibrv"].Attributes["network"].Value;
					tibrvServiceNo = node["tibrv"].Attributes["serviceno"].Value;
					tibrvDaemon    = node["tibrv"].Attributes["daemon"].Value;
					tibrvFieldName = node["tibrv"].Attributes["fieldname"].Value;
					
					tibrvAddFieldHash = new Hashtable();
					XmlNodeList addItemList = node["tibrv"].ChildNodes;
					
					// Each child of the tibrv element needs a name and an integer data attribute.
					// Each pair becomes an extra int field on every sent message, and a repeated
					// name throws from Hashtable.Add.
					foreach(XmlNode addItem in addItemList)
					{						
						string itemName = addItem.Attributes["name"].Value;							
						int itemValue   = int.Parse(addItem.Attributes["data"].Value);						
						tibrvAddFieldHash.Add(itemName, itemValue);						
					}				
				}
				else if(testerType.ToUpper().Equals("RECEIVER"))
				{					
					targetSubject  = node["tester"].Attributes["subject"].Value;
					// With [EQID] in mySubject, each receiver listens on a subject derived from
					// its own equipment id.
					mySubject	   = node["tester"].Attributes["mySubject"].Value.Replace("[EQID]", eqpID);					
					tibrvNetwork   = node["tibrv"].Attributes["network"].Value;
					tibrvServiceNo = node["tibrv"].Attributes["serviceno"].Value;
					tibrvDaemon    = node["tibrv"].Attributes["daemon"].Value;
					tibrvFieldName = node["tibrv"].Attributes["fieldname"].Value;	
				}
			}
		}
		
		/// <summary>
		/// Runs on its own thread and polls the shared queue about every millisecond. Each
		/// non-empty request is numbered and turned into a recipe reply by RecipeManager, and a
		/// reply that is not blank is sent with tibSender on the target subject.
		/// </summary>
		private void TDispatch()  // TIBLogger. thread!
		{
			tibListenerLogger = new TIBLogger("C:\\LogDir\\TIBListener\\" + eqpID);
			RecipeManager recipeManager = new RecipeManager();
			string message    = "";
			string relRecipe  = "";
			long traceNo = 0;
						
			while(true)
			{
				message = "";
				relRecipe = "";
				
				// Count and Dequeue are separate calls, but this thread is the only consumer, so a
				// positive count still has an item when Dequeue runs.
				if(recvQueue.Count > 0)
				{
					message = (string)recvQueue.Dequeue();
				}

				if(message != "")
				{
					traceNo++;
					relRecipe = recipeManager.getRelatedRecipe(message);
					if(testerMode.ToUpper().Equals("TRACE"))
					{
						// A request that is not an Envelop with a Command is traced by its error,
						// and the dispatch goes on.
						try
						{
							displayMessage("RECV  : " + getMessageInfo(message));
						}
						catch(Exception e)
						{
							displayMessage("RECV  : " + e.Message);
						}
					}
					
					if(relRecipe.Trim() != "")
					{
						tibSender.Send(relRecipe);
						if(testerMode.ToUpper().Equals("TRACE"))
						{
							string traceMsg = "REPLY : " + getMessageInfo(relRecipe);
							displayMessage(traceMsg);
							// Only replies are written to the listener log, tagged with the
							// running request number.
							tibListenerLogger.writeLog(false, eqpID, "", traceNo, traceMsg);
						}
					}					
				}				
				Thread.Sleep(1);			
			}
		}
		
		private void initializeTibSender()
		{
			if(tibSender == null)
			{
				tibSender = new TIBSender();
				tibSender.Subject  = targetSubject;
				tibSender.Network  = tibrvNetwork;
				tibSender.ServiceNo= tibrvServiceNo;
				tibSender.Daemon   = tibrvDaemon;
				tibSender.FieldName= tibrvFieldName;
				tibSender.TibrvAddField = tibrvAddFieldHash;
				tibSender.Open();
				displayMessage("TIB/rv Target Subject  : " + targetSubject);				
			}
		}

		/// <summary>
		/// ConfigManager.getInstance loads Configuration.xml before any request can arrive.
		/// initializeTibSender runs before the listener is built because the TIBSender constructor
		/// opens the Rendezvous environment that the listener's queue and transport need.
		/// </summary>
		private void startListener() // Thread Listener... Can adopt multi-threads.
		{
			ConfigManager.getInstance();
			initializeTibSender();
			if(tibListener == null)
			{
				tibListener = new TIBListener(recvQueue);
				tibListener.Subject		= mySubject;
				tibListener.Network     = tibrvNetwork;
				tibListener.ServiceNo   = tibrvServiceNo;
				tibListener.Daemon      = tibrvDaemon;
				tibListener.FieldName   = tibrvFieldName;
				tibListener.Open();
				
				displayMessage("TIB/rv Listener Subject: " + mySubject);
			}
			
			if(dispatchThread == null)
			{
				dispatchThread = new Thread(new ThreadStart(TDispatch));
				dispatchThread.Name = "TDispatch";
				dispatchThread.Start();
			}	
		}
		
		/// <summary>
		/// Both strings come from the yyyy-MM-dd HH:mm:ss.fff format used in startSend, which
		/// DateTime.Parse reads back.
		/// </summary>
		private double getDuration(string firstTime, string secondTime)
		{
			DateTime first	= DateTime.Parse(firstTime.Trim());
			DateTime second = DateTime.Parse(secondTime.Trim());
			TimeSpan duration = second - first;
			return duration.TotalMilliseconds;
		}
		
		private void displayMessage(string p_msg)
		{
			Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + p_msg);			
		}
		
		/// <summary>
		/// Returns the header Command plus the Secs stream and function, for example the command,
		/// S=7 and F=25 separated by tabs for an S7F25 request; for EESEAP_ECIDSET the stream and
		/// function stay empty.
		/// </summary>
		private string getMessageInfo(string p_msg)
		{
			XmlDocument xmlDoc = new XmlDocument();
			xmlDoc.XmlResolver = null;
			xmlDoc.LoadXml(p_msg);
			string command = "";
			string stream = "";
			string function = "";
			
			command = xmlDoc.SelectSingleNode("/Envelop/Header/Command").InnerText;
			if(!command.Trim().ToUpper().Equals("EESEAP_ECIDSET"))
			{
				stream =  xmlDoc.SelectSingleNode("/Envelop/Body/Service/Secs").Attributes["stream"].Value;
				function = xmlDoc.SelectSingleNode("/Envelop/Body/Service/Secs").Attributes["function"].Value;
			}
			return command + "\tS=" + stream + "\tF=" + function; 		
		}
		
		private string getCommandInfo(string p_msg)
		{
			if(p_msg.Trim() != "")
			{
				XmlDocument xmlDoc = new XmlDocument();
				xmlDoc.XmlResolver = null;
				xmlDoc.LoadXml(p_msg);
				return xmlDoc.SelectSingleNode("/Envelop/Header/Command").InnerText;
			}
			else return "";
		}
	}
}
