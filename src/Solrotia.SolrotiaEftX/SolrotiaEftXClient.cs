using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using Solrotia.SolrotiaEftX.Messages;

namespace Solrotia.SolrotiaEftX
{
    /// <summary>
    /// SolrotiaEftX Client for communicating to a Solrotia SCR via XML
    /// </summary>
    public class SolrotiaEftXClient : IDisposable
    {
        public enum CallResult
        {
            OK,
            SendFailed,
            ReceiveFailed
        }

        private static int nextId = 0;
        private static object sync = new object();

        public delegate void SolrotiaEftposResponseHandler(SolrotiaEftXClient sender, SolrotiaEftposResponse response);
        public event SolrotiaEftposResponseHandler EventMessageReceived;
        public delegate void TraceHandler(TraceLevel level, string format, params object[] args);
        public event TraceHandler DoTrace;

        private ClientConnection  connection_ = new ClientConnection();
        private IPEndPoint _remoteEP;
        private TimeSpan    _xmlRespTimeout;
        private StringBuilder builder = new StringBuilder();
        private IList pendingCallsList = new ArrayList();
        private Object pendingCallsListLock = new Object();

        /// <summary>
        /// Incrementing next Id (modulo 900000) formatted as a six digit string
        /// </summary>
        public static string getNextId()
        {
            lock (sync)
            {
                nextId = (nextId + 1) % 900000;
                return nextId.ToString("000000");
            }
        }

        protected static void LogToConsole(string format, params object[] args)
        {
#if DEBUG
            Console.WriteLine(string.Format(format, args));
#else
            Debug.WriteLine(string.Format(format, args));
#endif
					
        }

        /// <summary>
        /// Initializes a new connection to the SCR controller. If successful returns a client object for sending requests. 
        /// </summary>
        /// <param name="endpoint">The IPEndPoint (IP and Port) of the Skidata controller.</param>
        /// <param name="xmlRespTimeoutSec">Time period in seconds after which the operation will timeout</param>
        public SolrotiaEftXClient(IPEndPoint endpoint, int xmlRespTimeoutSec)
        {
            _remoteEP = endpoint;
            _xmlRespTimeout = new TimeSpan(0, 0, xmlRespTimeoutSec);
            connection_.onReceive += OnReceive;
						connection_.onError += OnConnectionError;
        }

        void OnConnectionError(string descr) {
            DoTrace(TraceLevel.Error, "Solrotia.SkidataTerminal [{0}] : Connection to SCR controller failed: {1}", Thread.CurrentThread.ManagedThreadId, descr);
            Restart();
        }

        protected void onReceiveEftposMessage(SolrotiaEftposResponse eftposResponse)
        {
            lock (pendingCallsListLock)
            {
                if (EventMessageReceived != null)
                    EventMessageReceived(this, eftposResponse);
                foreach (EftposCall call in pendingCallsList)
                {
                    lock (call)
                    {
                        try { call.processMessage(eftposResponse); } catch (Exception e) { DoTrace(TraceLevel.Error, "Solrotia.SkidataTerminal : exception from processMessage : {0}", e.Message); }
                        if (call.Finished)
                            Monitor.Pulse(call);
                    }
                }
            }
        }

