/*
 * Holds a card-token response read from XML: the new and previous tokens with their expiries, the
 * card suffix and issuer, a result code and a success flag. It also has checks that sort the
 * result code into cases.
 */
using System;
using System.Xml;

namespace Solrotia.SolrotiaEftX.Messages
{
	public class SolrotiaEftposResponseGenCardToken : SolrotiaEftposResponse
	{
		public const string MessageType = "CardToken";

		#region properties

		private string _reco;
		private bool _success;
		private string _cardToken;
		private string _prevCardToken;
		private string _cardTokenExpiry;
		private string _prevCardTokenExpiry;
		private string _cardSuffix;
		private string _cardIssuer;

		public override string Type { get => MessageType; }
		public string ReCo
		{
			get => _reco;
		}
		public bool Success
		{
			get => _success;
		}
		public string CardToken
		{
			get => _cardToken;
		}
		public string PrevCardToken
		{
			get => _prevCardToken;
		}
		public string CardTokenExpiry
		{
			get => _cardTokenExpiry;
		}
		public string PrevCardTokenExpiry
		{
			get => _prevCardTokenExpiry;
		}
		public string CardSuffix
		{
			get => _cardSuffix;
		}
		public string CardIssuer
		{
			get => _cardIssuer;
		}
		#endregion properties

		/// <summary>
		/// True only for the exact result code "WB"; a null ReCo gives false.
		/// </summary>
		public bool IsExpiredCard()
		{
			return _reco == "WB";
		}

		/// <summary>
		/// Either "VB" or "VW" counts; the comparison is exact and case-sensitive.
		/// </summary>
		public bool IsTimeoutOrCanceled()
		{
			return _reco == "VB" || _reco == "VW";
		}

		/// <summary>
		/// Reads every element up to the end of the reader; a later element with the same name
		/// overwrites the earlier one.
		/// </summary>
		public override bool fromXml(XmlTextReader xmlReader)
		{
			while (xmlReader.Read())
			{
				if (xmlReader.NodeType == XmlNodeType.Element)
				{
					if (xmlReader.Name == "Success")
					{
						// Only "1" sets Success; any other text leaves it false.
						_success = ReadElementContentAsString(xmlReader) == "1";
					}
					else
						if (xmlReader.Name == SolrotiaEftposResponseGenCardToken.MessageType)
					{
						// The token itself comes from the element named like the message type,
						// "CardToken".
						_cardToken = ReadElementContentAsString(xmlReader);
					}
					else
							if (xmlReader.Name == "CardTokenExpiry")
					{
						_cardTokenExpiry = ReadElementContentAsString(xmlReader);
					}
					else
								if (xmlReader.Name == "PrevCardToken")
					{
						_prevCardToken = ReadElementContentAsString(xmlReader);
					}
					else
									if (xmlReader.Name == "PrevCardTokenExpiry")
					{
						_prevCardTokenExpiry = ReadElementContentAsString(xmlReader);
					}
					else
									if (xmlReader.Name == "CardSuffix")
					{
						_cardSuffix = ReadElementContentAsString(xmlReader);
					}
					else
									if (xmlReader.Name == "CardIssuer")
					{
						_cardIssuer = ReadElementContentAsString(xmlReader);
					}
					else
									if (xmlReader.Name == "ReCo")
					{
						// After ReCo, ResponseText is matched only so that it is dropped without a
						// warning; any other unknown name is logged and skipped.
						_reco = ReadElementContentAsString(xmlReader);
					}
					else
									if (xmlReader.Name == "ResponseText")
					{
						// ignore this
					}
					else
									Console.WriteLine("WARNING: invalid node {0} in {1} message", xmlReader.Name, MessageType);
				}
			}

			return true;
		}

		public SolrotiaEftposResponseGenCardToken(string id) : base(id)
		{
		}
	}
}
