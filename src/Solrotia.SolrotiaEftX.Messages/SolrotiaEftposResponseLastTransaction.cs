/*
 * Holds every field of a LastTransaction response read from XML, with public setters so the values
 * can also be filled or changed in code. It parses the same element names into the same properties
 * as SolrotiaEftposResponseTransaction. fromXml walks all elements in the reader, assigns each
 * match through its property setter, and warns on the rest.
 */
using System;
using System.Xml;

namespace Solrotia.SolrotiaEftX.Messages
{
	public class SolrotiaEftposResponseLastTransaction : SolrotiaEftposResponse
	{
		public const string MessageType = "LastTransaction";

		#region properties

		/// <summary>
		/// All values except Authorized and Success are kept as the raw element text, so amounts,
		/// dates and references are neither parsed nor validated; absent elements leave null.
		/// </summary>
		private string _account;
		private string _accountType;
		private string _amountPurchase;
		private string _amountCashOut;
		private string _amountRefund;
		private string _authCode;
		/// <summary>
		/// Authorized and Success stay false unless their element holds exactly "1".
		/// </summary>
		private bool _authorized;
		private string _cardNumber;
		private string _cardHolderName;
		private string _cardType;
		private string _expiryDate;
		private string _merchantId;
		private string _reference;
		private string _rid;
		private string _pix;
		private string _merchantReference;
		private string _reco;
		private string _responseText;
		private bool _success;
		private string _settleDate;
		private string _stan;
		private string _terminalId;
		private string _txnRef;
		private string _txnType;
		private string _txnDateTime;
		private string _solrotiaTxnRef;

		/// <summary>
		/// Type always returns "LastTransaction", whatever id was passed to the constructor.
		/// </summary>
		public override string Type { get => MessageType; }
		public string Account
		{
			get => _account;
			set => _account = value;
		}
		public string AccountType
		{
			get => _accountType;
			set => _accountType = value;
		}
		/// <summary>
		/// AmountPurchase, AmountCashOut and AmountRefund are strings, so any arithmetic needs the
		/// caller to parse them first.
		/// </summary>
		public string AmountPurchase
		{
			get => _amountPurchase;
			set => _amountPurchase = value;
		}
		public string AmountCashOut
		{
			get => _amountCashOut;
			set => _amountCashOut = value;
		}
		public string AmountRefund
		{
			get => _amountRefund;
			set => _amountRefund = value;
		}
		public string AuthCode
		{
			get => _authCode;
			set => _authCode = value;
		}
		public bool Authorized
		{
			get => _authorized;
			set => _authorized = value;
		}
		public string CardNumber
		{
			get => _cardNumber;
			set => _cardNumber = value;
		}
		public string CardHolderName
		{
			get => _cardHolderName;
			set => _cardHolderName = value;
		}
		public string CardType
		{
			get => _cardType;
			set => _cardType = value;
		}
		public string ExpiryDate
		{
			get => _expiryDate;
			set => _expiryDate = value;
		}
		public string MerchantId
		{
			get => _merchantId;
			set => _merchantId = value;
		}
		public string Reference
		{
			get => _reference;
			set => _reference = value;
		}
		public string Rid
		{
			get => _rid;
			set => _rid = value;
		}
		public string Pix
		{
			get => _pix;
			set => _pix = value;
		}
		public string MerchantReference
		{
			get => _merchantReference;
			set => _merchantReference = value;
		}
		public string ReCo
		{
			get => _reco;
			set => _reco = value;
		}
		public string ResponseText
		{
			get => _responseText;
			set => _responseText = value;
		}
		public bool Success
		{
			get => _success;
			set => _success = value;
		}
		public string SettleDate
		{
			get => _settleDate;
			set => _settleDate = value;
		}
		public string Stan
		{
			get => _stan;
			set => _stan = value;
		}
		public string TerminalId
		{
			get => _terminalId;
			set => _terminalId = value;
		}
		public string TxnRef
		{
			get => _txnRef;
			set => _txnRef = value;
		}
		public string TxnType
		{
			get => _txnType;
			set => _txnType = value;
		}
		public string TxnDateTime
		{
			get => _txnDateTime;
			set => _txnDateTime = value;
		}
		public string SolrotiaTxnRef
		{
			get => _solrotiaTxnRef;
			set => _solrotiaTxnRef = value;
		}
		#endregion properties

