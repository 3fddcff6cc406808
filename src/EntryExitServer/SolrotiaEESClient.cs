/*
 * Keeps a socket connection to the entry/exit server, sends raw byte messages over it, and turns
 * incoming bytes into fixed-size CPOSCommServiceResponse records raised through
 * EventEESResponseReceived. The constructor wires the connection's error and receive events to
 * this client. Send connects on demand through Start, and a connection error triggers Restart,
 * which closes and then reconnects. OnReceive rebuilds records that arrive split across reads,
 * using a buffer kept between calls.
 */
using System;
using System.Net.Sockets;
using System.Net;
using System.Diagnostics;
using System.Text;
using System.Runtime.InteropServices;
using System.Globalization;

namespace Solrotia.EntryExitServer
{
	public class SolrotiaEESClient : IDisposable
	{
		#region types

		/// <summary>
		/// This is the result of calls to Send by the client
		/// </summary>
		public enum CallResult : int
		{
			OK,
			SendFailed,
			ReceiveFailed
		}
		/// <summary>
		/// Signature of EventEESResponseReceived handlers; each call carries one decoded response
		/// record.
		/// </summary>
		public delegate void SolrotiaEESResponseHandler(SolrotiaEESClient sender, CPOSCommServiceResponse response);

		#endregion

		#region internal stuff

		private ClientConnection connection_ = new ClientConnection();

		private System.Text.StringBuilder builder = new StringBuilder();

		/// <summary>
		/// Target passed to every Connect; it stays null when the parameterless constructor is
		/// used.
		/// </summary>
		System.Net.IPEndPoint _remoteEP = null;

		#endregion

		#region events

		public event SolrotiaEESResponseHandler EventEESResponseReceived;

		#endregion

		protected static void Trace(string format, params object[] args)
		{
			System.Console.WriteLine(string.Format(CultureInfo.InvariantCulture, format, args));
		}

		#region constructor

		public SolrotiaEESClient()
			: this(null)
		{
		}

		public SolrotiaEESClient(IPEndPoint endpoint)
		{
			_remoteEP = endpoint;

			// Both events are subscribed before any Connect, so the first connection's data and
			// errors already reach this client.
			connection_.onError += new ClientConnection.OnError(OnConnectionError);
			connection_.onReceive += new ClientConnection.OnReceive(OnReceive);
		}

		#endregion

		#region event handlers

		void OnConnectionError(string descr)
		{
			Trace("EESClient : Connection to Entry/Exit server failed: " + descr);
			Restart();
		}

		protected void onReceiveEESMessage(CPOSCommServiceResponse eesResponse)
		{
			EventEESResponseReceived(this, eesResponse);
		}

		/// <summary>
		/// m_pReadBuffer holds a partial record and m_BytesInBuffer counts its valid bytes; both
		/// carry over from one OnReceive call to the next.
		/// </summary>
		byte[] m_pReadBuffer = new byte[4096];
		private int m_BytesInBuffer = 0;
		protected virtual void OnReceive(byte[] data, int dataSize)
		{
			Trace("EESClient.onReceive(): " + data);
			if (data == null || dataSize <= 0 || data.Length < dataSize)
				return;

			int nBegin = 0;
			// Each record is the marshalled size of CPOSCommServiceResponse. For example, with a
			// size of 100, 40 bytes already buffered and 150 arriving: 60 bytes complete a record,
			// which is decoded and raised, and the remaining 90 are buffered before the method
			// returns.
			int nBytesExpected = Marshal.SizeOf(typeof(CPOSCommServiceResponse));
			do
			{
				if (m_BytesInBuffer + dataSize < nBytesExpected)
				{
					System.Buffer.BlockCopy(data, nBegin, m_pReadBuffer, m_BytesInBuffer, dataSize);
					m_BytesInBuffer += dataSize;
					return;
				}
				int nBytesInBlock = nBytesExpected - m_BytesInBuffer;
				if (nBytesInBlock > 0)
				{
					System.Buffer.BlockCopy(data, nBegin, m_pReadBuffer, m_BytesInBuffer, nBytesInBlock);
				}
				// The count is reset before decoding, but decodeResponse still reads the completed
				// record, because nothing new is copied into m_pReadBuffer until the next pass.
				m_BytesInBuffer = 0;
				nBegin += nBytesInBlock;
				dataSize -= nBytesInBlock;

				CPOSCommServiceResponse response = EntryExitServerComm.decodeResponse(m_pReadBuffer);
				onReceiveEESMessage(response);
			}
			while (dataSize > 0);
		}

		#endregion


		#region socket handling

		protected void Close(bool gracefully)
		{
			try
			{
				connection_.Close(gracefully);
			}
			catch (Exception ex)
			{
				Trace("EESClient.Close(): Error: " + ex.ToString());
			}
		}

		public bool Start()
		{
			// connect to the EES
			return Connect();
		}

		protected bool Connect()
		{
			try
			{
				connection_.Connect(_remoteEP);
			}
			catch (Exception ex)
			{
				Trace("EESClient.Connect(): Error: " + ex.ToString());
				return false;
			}
			return true;
		}

		public void Restart()
		{
			// Close logs and swallows its errors, so reconnecting is tried even if closing failed;
			// a failed Connect is only logged.
			Close(true);
			Connect();
		}

		#endregion

		#region interface

		/// <summary>
		/// called by client code to send particular data message to the entry/exit server
		/// </summary>
		/// <param name="data">
		/// message to send
		/// </param>
		/// <returns>
		/// result
		/// </returns>
		public bool Send(byte[] data)
		{
			if (data == null || data.Length == 0)
				return false;

			try
			{
				// Connects on demand; if the connect fails, Send returns false without sending.
				if (!connection_.IsConnected && !Start())
					return false;
				connection_.Send(data);
			}
			catch (Exception ex)
			{
				Trace("ERROR: exception in EESClient.Send(): {0}", ex.Message);
				return false;
			}

			return true;
		}

		#endregion

		public void Dispose()
		{
			Trace("SolrotiaEESClient.Dispose");
			// Subclass cleanup runs before the connection is closed.
			onDispose(true);
			Close(true);
		}

		protected virtual void onDispose(bool bDispose)
		{
		}

	}
}
