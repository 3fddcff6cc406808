using System;
using System.Linq;
using System.Xml;
using System.IO;

namespace Solrotia.SolrotiaEftX.Messages
{
	/// <summary>
	/// Abstract base class for all the messages exchanged between the SKIDATA controller and the ECR.
	/// </summary>    
	public abstract class SolrotiaEftposMessage
	{
		private string _id;

		/// <summary>
		/// All the subclasses must implement and return the message type. E.g. Transaction, Receipt, Status etc.
		/// </summary>
		public abstract string Type { get; }
		/// <summary>
		/// Unique id for this message
		/// </summary>
		public string MessageId { get { return _id; } set{ _id = value;} }

		/// <summary>
		/// The id is stored without checks and written verbatim as the id attribute by toXml.
		/// Responses are matched back to a call by comparing this string exactly.
		/// </summary>
		protected SolrotiaEftposMessage(string id)
		{
			MessageId = id;
		}

		/// <summary>
		/// The reader must sit on the start tag of a text-only element. This consumes the start
		/// tag, the text and the end tag. A child element inside makes ReadEndElement throw
		/// XmlException.
		/// </summary>
		protected string ReadElementContentAsString(XmlReader xmlReader)
		{
			xmlReader.ReadStartElement();
			string val = xmlReader.ReadString();
			xmlReader.ReadEndElement();

			return val;
		}

		/// <summary>
		/// This consumes the element the same way as ReadElementContentAsString. Any text that
		/// int.TryParse rejects yields defVal. For example, "5525" gives 5525, but "55.25", "" or
		/// "3000000000" (beyond int range) give defVal.
		/// </summary>
		protected int ReadElementContentAsInt(XmlReader xmlReader, int defVal)
		{
			xmlReader.ReadStartElement();
			string val = xmlReader.ReadString();
			xmlReader.ReadEndElement();
			
			int i;
			if (int.TryParse(val, out i))
				return i;

			return defVal;
		}

	}


	/// <summary>
	/// Abstract base class for the requests sent to the SKIDATA controller from the ECR.
	/// </summary>  
	public abstract class SolrotiaEftposRequest : SolrotiaEftposMessage
	{
		/// <summary>
		/// Subclasses implement this method to provide any additional attributes and elements (income tax, amount purchase, cash-out). 
		/// </summary>
		/// <param name="xmlWriter">Xml writer class to add elements to the message.</param>
		protected abstract bool toXmlInner(XmlWriter xmlWriter);

		/// <summary>
		/// Null, empty and whitespace-only content leaves the element out entirely, so optional
		/// fields never appear as empty tags. Non-blank content is written untrimmed, and
		/// WriteString escapes markup characters such as &amp; and &lt;.
		/// </summary>
		protected void writeXmlElement(XmlWriter xmlWriter, string elementName, string elementContent)
		{
			if (elementContent == null || elementContent.Trim().Length == 0)
				return;
			xmlWriter.WriteStartElement(elementName);
			xmlWriter.WriteString(elementContent);
			xmlWriter.WriteEndElement();
		}

		/// <summary>
		/// Converts the Solrotia EFTPOS requests to an XML string containing all the attributes and elements relevant to the message.
		/// </summary>
		/// <returns>Returns XML request as a string.</returns>
		public string toXml()
		{
			StringWriter strWriter = new StringWriter();
			XmlWriter xmlWriter = new XmlTextWriter(strWriter);

			// Attributes must be written before any content of Message, so type and id come before
			// toXmlInner adds child elements.
			xmlWriter.WriteStartElement("Message");

			xmlWriter.WriteAttributeString("type", this.Type);
			xmlWriter.WriteAttributeString("id", this.MessageId);

			// A false result discards the partly built XML and yields an empty string. Every
			// subclass here returns true.
			if (!this.toXmlInner(xmlWriter))
				return "";
			// With no content, WriteEndElement would emit a self-closing <Message .../>. The space
			// forces a separate end tag, for example <Message type="LastTransaction" id="000001">
			// </Message>, so every request ends in an explicit </Message>.
			xmlWriter.WriteString(" "); //to write a closing element, i.e. </Message>

			xmlWriter.WriteEndElement();
			return strWriter.ToString();
		}