        protected SolrotiaEftposResponse onReceiveXml(string xml)
        {
            SolrotiaEftposResponse eftposResponse = null;

            XmlTextReader xmlReader = new XmlTextReader(new StringReader(xml));
            xmlReader.DtdProcessing = DtdProcessing.Ignore;
            xmlReader.XmlResolver = null;

            //XML should contain exactly one element - Message
            while (xmlReader.Read())
            {
                if (xmlReader.NodeType != XmlNodeType.Element)
                    continue;

                if (xmlReader.Name != "Message")
                {
                    DoTrace(TraceLevel.Error, "Solrotia.SkidataTerminal : Unexpected XML root node '{0}'", xmlReader.Name);
                    break;
                }

                string eftposMessageType = xmlReader.GetAttribute("type");
                string eftposMessageId = xmlReader.GetAttribute("id");
                DoTrace(TraceLevel.Info, "Solrotia.SkidataTerminal Message received: type={0}, id={1}", eftposMessageType, eftposMessageId);

                if (eftposMessageType == "Status"
                ||  eftposMessageType == SolrotiaEftposRequestGetStatus.MessageType)
                    eftposResponse = new SolrotiaEftposResponseStatus(eftposMessageId);
                else if (eftposMessageType == "ClearDisplay")
                    eftposResponse = new SolrotiaEftposResponseClearDisplay(eftposMessageId);
                else if ("Display" == eftposMessageType)
                    eftposResponse = new SolrotiaEftposResponseDisplay(eftposMessageId);
                else if ("Receipt" == eftposMessageType)
                    eftposResponse = new SolrotiaEftposResponseReceipt(eftposMessageId);
                else if ("Transaction" == eftposMessageType)
                    eftposResponse = new SolrotiaEftposResponseTransaction(eftposMessageId);
                else if ("CutOver" == eftposMessageType)
                    eftposResponse = new SolrotiaEftposResponseCutOver(eftposMessageId);
                else if ("LastReceipt" == eftposMessageType)
                    eftposResponse = new SolrotiaEftposResponseLastReceipt(eftposMessageId);
                else if ("LastTransaction" == eftposMessageType)
                    eftposResponse = new SolrotiaEftposResponseLastTransaction(eftposMessageId);
                else if ("ReadCard" == eftposMessageType)
                    eftposResponse = new SolrotiaEftposResponseReadCard(eftposMessageId);
                else if ("CardToken" == eftposMessageType)
                    eftposResponse = new SolrotiaEftposResponseGenCardToken(eftposMessageId);
                else if ("CardIn" == eftposMessageType)
                    eftposResponse = new SolrotiaEftposResponseCardIn(eftposMessageId);
                else if ("CardOut" == eftposMessageType)
                    eftposResponse = new SolrotiaEftposResponseCardOut(eftposMessageId);	
                else 
                {	
                    DoTrace(TraceLevel.Verbose, "Solrotia.SkidataTerminal : unrecognized message type received: {0}", eftposMessageType);
                    break;
                }

                if (!eftposResponse.fromXml(xmlReader))
                    break;

                onReceiveEftposMessage(eftposResponse);
                break; //only 1 element expected
            }

            return eftposResponse;
        }

        private int flattenPosInXmlStr (string xmlStr, int lineNum, int linePos, string eolDelim)
        {
            string [] strLines = xmlStr.Split(new string[] { eolDelim }, StringSplitOptions.None);

            if (strLines.Length == 1) //eol not found
                return -1;

            int startingPos = 0;
            for (int i = 0; i < (lineNum - 1) && i < strLines.Length; ++i)
                startingPos += strLines[i].Length + eolDelim.Length;

            return startingPos + linePos - 1;
        }

        private int flattenPosInXmlStr (string xmlStr, int lineNum, int linePos)
        {
            if (lineNum == 1)
                return linePos -1;

            int flatPos = flattenPosInXmlStr (xmlStr, lineNum, linePos, "\r\n");
            if (flatPos == -1)
                flatPos = flattenPosInXmlStr (xmlStr, lineNum, linePos, "\r");
            if (flatPos == -1)
                flatPos = flattenPosInXmlStr (xmlStr, lineNum, linePos, "\n");
				
            return flatPos;
        }

        private void tryParseXmlStripPrefix (string xmlMessage)
        {
            while (true)
            {
                try 
                {
                    onReceiveXml(xmlMessage);					
                }
                catch (XmlException e) 
                {
                    int flattenedPos = flattenPosInXmlStr (xmlMessage, e.LineNumber, e.LinePosition);
                    flattenedPos = xmlMessage.IndexOf('<', flattenedPos);
                    if (flattenedPos >= xmlMessage.Length || flattenedPos == -1) //wrong exception
                    {
                        DoTrace(TraceLevel.Warning, "Solrotia.SkidataTerminal [{0}] Failed to parse XML message :\r\n'{1}'", Thread.CurrentThread.ManagedThreadId, xmlMessage);
                        break;
                    }
                    else
                    {
                        xmlMessage = xmlMessage.Substring(flattenedPos); //remove prefixing garbage and try again
                        DoTrace(TraceLevel.Warning, "Solrotia.SkidataTerminal [{0}] Failed to parse XML message, retry from pos {1},{2} :\r\n'{3}'", Thread.CurrentThread.ManagedThreadId, e.LineNumber, e.LinePosition, xmlMessage);
                    }
                    continue;
                }
                catch (Exception e) 
                {
                    DoTrace(TraceLevel.Warning, "Solrotia.SkidataTerminal [{0}] Failed to parse XML message, error \r\n'{1}' :\r\n'{2}'", Thread.CurrentThread.ManagedThreadId, e.ToString(), xmlMessage);
                }
                break;
            }
		
        }
		
		
        protected void OnReceive(byte[] data, int dataSize) //receive data from SCR controller
        {
            string xmlString = Encoding.ASCII.GetString(data, 0, dataSize);
            DoTrace(TraceLevel.Verbose, "Solrotia.SkidataTerminal [{0}] : OnReceive() '{1}'", Thread.CurrentThread.ManagedThreadId, xmlString);
            builder.Append(xmlString);
            /*this is a quick and dirty way of deserializing data*/
            /*calling onReceiveXml right away, when received date is not complete, causes an exception*/
            /*There may be multiple XML messages in a batch, let's try by extracting tags*/
            int parsedPos = 0;
            string xmlMessage = builder.ToString();
            string toParse = "";
            while ((parsedPos = xmlMessage.IndexOf ("</Message>")) > 0)
            {
                int firstNonNoisePos = 0;
                while (firstNonNoisePos < xmlMessage.Length && (xmlMessage[firstNonNoisePos] == 0 || xmlMessage[firstNonNoisePos] == '\r' || xmlMessage[firstNonNoisePos] == '\n' || xmlMessage[firstNonNoisePos] == ' ')) ++firstNonNoisePos;
                toParse = xmlMessage.Substring(firstNonNoisePos, parsedPos + "</Message>".Length -firstNonNoisePos);
                tryParseXmlStripPrefix(toParse);
                while (parsedPos < xmlMessage.Length && xmlMessage[parsedPos] == 0) ++parsedPos;
                builder.Remove(0, parsedPos + "</Message>".Length); //either parsed or rejected, remove from buffer
                xmlMessage = builder.ToString();
            }
        }

