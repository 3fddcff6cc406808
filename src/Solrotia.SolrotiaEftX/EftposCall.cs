using System;
using System.Linq;
using Solrotia.SolrotiaEftX.Messages;

namespace Solrotia.SolrotiaEftX
{
	/// <summary>
	/// Each call holds one request. The client waits on this object's monitor and is woken once
	/// Finished turns true after a response has been offered to processMessage.
	/// </summary>
	public abstract class EftposCall
	{
		bool _finished;
		protected SolrotiaEftposRequest _request;

		public bool Finished { get { return _finished; } }

		/// <summary>
		/// Current request message ID
		/// </summary>
		public string RequestMessageId
		{
			get 
			{
				// This returns an empty string instead of throwing when no request is attached, so
				// the id comparisons in processMessage still run.
				if (_request == null) return string.Empty;
				return _request.MessageId; 
			}
		}

		/// <summary>
		/// Current request message type
		/// </summary>
		public string RequestMessageType
		{
			get 
			{
				if (_request == null) return string.Empty;
				return _request.Type; 
			}
		}
		/// <summary>
		/// Gets the flag to indicate if there is a request associated with the EftposCall.
		/// </summary>
		public bool hasRequest { get { return _request != null; } }

		// Returns message in the format to be sent to the SKIDATA controller.
		public string getRequestXml() { return _request.toXml(); }
		/// <summary>
		/// Abstract method to process responses sent by SKIDATA controller. Subclasses override this method to process the relevant responses.
		/// </summary>
		/// <param name="message">Message received from the SKIDATA controller.</param>
		public abstract bool processMessage(SolrotiaEftposResponse message);

		/// <summary>
		/// Protected method to set the status of the call. Subclasses invoke this method.
		/// </summary>
		protected void setFinished(bool finished) { _finished = finished; }
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="request">Request object to be sent to the SKIDATA controller.</param>
		protected EftposCall(SolrotiaEftposRequest request)
		{
			_finished = false;
			_request = request;
		}
	}

	/// <summary>
	/// EFTPOS call class for executing a purchase or refund.
	/// </summary>
	public class EftposCallTransaction : EftposCall
	{
		SolrotiaEftposResponseTransaction _response;
		SolrotiaEftposResponseReceipt _receipt;

		/// <summary>
		/// Transaction response from the SKIDATA controller. Field is null if there is a timeout.
		/// </summary>
		public SolrotiaEftposResponseTransaction Response { get { return _response; } }

		/// <summary>
		/// Receipt content to be printed. This field could be null.
		/// </summary>
		public SolrotiaEftposResponseReceipt Receipt { get { return _receipt; } }

		/// <summary>
		/// Processes SOLROTIA EFTPOS Transaction and Receipt responses to the request.
		/// </summary>
		/// <param name="message">Responses sent by the SKIDATA controller.</param>
		public override bool processMessage(SolrotiaEftposResponse message)
		{
			// A receipt is kept whatever its id and does not finish the call. A later receipt
			// replaces an earlier one.
			if (message is SolrotiaEftposResponseReceipt)
			{
				_receipt = message as SolrotiaEftposResponseReceipt;
			}
			else if (message is SolrotiaEftposResponseTransaction)
			{
				// Only a Transaction response with the request's id completes the call. Others are
				// refused and leave Response null.
				if (message.MessageId != RequestMessageId) return false;

				_response = message as SolrotiaEftposResponseTransaction;
				setFinished(true);
			}
			// Any other message type is accepted without effect.
			return true;
		}
		public EftposCallTransaction(SolrotiaEftposRequest request)
			: base(request)
		{
		}
	}

	/// <summary>
	/// Base class for most calls. Implements processMessage for responses of type SolrotiaEftposResponse.
	/// </summary>
	public class EftposCallSimple : EftposCall
	{
		SolrotiaEftposResponse  _response;
		public SolrotiaEftposResponse Response { get { return _response; } }

		/// <summary>
		/// This defaults to the request type. Override it when the controller replies with a
		/// different type.
		/// </summary>
		protected virtual string ResponseMessageType { get { return this.RequestMessageType; } }
		public override bool processMessage(SolrotiaEftposResponse message)
		{
			// Type and id must both match. Null messages and replies to other calls are ignored.
			if (message !=null && message.Type == ResponseMessageType && message.MessageId == RequestMessageId)
			{
				_response = message;
				setFinished(true);
				return true;
			}
			return false;
		}
		public EftposCallSimple(SolrotiaEftposRequest request) : base(request) { }
	}

	/// <summary>
	/// EFTPOS call for GetStatus, which the SKIDATA controller answers with a Status response.
	/// </summary>
	public class EftposCallGetStatus : EftposCallSimple
	{
		protected override string ResponseMessageType { get { return SolrotiaEftposResponseStatus.MessageType; } }
		public EftposCallGetStatus(SolrotiaEftposRequest request) : base(request) { }
	}
}