		/// <summary>
		/// Reads until the reader is exhausted, so it consumes the whole rest of the document; if
		/// an element appears twice, the later value wins.
		/// </summary>
		public override bool fromXml(XmlTextReader xmlReader)
		{
			while (xmlReader.Read())
			{
				// Only element nodes are examined; the loop passes over text, whitespace and end
				// tags.
				if (xmlReader.NodeType == XmlNodeType.Element)
				{
					if (xmlReader.Name == "Account")
					{
						// Assigned through the public setters, which store the text into the
						// matching field unchanged.
						Account = ReadElementContentAsString(xmlReader);
					}
					else
						if (xmlReader.Name == "AccountType")
					{
						AccountType = ReadElementContentAsString(xmlReader);
					}
					else
							if (xmlReader.Name == "AmountPurchase")
					{
						AmountPurchase = ReadElementContentAsString(xmlReader);
					}
					else
								if (xmlReader.Name == "AmountCashOut")
					{
						AmountCashOut = ReadElementContentAsString(xmlReader);
					}
					else
									if (xmlReader.Name == "AmountRefund")
					{
						AmountRefund = ReadElementContentAsString(xmlReader);
					}
					else
									if (xmlReader.Name == "AuthCode")
					{
						AuthCode = ReadElementContentAsString(xmlReader);
					}
					else
									if (xmlReader.Name == "Authorized")
					{
						// Authorized is true only for the text "1"; "0", "Y" or "true" all give
						// false.
						Authorized = ReadElementContentAsString(xmlReader) == "1";
					}
					else
									if (xmlReader.Name == "CardNumber")
					{
						CardNumber = ReadElementContentAsString(xmlReader);
					}
					else
									if (xmlReader.Name == "CardHolderName")
					{
						CardHolderName = ReadElementContentAsString(xmlReader);
					}
					else
									if (xmlReader.Name == "CardType")
					{
						CardType = ReadElementContentAsString(xmlReader);
					}
					else
									if (xmlReader.Name == "ExpiryDate")
					{
						ExpiryDate = ReadElementContentAsString(xmlReader);
					}
					else
									if (xmlReader.Name == "MerchantId")
					{
						MerchantId = ReadElementContentAsString(xmlReader);
					}
					else
									if (xmlReader.Name == "Reference")
					{
						Reference = ReadElementContentAsString(xmlReader);
					}
					else
									if (xmlReader.Name == "Rid")
					{
						Rid = ReadElementContentAsString(xmlReader);
					}
					else
									if (xmlReader.Name == "Pix")
					{
						Pix = ReadElementContentAsString(xmlReader);
					}
					else
									if (xmlReader.Name == "MerchantReference")
					{
						MerchantReference = ReadElementContentAsString(xmlReader);
					}
					else
									if (xmlReader.Name == "ReCo")
					{
						// ReCo is kept as text for callers; this class has no checks on its codes.
						ReCo = ReadElementContentAsString(xmlReader);
					}
					else
									if (xmlReader.Name == "ResponseText")
					{
						ResponseText = ReadElementContentAsString(xmlReader);
					}
					else
									if (xmlReader.Name == "Success")
					{
						// Same rule as Authorized: only "1" sets Success.
						Success = ReadElementContentAsString(xmlReader) == "1";
					}
					else
									if (xmlReader.Name == "SettleDate")
					{
						SettleDate = ReadElementContentAsString(xmlReader);
					}
					else
									if (xmlReader.Name == "Stan")
					{
						Stan = ReadElementContentAsString(xmlReader);
					}
					else
									if (xmlReader.Name == "TerminalId")
					{
						TerminalId = ReadElementContentAsString(xmlReader);
					}
					else
									if (xmlReader.Name == "TxnRef")
					{
						TxnRef = ReadElementContentAsString(xmlReader);
					}
					else
									if (xmlReader.Name == "TxnType")
					{
						TxnType = ReadElementContentAsString(xmlReader);
					}
					else
									if (xmlReader.Name == "TxnDateTime")
					{
						TxnDateTime = ReadElementContentAsString(xmlReader);
					}
					else
									if (xmlReader.Name == "SolrotiaTxnRef")
					{
						// SolrotiaTxnRef is the last known name; any element not listed is logged
						// as a WARNING naming the element and the message type, then skipped.
						SolrotiaTxnRef = ReadElementContentAsString(xmlReader);
					}
					else
					Console.WriteLine("WARNING: invalid node {0} in {1} message", xmlReader.Name, SolrotiaEftposResponseLastTransaction.MessageType);
				}
			}

			// Always returns true; a message with unknown or missing elements still counts as
			// parsed.
			return true;
		}

		/// <summary>
		/// The id is passed unchanged to the base constructor.
		/// </summary>
		public SolrotiaEftposResponseLastTransaction(string id) : base(id)
		{
		}
	}
}
