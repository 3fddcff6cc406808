/*
 * Holds a LastReceipt response read from XML: receipt text, account, result code, response text,
 * success flag and receipt width.
 */
using System;
using System.Xml;

namespace Solrotia.SolrotiaEftX.Messages
{
	public class SolrotiaEftposResponseLastReceipt : SolrotiaEftposResponse
	{
		public const string MessageType = "LastReceipt";

		#region properties

		private string _receipt;
		private string _reco;
		private string _responseText;
		private bool _success;
		private string _account;

		public override string Type { get => MessageType; }
		public string Receipt
		{
			get => _receipt;
		}
		public string ReCo
		{
			get => _reco;
		}
		public string ResponseText
		{
			get => _responseText;
		}
		public bool Success
		{
			get => _success;
		}
		public string Account
		{
			get => _account;
		}
		/// <summary>
		/// Width reads _width, which is declared below and stays 30 until a ReceiptWidth element is
		/// parsed.
		/// </summary>
		public int Width
		{
			get => _width;
		}
		#endregion properties

		/// <summary>
		/// Unknown element names are logged as warnings and skipped, and parsing always returns
		/// true.
		/// </summary>
		public override bool fromXml(XmlTextReader xmlReader)
		{
			while (xmlReader.Read())
			{
				if (xmlReader.NodeType == XmlNodeType.Element)
				{
					if (xmlReader.Name == "Receipt")
					{
						// Unlike the other fields, the receipt is read with
						// XmlReader.ReadElementString, which expects a text-only element and
						// throws XmlException if the element holds child elements.
						_receipt = xmlReader.ReadElementString();
					}
					else
						if (xmlReader.Name == "Success")
					{
						// Only the text "1" makes Success true.
						_success = ReadElementContentAsString(xmlReader) == "1";
					}
					else
							if (xmlReader.Name == "ReCo")
					{
						_reco = ReadElementContentAsString(xmlReader);
					}
					else
								if (xmlReader.Name == "ResponseText")
					{
						_responseText = ReadElementContentAsString(xmlReader);
					}
					else
									if (xmlReader.Name == "Account")
					{
						_account = ReadElementContentAsString(xmlReader);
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
		/// Starts at 30, the same value passed as the second argument when ReceiptWidth is read.
		/// </summary>
		int _width = 30;

		public SolrotiaEftposResponseLastReceipt(string id) : base(id)
		{
		}
	}
}