		protected SolrotiaEftposRequest(string id) : base(id) { }
	}

	// Get last transaction from controller
	public class SolrotiaEftposRequestLastTransaction : SolrotiaEftposRequest
	{
		/// <summary>
		/// This string becomes the type attribute. The client parses a reply of the same type into
		/// SolrotiaEftposResponseLastTransaction.
		/// </summary>
		public const string MessageType = "LastTransaction";

		public override string Type { get { return MessageType; } }

		/// <summary>
		/// There are no child elements, so the request is only the Message element with its type
		/// and id.
		/// </summary>
		protected override bool toXmlInner(XmlWriter xmlWriter) { return true; }

		public SolrotiaEftposRequestLastTransaction(string id) : base(id) { }

	}

	/// <summary>
	/// EFTPOS request for executing a purchase and/or withdrawal.
	/// </summary>
	public class SolrotiaEftposRequestTransaction : SolrotiaEftposRequest
	{
		public const string MessageType = "Transaction";

		string _account;
		string _amountPurchase;
		string _amountCashOut;
		string _amountRefund;
		string _cardNumber;
		string _cardHolderName;
		string _currencyId;
		string _currencyRate;
		string _enableCurrencyConversion;
		string _enableCurrencyConversionPrompt;
		string _enableTrainingMode;
		string _expiryDate;
		string _merchantReference;
		string _receiptAutoPrint;
		string _track1;
		string _track2;
		string _track3;
		string _ekTrack2;
		string _txnType;
		string _txnRef;
		bool _oneSwipeFlag;

		public override string Type { get { return MessageType; } }
		/// <summary>
		/// Indicates the account to use: Cheque = 1, Savings = 2, Credit = 3
		/// </summary>
		public string Account { get { return _account; } set { _account = value; } }
		/// <summary>
		/// Purchase amount in coins. This field is optional. E.g. $55.25 should be "5525"
		/// </summary>
		public string AmountPurchase { get { return _amountPurchase; } set { _amountPurchase = value; } }
		/// <summary>
		/// Cash-out amount in coins. This field is optional. E.g. $55.25 should be "5525"
		/// </summary>
		public string AmountCashOut { get { return _amountCashOut; } set { _amountCashOut = value; } }
		/// <summary>
		/// Refund amount in coins. This field is optional. E.g. $55.25 should be "5525"
		/// </summary>
		public string AmountRefund { get { return _amountRefund; } set { _amountRefund = value; } }
		/// <summary>
		/// Card number contained in either Track 2. If specified, the PIN pad does not determine the card number.
		/// </summary>
		public string CardNumber { get { return _cardNumber; } set { _cardNumber = value; } }
		/// <summary>
		/// Reserved; do not use.
		/// </summary>
		public string CardHolderName { get { return _cardHolderName; } set { _cardHolderName = value; } }
		/// <summary>
		/// Currency identifier. Used only with ECVA. Currently not supported
		/// </summary>
		public string CurrencyId { get { return _currencyId; } set { _currencyId = value; } }
		/// <summary>
		/// Currency conversion rate to two decimal places. Used only with ECVA. Currently not supported
		/// </summary>
		public string CurrencyRate { get { return _currencyRate; } set { _currencyRate = value; } }
		/// <summary>
		/// Determines whether to enable or disable the currency conversion; a value of 1 indicates to enable currency conversion and a value of 2 indicates disable currency conversion. Used with volume accounts only. Currently not supported
		/// </summary>
		public string EnableCurrencyConversion { get { return _enableCurrencyConversion; } set { _enableCurrencyConversion = value; } }
		/// <summary>
		/// Determines whether to enable or disable the currency conversion prompt; a value of 1 indicates to enable currency conversion prompt and a value of 2 indicates disable currency conversion prompt. Used with volume accounts only. Currently not supported
		/// </summary>
		public string EnableCurrencyConversionPrompt { get { return _enableCurrencyConversionPrompt; } set { _enableCurrencyConversionPrompt = value; } }
		/// <summary>
		/// Determines whether or not to override the current training mode setting; a value of 1 enables training mode and values either 2, or omitted disables training mode.
		/// </summary>
		public string EnableTrainingMode { get { return _enableTrainingMode; } set { _enableTrainingMode = value; } }
		/// <summary>
		/// Card expiry date contained in either Track 1 or Track 2.
		/// </summary>
		public string ExpiryDate { get { return _expiryDate; } set { _expiryDate = value; } }
		/// <summary>
		/// Not used.
		/// </summary>
		public string MerchantReference { get { return _merchantReference; } set { _merchantReference = value; } }
		/// <summary>
		/// Determines whether to print a receipt or choose to print one later - The valid values are: 0 not to print a receipt and 1 to print.
		/// </summary>
		public string ReceiptAutoPrint { get { return _receiptAutoPrint; } set { _receiptAutoPrint = value; } }
		/// <summary>
		/// Data contained in Track1 of the magnetic stripe. If specified, the PIN pad does not read the card itself.
		/// </summary>
		public string Track1 { get { return _track1; } set { _track1 = value; } }
		/// <summary>
		/// Data contained in Track2 of the magnetic stripe. If specified, the PIN pad does not read the card itself.
		/// </summary>
		public string Track2 { get { return _track2; } set { _track2 = value; } }
		/// <summary>
		/// Data contained in Track3 of the magnetic stripe. If specified, the PIN pad does not read the card itself.
		/// </summary>
		public string Track3 { get { return _track3; } set { _track3 = value; } }
		/// <summary>
		/// Encrypted Track2 data.
		/// </summary>
		public string EkTrack2 { get { return _ekTrack2; } set { _ekTrack2 = value; } }
		/// <summary>
		/// Indicates the transaction type: Purchase = 0 (default), Cash = 1, or Refund = 2.
		/// </summary>
		public string TxnType { get { return _txnType; } set { _txnType = value; } }
		/// <summary>
		/// Contains the TXNREF from a previous Transaction response. It is used in the MOTO environment, i.e. when the card details have been provided by other means. Required for a separate Approval (txnType = 3). Not used otherwise.
		/// </summary>
		public string TxnRef { get { return _txnRef; } set { _txnRef = value; } }
		/// <summary>
		/// States if Card Reader is available, activates Card Reader and defines if Card can be removed before transaction has been processed.
		/// </summary>
		public bool OneSwipeFlag { get { return _oneSwipeFlag; } set { _oneSwipeFlag = value; } }

