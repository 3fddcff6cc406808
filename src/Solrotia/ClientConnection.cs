/*
 * Wraps one TCP socket with asynchronous receiving and queued sending. Connect opens a new IPv4
 * stream socket, resets the send state and starts a receive loop that passes each chunk to
 * onReceive and then posts the next read; a zero-byte read or an exception goes to onError
 * instead. Send allows one BeginSend in flight and queues the rest, and SendCallback starts the
 * next queued payload as each one completes. The callbacks raise both events without null checks,
 * so handlers are expected to be attached before Connect.
 */
using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;

namespace Solrotia
{
    class ClientConnection
    {
        public delegate void OnReceive(byte[] data, int dataSize);
        public delegate void OnError(string descr);
        public event OnReceive onReceive;
        public event OnError onError;

        Socket socket_ = null;
        /// <summary>
        /// Reused for every read, so the bytes passed to onReceive stay valid only during that
        /// handler call.
        /// </summary>
        byte[] buffer_ = new byte[4096];
        Queue  sendQueue_ = new Queue();
        /// <summary>
        /// True while a BeginSend is outstanding; read and written only under the sendQueue_ lock.
        /// </summary>
        bool   sending_ = false;

        public bool IsConnected { get { return socket_ != null && socket_.Connected; } }

        public void Connect(IPEndPoint remoteEP) {
            // Discards any payloads still queued for a previous socket.
            sending_ = false;
            sendQueue_.Clear();
            socket_ = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            socket_.Connect(remoteEP);
            Receive();
        }

        public void Close(bool gracefully)
        {
            if (socket_ == null)
                return;
            if (gracefully)
                socket_.Shutdown(SocketShutdown.Both);
            socket_.Close();
        }

        void Receive() {
            socket_.BeginReceive(buffer_, 0, buffer_.Length, SocketFlags.None, ReceiveCallback, this);
        }

        static void ReceiveCallback(IAsyncResult ar) {
            ClientConnection cc = (ClientConnection)ar.AsyncState;
            try {
                // After Close disposes the socket, this throws ObjectDisposedException, which ends
                // the loop without raising onError.
                int read = cc.socket_.EndReceive(ar);
                if (read > 0) {
                    cc.onReceive.Invoke(cc.buffer_, read);
                    cc.socket_.BeginReceive(cc.buffer_, 0, cc.buffer_.Length, SocketFlags.None, ReceiveCallback, cc);
                }
                else {
                    cc.onError.Invoke("Connection closed by remote host");
                }
            } catch (ObjectDisposedException) {
            } catch (Exception e) {
                cc.onError.Invoke("ReceiveCallback failed: " + e.Message);
            }
        }

        public void Send(byte[] data) {
            lock (sendQueue_) {
                if (sending_) {
                    sendQueue_.Enqueue(data);
                    return;
                }
                sending_ = true;
                socket_.BeginSend(data, 0, data.Length, SocketFlags.None, SendCallback, this);
            }
        }

        static void SendCallback(IAsyncResult ar) {
            ClientConnection cc = (ClientConnection)ar.AsyncState;
            try {
                cc.socket_.EndSend(ar);
                lock (cc.sendQueue_) {
                    // With three quick Sends, the first starts at once and two queue; each
                    // completion dequeues one, and the third finds the queue empty and clears
                    // sending_.
                    if (cc.sendQueue_.Count > 0) { //send next after we've sent previous one
                        byte[] buffer = cc.sendQueue_.Dequeue() as byte[];
                        cc.socket_.BeginSend(buffer, 0, buffer.Length, SocketFlags.None, SendCallback, cc);
                    }
                    else {
                        cc.sending_ = false;
                    }
                }
            } catch (ObjectDisposedException) {
            } catch (Exception e) {
                cc.onError.Invoke("SendCallback failed: " + e.Message);
            }
        }
    }
}