        protected void Close(bool gracefully)
        {
            try
            {
                connection_.Close(gracefully);
            }
            catch (Exception exc)
            {
                LogToConsole(exc.ToString());
            }
            lock (pendingCallsListLock)
            {
                foreach (EftposCall call in pendingCallsList)
                {
                    lock (call)
                    {
                        Monitor.Pulse(call);
                    }
                }
                pendingCallsList.Clear();
            }
        }

        public bool Start()
        {
            try
            {
                connection_.Connect(_remoteEP);
            }
            catch (Exception exc)
            {
                DoTrace(TraceLevel.Error, "Solrotia.SkidataTerminal [{0}] : Start() Failed: {1}", Thread.CurrentThread.ManagedThreadId, exc.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Restart conecction
        /// </summary>
        bool Restart()
        {
            Close(true);
            return Start();
        }

        public bool Send(SolrotiaEftposRequest rq)
        {
            return Send(rq.toXml());
        }

        private bool Send(EftposCall call)
        {
            return Send(call.getRequestXml());
        }

        private bool Send(string data)
        {
            try
            {
                DoTrace(TraceLevel.Verbose, "Solrotia.SkidataTerminal [{0}] : Send() '{1}'", Thread.CurrentThread.ManagedThreadId, data);
                if (!connection_.IsConnected) 
                {
                    if (!Start()) 
                    {
                        DoTrace(TraceLevel.Error, "Solrotia.SkidataTerminal [{0}] : Send() Can't send - not connected!", Thread.CurrentThread.ManagedThreadId);
                        return false;
                    }
                }
                connection_.Send(Encoding.ASCII.GetBytes(data));            
            }
            catch (Exception exc)
            {
                DoTrace(TraceLevel.Error, "Solrotia.SkidataTerminal [{0}] : Send() Failed: {1}", Thread.CurrentThread.ManagedThreadId, exc.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Closes the connection to the SCR and releases all resources.
        /// </summary>
        public void Dispose()
        {
            LogToConsole("SolrotiaEftxClient.Dispose");
            onDispose(true);
            Close(true);
        }

        /// <summary>
        /// Secondary dispose callback. This methods is called after the primary Dispose() callback. Can be overridden by any component.
        /// </summary>
        /// <param name="bDispose">True if called explicity from the Dispose() method, false if called through the destructor.</param>
        protected virtual void onDispose(bool bDispose) {
        }

        /// <summary>
        /// Executes a synchronous call. That is, calls the method and waits until the response is received from the SCR.
        /// </summary>
        /// <param name="call">EftposCall object - the subclasses are available in EftposCall.cs.</param>
        /// <param name="timeout">Override the default timeout in milliseconds for specific calls, e.g. withdraw; 0 or less:= default timeout</param>
        public CallResult doCall(EftposCall call, int timeout = 0)
        {
            if (call == null)
                return CallResult.SendFailed;
            lock (pendingCallsListLock)
            {
                pendingCallsList.Add(call);
            }
            CallResult ret;
            lock (call)
            {
                if (Send(call))
                {
                    Monitor.Wait(call, (timeout > 0) ? new TimeSpan(0, 0, 0, 0, timeout) : _xmlRespTimeout);
                    ret = call.Finished ? CallResult.OK : CallResult.ReceiveFailed;
                }
                else
                    ret = CallResult.SendFailed;
            }
            lock (pendingCallsListLock)
            {
                pendingCallsList.Remove(call);
            }
            return ret;
        }
    }
}
