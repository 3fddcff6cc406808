/*
 * Holds a Display response's two text lines and its prompt id, and sorts the prompt id into groups
 * using fixed id lists or a numeric range.
 */
using System;
using System.Xml;

namespace Solrotia.SolrotiaEftX.Messages
{
	public class SolrotiaEftposResponseDisplay : SolrotiaEftposResponse
	{
		public const string MessageType = "Display";

		/// <summary>
		/// The empty-string defaults make every prompt check return false when DisplayPromptId is
		/// absent.
		/// </summary>
		private string _line1Text = "";
		private string _line2Text = "";
		private string _displayPromptId = "";

		public override string Type { get => MessageType; }
		public string Line1Text => _line1Text;
		public string Line2Text => _line2Text;
		public string DisplayPromptId => _displayPromptId;

		public bool IsRemoveCardPrompt()
		{
			return _displayPromptId == "2" || _displayPromptId == "3" || _displayPromptId == "8";
		}

		public bool IsInsertCardPrompt()
		{
			return _displayPromptId == "1" || _displayPromptId == "9" || _displayPromptId == "19";
		}

		public bool IsProcessingNowPrompt()
		{
			return _displayPromptId == "4" || _displayPromptId == "22" || _displayPromptId == "35";
		}

		/// <summary>
		/// Parses the id as an integer and accepts 10000 through 19999: "15000" gives true, while
		/// "20000" and "abc" give false.
		/// </summary>
		public bool IsTxnResultPrompt()
		{
			int id = 0;

			if (!int.TryParse(_displayPromptId, out id))
				return false;

			return id >= 10000 && id < 20000;
		}

		/// <summary>
		/// Elements other than Text1, Text2 and DisplayPromptId are skipped without a warning.
		/// </summary>
		public override bool fromXml(XmlTextReader xmlReader)
		{
			while (xmlReader.Read())
			{
				if (xmlReader.NodeType == XmlNodeType.Element)
				{
					if (xmlReader.Name == "Text1")
					{
						_line1Text = ReadElementContentAsString(xmlReader);
					}
					else
							if (xmlReader.Name == "Text2")
					{
						_line2Text = ReadElementContentAsString(xmlReader);
					}
					else
							if (xmlReader.Name == "DisplayPromptId")
					{
						// Trimmed so that the exact string comparisons in the prompt checks match
						// " 2 " as "2".
						_displayPromptId = ReadElementContentAsString(xmlReader).Trim();
					}
				}
			}

			return true;
		}

		public SolrotiaEftposResponseDisplay(string id) : base(id)
		{
		}
	}
}
