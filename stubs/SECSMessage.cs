// Stand-in for the maker's SECS library (BISTel.PeakPerformance.EquipmentInterface.SECS), which
// can't be had here: it parses a message body given as SML text, nested <L ...> lists and scalar
// <FORMAT value> items, and hands out its top-level items.
using System;
using System.Collections;

namespace BISTel.PeakPerformance.EquipmentInterface.SECS
{
	public class SECSMessage
	{
		private ArrayList items = new ArrayList();

		/// <summary>
		/// The body as SML text, e.g. &lt;A "RCP001"&gt; or &lt;L[2] &lt;A "RCP001"&gt; &lt;U4 3&gt;&gt;.
		/// </summary>
		public string Data
		{
			set
			{
				items = new ArrayList();
				int position = SECSItem.SkipSpaces(value, 0);
				while(position < value.Length && value[position] == '<')
				{
					items.Add(SECSItem.Parse(value, ref position));
					position = SECSItem.SkipSpaces(value, position);
				}
			}
		}

		public SECSItem Item(int p_index)
		{
			return (SECSItem)items[p_index];
		}
	}

	/// <summary>
	/// One item of a body; its value is the text of a scalar (an A item's without quotes), or the
	/// SML text of a list.
	/// </summary>
	public class SECSItem
	{
		private string value = "";

		internal static SECSItem Parse(string p_text, ref int p_position)
		{
			SECSItem item = new SECSItem();
			int start = p_position;
			int formatStart = ++p_position;
			while(char.IsLetterOrDigit(p_text[p_position])) p_position++;
			bool isList = p_text.Substring(formatStart, p_position - formatStart).ToUpper() == "L";
			if(p_text[p_position] == '[') p_position = p_text.IndexOf(']', p_position) + 1;
			p_position = SkipSpaces(p_text, p_position);

			if(isList)
			{
				while(p_text[p_position] == '<')
				{
					Parse(p_text, ref p_position);
					p_position = SkipSpaces(p_text, p_position);
				}
			}
			else if(p_text[p_position] == '"')
			{
				int end = p_text.IndexOf('"', p_position + 1);
				item.value = p_text.Substring(p_position + 1, end - p_position - 1);
				p_position = SkipSpaces(p_text, end + 1);
			}
			else
			{
				int end = p_text.IndexOf('>', p_position);
				item.value = p_text.Substring(p_position, end - p_position).Trim();
				p_position = end;
			}

			if(p_text[p_position] != '>') throw new FormatException("'>' expected at " + p_position + ": " + p_text);
			p_position++;
			if(isList) item.value = p_text.Substring(start, p_position - start);
			return item;
		}

		internal static int SkipSpaces(string p_text, int p_position)
		{
			while(p_position < p_text.Length && char.IsWhiteSpace(p_text[p_position])) p_position++;
			return p_position;
		}

		public override string ToString()
		{
			return value;
		}
	}
}
