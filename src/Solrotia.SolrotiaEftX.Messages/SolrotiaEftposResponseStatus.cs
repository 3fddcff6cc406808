/*
 * Holds a Status response: a ready flag and a description, both read from elements at depth 1.
 */
using System;
using System.Xml;

namespace Solrotia.SolrotiaEftX.Messages
{
	public class SolrotiaEftposResponseStatus : SolrotiaEftposResponse
	{
		public const string MessageType = "Status";

		#region properties

		private bool _ready;
		private string _description;

		public override string Type { get => MessageType; }
		public bool Ready
		{
			get => _ready;
		}
		public string Description
		{
			get => _description;
		}
		#endregion properties

		public override bool fromXml(XmlTextReader xmlReader)
		{
			while (xmlReader.Read())
			{
				if (xmlReader.NodeType == XmlNodeType.Element)
				{
					// Only depth-1 elements count, so a Ready or Description nested deeper is
					// ignored; other names are skipped without a warning.
					if (xmlReader.Depth == 1)
					{
						if (xmlReader.Name == "Ready")
						{
							// Ready is true only for "1".
							_ready = ReadElementContentAsString(xmlReader) == "1";
						}
						else
							if (xmlReader.Name == "Description")
						{
							_description = ReadElementContentAsString(xmlReader);
						}
					}
				}
			}

			return true;
		}

		public SolrotiaEftposResponseStatus(string id) : base(id)
		{
		}
	}
}
