/*
 * Holds a Receipt response: the receipt text and the print width, which defaults to 30.
 */
using System;
using System.Xml;

namespace Solrotia.SolrotiaEftX.Messages
{
	public class SolrotiaEftposResponseReceipt : SolrotiaEftposResponse
	{
		public const string MessageType = "Receipt";

		#region properties

		private String _receipt;

		public override string Type { get => MessageType; }
		public string Receipt 
		{
			get => _receipt;
		}
		public int Width 
		{
			get => _width;
		}
		#endregion properties

		public override bool fromXml(XmlTextReader xmlReader)
		{
			while (xmlReader.Read())
			{
				if (xmlReader.NodeType == XmlNodeType.Element)
				{
					// The receipt text sits in an element named like the message type, "Receipt".
					if (xmlReader.Name == MessageType)
					{
						_receipt = ReadElementContentAsString(xmlReader);
					}
					else
						if (xmlReader.Name == "ReceiptWidth")
						_width = ReadElementContentAsInt(xmlReader, 30);
					else
						Console.WriteLine("WARNING: invalid node {0} in {1} message", xmlReader.Name, MessageType);
				}
			}

			return true;
		}

		/// <summary>
		/// Stays 30 unless a ReceiptWidth element is read; 30 is also passed to the integer reader.
		/// </summary>
		int _width = 30;

		public SolrotiaEftposResponseReceipt(string id) : base(id)
		{
		}
	}
}
