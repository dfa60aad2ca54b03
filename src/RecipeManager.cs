/*
 * Turns an incoming request envelope into a canned reply. It reads the equipment id, message id
 * and SECS stream and function from the XML, and takes a PPID from the SECS body for S7F25. The
 * recipe that ConfigManager keeps under that equipment, stream, function and PPID becomes the
 * reply text, with REPLACE_MESSAGE_ID filled in. Any failure yields an empty string.
 */
using System;
using System.Xml;

using BISTel.PeakPerformance.EquipmentInterface.SECS;

namespace TIBRVClient
{
	// Recipe¸¦ °ü¸®ÇÏ´Â Å¬·¡½º
	// ÆÄÀÏÀÇ ³»¿ëÀ» ÇÏ³ªÀÇ ÅëÂ¥¸¦ ÀÎ½ÄÇÏ¿© ¾²·¹µå·Î ³»¿ëÀ» ÇÏ³ª·Î ÅëÁßÇÏ°í
	// ¿äÃ»ÀÌ µé¾î¿À¸é °°Àº ³»¿ëÀ» º¸³»µµ·Ï ÇÑ´Ù
	public class RecipeManager
	{
		public RecipeManager() { }

		public string getRelatedRecipe(String p_message)
		{
			return parsingObberexMsg(p_message);
		}				
		
		private string parsingObberexMsg(string p_message) // function·Î ºÐ¸®ÇØ¾ßÇÔ.
		{
			try
			{
				XmlDocument xmlDoc = new XmlDocument();
				xmlDoc.XmlResolver = null;
				xmlDoc.LoadXml(p_message);
				
				XmlNode xmlNode = xmlDoc.SelectSingleNode("/Envelop/Body/Service/Eqp");
				String eqpId	= xmlNode.Attributes["id"].Value;			

				xmlNode			= xmlDoc.SelectSingleNode("/Envelop/Body/Service/Message");
				String msgId	= xmlNode.Attributes["id"].Value;

				xmlNode			= xmlDoc.SelectSingleNode("/Envelop/Body/Service/Secs");
				String streamNo	= xmlNode.Attributes["stream"].Value;      
				String functionNo = xmlNode.Attributes["function"].Value;      
				String message	= xmlNode.Attributes["message"].Value;
				
				String PPID		= getPPID(streamNo, functionNo, message);
				// If no model is stored under the key, getRecipeInfo returns null and reading
				// recipeData throws, so the catch below makes the reply empty.
				message			= ConfigManager.getInstance().getRecipeInfo(eqpId, streamNo, functionNo, PPID).recipeData;
				message			= message.Replace("\t","").Replace("\r","").Replace("\n","").Replace("REPLACE_MESSAGE_ID", msgId);
				
				return message;
			}
			catch(Exception exp)
			{
				Console.WriteLine(exp.Message);
				Console.WriteLine(exp.StackTrace);
			}

			return "";
		}

		/// <summary>
		/// Only stream 7 function 25 gives a PPID; every other stream and function pair returns an
		/// empty string.
		/// </summary>
		private string getPPID(string p_streamNo, string p_functionNo, string p_message)
		{
			string PPID = "";
			SECSMessage secsMessage = new SECSMessage();
			
			switch(p_streamNo)
			{
				case "7":
					switch(p_functionNo)
					{
						case "3": case "5":
							break;

						case "25":
							secsMessage.Data = p_message;
							PPID = secsMessage.Item(0).ToString();
							
							break;
						
						default:
							
							break;
					}
					break;

				default:
					
					break;
			}

			return PPID;
		}
	}
}