		/// <summary>
		/// Elements are written in this fixed order and blank fields are skipped. Amounts and codes
		/// go out exactly as set, with no numeric or range check. OneSwipeFlag is always present as
		/// "1" or "0", because those strings are never blank.
		/// </summary>
		protected override bool toXmlInner(XmlWriter xmlWriter)
		{
			writeXmlElement(xmlWriter, "Account", this.Account);
			writeXmlElement(xmlWriter, "AmountPurchase", this.AmountPurchase);
			writeXmlElement(xmlWriter, "AmountCashOut", this.AmountCashOut);
			writeXmlElement(xmlWriter, "AmountRefund", this.AmountRefund);
			writeXmlElement(xmlWriter, "CardNumber", this.CardNumber);
			writeXmlElement(xmlWriter, "CardHolderName", this.CardHolderName);
			writeXmlElement(xmlWriter, "CurrencyId", this.CurrencyId);
			writeXmlElement(xmlWriter, "CurrencyRate", this.CurrencyRate);
			writeXmlElement(xmlWriter, "EnableCurrencyConversion", this.EnableCurrencyConversion);
			writeXmlElement(xmlWriter, "EnableCurrencyConversionPrompt", this.EnableCurrencyConversionPrompt);
			writeXmlElement(xmlWriter, "EnableTrainingMode", this.EnableTrainingMode);
			writeXmlElement(xmlWriter, "ExpiryDate", this.ExpiryDate);
			writeXmlElement(xmlWriter, "MerchantReference", this.MerchantReference);
			writeXmlElement(xmlWriter, "ReceiptAutoPrint", this.ReceiptAutoPrint);
			writeXmlElement(xmlWriter, "Track1", this.Track1);
			writeXmlElement(xmlWriter, "Track2", this.Track2);
			writeXmlElement(xmlWriter, "Track3", this.Track3);
			writeXmlElement(xmlWriter, "EkTrack2", this.EkTrack2);
			writeXmlElement(xmlWriter, "TxnType", this.TxnType);
			writeXmlElement(xmlWriter, "TxnRef", this.TxnRef);
			this.writeXmlElement(xmlWriter, "OneSwipeFlag", this.OneSwipeFlag ? "1" : "0");
			return true;
		}
		public SolrotiaEftposRequestTransaction(string id) : base(id) { }

	}

