using System;
using System.Xml;

namespace Solrotia.SolrotiaEftX.Messages
{
	public class SolrotiaEftposResponseClearDisplay : SolrotiaEftposResponse
	{
		public const string MessageType = "ClearDisplay";

		public override string Type { get => MessageType; }
		/// <summary>
		/// Leaves the reader where it is, so any body content is still unread when this returns.
		/// </summary>
		public override bool fromXml(XmlTextReader xmlReader)
		{
			// should be no stuff in body, so nothing to parse
			return true;
		}

		public SolrotiaEftposResponseClearDisplay(string id) : base(id)
		{
		}
	}
}
