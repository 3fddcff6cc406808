/*
 * Holds a ReadCard response read from XML: success flag, result code, the three track strings,
 * EkTrack2 and the card BIN. It also has checks that sort the result code into cases.
 */
using System;
using System.Xml;

namespace Solrotia.SolrotiaEftX.Messages
{
	public class SolrotiaEftposResponseReadCard : SolrotiaEftposResponse
	{
		public const string MessageType = "ReadCard";

		#region properties

		private bool _success;
		private string _reco;
		private string _track1;
		private string _track2;
		private string _track3;
		private string _ekTrack2;
		private string _cardBin;

		public override string Type { get => MessageType; }
		public bool Success
		{
			get => _success;
		}
		public string ReCo
		{
			get => _reco;
		}
		public string Track1
		{
			get => _track1;
		}
		public string Track2
		{
			get => _track2;
		}
		public string Track3
		{
			get => _track3;
		}
		public string EkTrack2
		{
			get => _ekTrack2;
		}
		public string CardBin
		{
			get => _cardBin;
		}
		#endregion properties

		/// <summary>
		/// "VB" or "VW" give true; the comparison is exact, so "vb" or a null ReCo give false.
		/// </summary>
		public bool IsTimeoutOrCanceled()
		{
			return _reco == "VB" || _reco == "VW";
		}

		/// <summary>
		/// True only for the result code "V6".
		/// </summary>
		public bool IsBadCardRead()
		{
			return _reco == "V6";
		}

		/// <summary>
		/// Reads elements until the reader ends; each known name overwrites its field, so a
		/// repeated Track2 keeps the last value.
		/// </summary>
		public override bool fromXml(XmlTextReader xmlReader)
		{
			while (xmlReader.Read())
			{
				if (xmlReader.NodeType == XmlNodeType.Element)
				{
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
							if (xmlReader.Name == "Track1")
					{
						_track1 = ReadElementContentAsString(xmlReader);
					}
					else
								if (xmlReader.Name == "Track2")
					{
						_track2 = ReadElementContentAsString(xmlReader);
					}
					else
									if (xmlReader.Name == "Track3")
					{
						_track3 = ReadElementContentAsString(xmlReader);
					}
					else
									if (xmlReader.Name == "EkTrack2")
					{
						_ekTrack2 = ReadElementContentAsString(xmlReader);
					}
					else
									if (xmlReader.Name == "CardBin")
					{
						// CardBin is the last known name; any other element is logged as a warning
						// and skipped, and parsing still returns true.
						_cardBin = ReadElementContentAsString(xmlReader);
					}
					else
				Console.WriteLine("WARNING: invalid node {0} in {1} message", xmlReader.Name, SolrotiaEftposResponseReadCard.MessageType);
				}
			}

			return true;
		}

		public SolrotiaEftposResponseReadCard(string id) : base(id)
		{
		}
	}
}