	// Get last receipt for last transaction
	public class SolrotiaEftposRequestLastReceipt : SolrotiaEftposRequest
	{
		public const string MessageType = "LastReceipt";

		public override string Type { get { return MessageType; } }

		protected override bool toXmlInner(XmlWriter xmlWriter) { return true; }

		public SolrotiaEftposRequestLastReceipt(string id) : base(id) { }
	}

	// Cut over - early cutover
	public class SolrotiaEftposRequestCutOver : SolrotiaEftposRequest
	{
		public const string MessageType = "CutOver";
	
		string _account;

		public override string Type { get { return MessageType; } }

		/// <summary>
		/// Indicates the account to use: Cheque = 1, Savings = 2, Credit = 3
		/// </summary>
		public string Account { get { return _account; } set { _account = value; } }

		/// <summary>
		/// A blank Account leaves no child element, so the request carries only type and id.
		/// </summary>
		protected override bool toXmlInner(XmlWriter xmlWriter)
		{
			writeXmlElement(xmlWriter, "Account", this.Account);
			return true;
		}
		public SolrotiaEftposRequestCutOver(string id) : base(id) { }
	}

	// read the card and get not the card token
	public class SolrotiaEftposRequestReadCard : SolrotiaEftposRequest
	{
		public const string MessageType = "ReadCard";
		string _text1;
		string _text2;
		bool _enableBackLight;
		bool _oneSwipeFlag;
		// card can be removed before transaction has been processed or not
		bool _finishTransactionFlag;

		public override string Type { get { return MessageType; } }

		/// <summary>
		/// Optional. Max 20 characters.
		/// </summary>
		public string Text1 { get { return _text1; } set { _text1 = value; } }
		/// <summary>
		/// Optional. Max 20 characters.
		/// </summary>
		public string Text2 { get { return _text2; } set { _text2 = value; } }
		/// <summary>
		/// Indicates whether the backlight of the pin pad dispaly should be turned on.
		/// </summary>
		public bool EnableBackLight { get { return _enableBackLight; } set { _enableBackLight = value; } }
		/// <summary>
		/// States if Card Reader is available, activates Card Reader and defines if Card can be removed before transaction has been processed.
		/// </summary>
		public bool OneSwipeFlag { get { return _oneSwipeFlag; } set { _oneSwipeFlag = value; } }
		/// <summary>
		/// States what should happen when the card is inserted and card can be removed before transaction has been processed or not.
		/// </summary>
		public bool FinishTransactionFlag { get { return _finishTransactionFlag; } set { _finishTransactionFlag = value; } }

		/// <summary>
		/// Text1 and Text2 are sent as set, with no length limit applied here, and are omitted when
		/// blank. The three flags are always written, with false as "0".
		/// </summary>
		protected override bool toXmlInner(XmlWriter xmlWriter)
		{
			this.writeXmlElement(xmlWriter, "Text1", this.Text1);
			this.writeXmlElement(xmlWriter, "Text2", this.Text2);
			this.writeXmlElement(xmlWriter, "EnableBackLight", this.EnableBackLight ? "1" : "0");
			this.writeXmlElement(xmlWriter, "OneSwipeFlag", this.OneSwipeFlag ? "1" : "0");
			this.writeXmlElement(xmlWriter, "FinishTransactionFlag", this.FinishTransactionFlag ? "1" : "0");
			return true;
		}
		public SolrotiaEftposRequestReadCard(string id) : base(id) { }
	}

	// read the card and get the card token
	public class SolrotiaEftposRequestGenCardToken : SolrotiaEftposRequest
	{
		/// <summary>
		/// The wire type is "CardToken", not the class name. Replies of that type are parsed into
		/// SolrotiaEftposResponseGenCardToken.
		/// </summary>
		public const string MessageType = "CardToken";
		bool _oneSwipeFlag;
		// card can be removed before transaction has been processed or not
		bool _finishTransactionFlag;

		public override string Type { get { return MessageType; } }

