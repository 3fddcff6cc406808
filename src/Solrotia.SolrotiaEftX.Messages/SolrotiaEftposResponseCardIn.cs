/*
 * Holds a CardIn response, whose only parsed field is the card type.
 */
using System;
using System.Xml;

namespace Solrotia.SolrotiaEftX.Messages
{
	public class SolrotiaEftposResponseCardIn : SolrotiaEftposResponse
	{
		public const string MessageType = "CardIn";

		#region properties

		private string _cardType;

		public override string Type { get => MessageType; }
		public string CardType
		{
			get => _cardType;
		}
		#endregion properties

		/// <summary>
		/// Reads all remaining elements and stores only CardType; other elements are skipped
		/// silently, a repeated CardType keeps the last value, and the result is always true.
		/// </summary>
		public override bool fromXml(XmlTextReader xmlReader)
		{
			while (xmlReader.Read())
			{
				if (xmlReader.NodeType == XmlNodeType.Element)
				{
					if (xmlReader.Name == "CardType")
					{
						_cardType = ReadElementContentAsString(xmlReader);
					}
				}
			}

			return true;
		}

		public SolrotiaEftposResponseCardIn(string id) : base(id)
		{
		}
	}
}
