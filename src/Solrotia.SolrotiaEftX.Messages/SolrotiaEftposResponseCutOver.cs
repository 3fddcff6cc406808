/*
 * Holds the fields of a CutOver response read from XML: account, result code, response text and a
 * success flag.
 */
using System;
using System.Xml;

namespace Solrotia.SolrotiaEftX.Messages
{
	public class SolrotiaEftposResponseCutOver : SolrotiaEftposResponse
	{
		public const string MessageType = "CutOver";

		#region properties

		private string _account;
		private string _reco;
		private string _responseText;
		private bool _success;

		public override string Type { get => MessageType; }
		public string Account
		{
			get => _account;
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
		#endregion properties

		/// <summary>
		/// Reads every element up to the end of the reader. A repeated element overwrites the
		/// earlier value, and names other than the four known ones are logged as warnings and
		/// skipped.
		/// </summary>
		public override bool fromXml(XmlTextReader xmlReader)
		{
			while (xmlReader.Read())
			{
				if (xmlReader.NodeType == XmlNodeType.Element)
				{
					if (xmlReader.Name == "Account")
					{
						_account = ReadElementContentAsString(xmlReader);
					}
					else
						if (xmlReader.Name == "Success")
					{
						// Only the text "1" sets Success; "0", "true" or an empty element leave it
						// false.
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
				Console.WriteLine("WARNING: invalid node {0} in {1} message", xmlReader.Name, SolrotiaEftposResponseCutOver.MessageType);
				}
			}

			return true;
		}

		public SolrotiaEftposResponseCutOver(string id) : base(id)
		{
		}
	}
}