		/// <summary>
		/// States if Card Reader is available, activates Card Reader and defines if Card can be removed before transaction has been processed.
		/// </summary>
		public bool OneSwipeFlag { get { return _oneSwipeFlag; } set { _oneSwipeFlag = value; } }
		/// <summary>
		///States what should happen when the card is inserted and card can be removed before transaction has been processed or not.
		/// </summary>
		public bool FinishTransactionFlag { get { return _finishTransactionFlag; } set { _finishTransactionFlag = value; } }

		protected override bool toXmlInner(XmlWriter xmlWriter)
		{
			this.writeXmlElement(xmlWriter, "OneSwipeFlag", this.OneSwipeFlag ? "1" : "0");
			this.writeXmlElement(xmlWriter, "FinishTransactionFlag", this.FinishTransactionFlag ? "1" : "0");
			return true;
		}
		public SolrotiaEftposRequestGenCardToken(string id) : base(id) { }
	}

	// Set the idle prompt shown on the pin pad
	public class SolrotiaEftposRequestSetIdlePrompt : SolrotiaEftposRequest
	{
		public const string MessageType = "IdlePrompt";

		string _displayLine1;
		string _displayLine2;
		bool   _enableBackLight;
		public override string Type { get { return MessageType; } }
		/// <summary>
		/// Mandatory. Max 20 characters.
		/// </summary>
		public string DisplayLine1 { get { return _displayLine1; } set { _displayLine1 = value; } }
		/// <summary>
		/// Mandatory. Max 20 characters.
		/// </summary>
		public string DisplayLine2 { get { return _displayLine2; } set { _displayLine2 = value; } }
		/// <summary>
		/// Indicates whether the backlight of the pin pad display should be turned on.
		/// </summary>
		public bool EnableBackLight { get { return _enableBackLight; } set { _enableBackLight = value; } }

		/// <summary>
		/// The display lines are not enforced here: a null or blank line is silently left out.
		/// EnableBackLight is always sent.
		/// </summary>
		protected override bool toXmlInner(XmlWriter xmlWriter)
		{
			writeXmlElement(xmlWriter, "DisplayLine1", this.DisplayLine1);
			writeXmlElement(xmlWriter, "DisplayLine2", this.DisplayLine2);
			writeXmlElement(xmlWriter, "EnableBackLight", this.EnableBackLight ? "1" : "0");
			return true;
		}
		public SolrotiaEftposRequestSetIdlePrompt(string id) : base(id) { }
	}

	/// <summary>
	/// Use this for presing buttons on the SkiData Payment Module. E.g. Ok, Cancel
	/// See the definition of ButtonType for buttons that can be pressed.
	/// </summary>
	public class SolrotiaEftposRequestPressButton : SolrotiaEftposRequest
	{
		public const string MessageType = "Button";
		/// <summary>
		/// Member names are sent verbatim as element text, so renaming one changes the wire value.
		/// </summary>
		public enum ButtonType { None, Ok, Cancel, Yes, No };

		ButtonType _button;
		public override string Type { get { return MessageType; } }
		/// <summary>
		/// Identifier for the button being pressed
		/// </summary>
		public ButtonType Button { get { return _button; } set { _button = value; } }

		protected override bool toXmlInner(XmlWriter xmlWriter)
		{
			// The element reuses the message type name, so Button = Ok gives <Button>Ok</Button>.
			// None is written as "None" rather than omitted, since an enum name is never blank.
			writeXmlElement(xmlWriter, MessageType, _button.ToString());
			return true;
		}
		public SolrotiaEftposRequestPressButton(string id) : base(id) { }
	}

	public class SolrotiaEftposRequestGetStatus : SolrotiaEftposRequest
	{
		/// <summary>
		/// Replies typed either "Status" or "GetStatus" are parsed into
		/// SolrotiaEftposResponseStatus. EftposCallGetStatus therefore matches on
		/// SolrotiaEftposResponseStatus.MessageType instead of this request type.
		/// </summary>
		public const string MessageType = "GetStatus";
		public override string Type { get { return MessageType; } }
		protected override bool toXmlInner(XmlWriter xmlWriter) { return true; }
		public SolrotiaEftposRequestGetStatus(string id) : base(id) { }
	}
}
