/*
 * Base for EFTPOS response messages, each of which fills itself from XML through fromXml.
 */
using System.Xml;

namespace Solrotia.SolrotiaEftX.Messages
{
	public abstract class SolrotiaEftposResponse : SolrotiaEftposMessage
	{
		public abstract bool fromXml(XmlTextReader xmlReader);

		protected SolrotiaEftposResponse(string id) : base(id) 
		{
		}

	}
}
