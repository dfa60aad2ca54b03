using System;
using System.Xml;
using System.IO;
using System.Collections;
using System.Windows.Forms;

using BISTel.PeakPerformance.Utility;
using BISTel.PeakPerformance.EquipmentInterface.SECS;


namespace TIBRVClient
{
	// Recipe¸¦ °ü¸®ÇÏ´Â Å¬·¡½º
	// ÆÄÀÏÀÇ ³»¿ëÀ» ÇÏ³ªÀÇ ÅëÂ¥¸¦ ÀÎ½ÄÇÏ¿© ¾²·¹µå·Î ³»¿ëÀ» ÇÏ³ª·Î ÅëÁßÇÏ°í
	// ¿äÃ»ÀÌ µé¾î¿À¸é °°Àº ³»¿ëÀ» º¸³»µµ·Ï ÇÑ´Ù
	public class ConfigManager
	{
		/// <summary>
		/// Lazily created singleton; the double null check under lockObject lets only one thread
		/// build and load it, and it is published only once open() has ended.
		/// </summary>
		private static volatile ConfigManager configManager = null;	
		private static object		 lockObject		= new object();

		private const string		CONFIG_ROOT  = "/config";
		private const string		MODELS_ROOT  = "/config/eqps";
		private const string		RECIPE_ROOT  = "/config/eqps/recipe";

		private string				config		 = "";
		private Hashtable			modelsHash	 = null;
		
		private ConfigManager ()  
		{
			modelsHash		= Hashtable.Synchronized( new Hashtable() );
		} 

		public static ConfigManager getInstance()
		{
			if(configManager == null)
			{
				lock(lockObject)
				{
					// If open() throws, the message box is shown but configManager is still
					// assigned, so later calls return an instance with an empty or partial model
					// table.
					try
					{
						if(configManager == null)
						{
							ConfigManager manager = new ConfigManager();
							try
							{
								manager.open();
							}
							finally
							{
								configManager = manager;
							}
						}
					}
					catch(Exception exp) 
					{
						MessageBox.Show("Exception : " + exp.Message);					
					}
				}
			}

			return configManager;
		}

		private void open()
		{
			// Relative path, resolved against the current directory, which parseParameter sets to
			// the executable's folder.
			StreamReader srRecipe = new StreamReader("Configuration.xml");

			try // open it and copy the content
			{
				config = srRecipe.ReadToEnd();
			}
			catch(Exception e) 
			{
				MessageBox.Show("Exception : " + e.Message);
			} 
			finally
			{
				srRecipe.Close();
				srRecipe = null;
			}

			//open recipe
			if(config != "") parse();
		}

		private void parse()
		{
			XmlDocument xmlDoc = new XmlDocument();	
			// A null resolver stops the parser from fetching external DTDs or entities.
			xmlDoc.XmlResolver = null;

			try
			{
				//xml ÆÄ¼Ì
				xmlDoc.LoadXml(config);
										
				//recipe ÆÄ½Ì
				XmlNode xmlNode = xmlDoc.SelectSingleNode(CONFIG_ROOT);
				if(xmlNode != null) parseModelNodes(xmlNode);	
			}
			catch(Exception exp) 
			{
				MessageBox.Show("Exception : " + exp.Message);
			} 

			xmlDoc = null;
		}
		
		/// <summary>
		/// Each child of /config is one model; a model with a missing attribute or a duplicate key
		/// is reported and skipped while the rest still load.
		/// </summary>
		private void parseModelNodes(XmlNode p_xmlNode)
		{
			try
			{
				foreach (XmlNode xmlModelNode in p_xmlNode)
				{
					try
					{
						TModel mModel = new TModel();
						mModel.eqpId			= xmlModelNode.Attributes["eqid"].Value;
						mModel.streamNo			= xmlModelNode.Attributes["stream"].Value;      
						mModel.functionNo		= xmlModelNode.Attributes["function"].Value;

						foreach (XmlNode xmlRecipeNode in xmlModelNode)
						{
							TRecipe mRecipe		= new TRecipe();
							mRecipe.PPID		= xmlRecipeNode.Attributes["ppid"].Value;
							mRecipe.recipeData	= xmlRecipeNode.InnerText;

							mModel.arrRecipes.Add(mRecipe);
						}

						// Key is "eqid.stream.function", e.g. "EQP01.7.25"; Hashtable.Add throws
						// on a repeated key, so the first entry in file order wins.
						modelsHash.Add(string.Format("{0}.{1}.{2}", mModel.eqpId, mModel.streamNo, mModel.functionNo), mModel);
					}
					catch (Exception e)
					{
						MessageBox.Show("Exception : " + e.Message);
					}
				}
			}
			catch (Exception e)
			{
				MessageBox.Show("Exception : " + e.Message);
			}
		}
		
		/// <summary>
		/// Returns null when the key is unknown. When no recipe has a matching PPID, the loop still
		/// leaves mRecipe on the last recipe, so that one is returned instead.
		/// </summary>
		public TRecipe getRecipeInfo(string p_eqpId, String p_streamNo, String p_functionNo, string p_PPID)
		{
			TRecipe mRecipe = null;
			String key = string.Format("{0}.{1}.{2}", p_eqpId, p_streamNo, p_functionNo);
			try
			{
				if (modelsHash.ContainsKey(key))
				{
					TModel mModel =(TModel)modelsHash[key];
					if (mModel != null && mModel.arrRecipes != null)
					{
						for (int i = 0; i < mModel.arrRecipes.Count; i++)
						{
							mRecipe = (TRecipe)mModel.arrRecipes[i];							
							// PPID is "" for messages getPPID does not decode, so only a recipe
							// with ppid="" matches exactly; otherwise the last one is used.
							if(p_PPID == mRecipe.PPID) break;
						}
					}
				}
			}
			catch(Exception exp)
			{
				MessageBox.Show("Exception : " + exp.Message);
			}
			return mRecipe;
		}
		
		public class TModel
		{
			public TModel() { }
			public String eqpId				= "";
			public String streamNo			= "";
			public String functionNo		= "";		
			public ArrayList arrRecipes		= new ArrayList();
		}
		
		public class TRecipe
		{	
			public TRecipe(){}
			public String PPID			= "";
			public String recipeData	= "";
		}
	}
}
