/*
 * Wraps a TCP socket, optionally under TLS, in a connection that sends and receives
 * length-prefixed, UTF-8 text messages on background threads. A caller's Connect starts one thread
 * that resolves the port, tries the two address families with a timeout, builds the stream, starts
 * a receive thread and then becomes the send loop. Send enqueues serialized messages that the send
 * loop frames and writes, and the receive loop parses complete frames into a queue that
 * ReceiveMessage drains. Close and every thread exit funnel into doClose, which moves the shared
 * ready state to Closing and then Closed under a lock and joins the worker threads from a separate
 * thread.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using BrisaTec.Ccg;
using BrisaTec.Util;
using OptionFlags = BrisaTec.Util.Json.OptionFlags;

namespace BrisaTec
{
	// A thin wrapper of a .NET TCP socket. It runs its own I/O threads and manages the
	// conversion from typed messages to streams of bytes and back again.
	public class ClientServerConnection : IDisposable, INetSocket
	{

		/// <summary>
		/// Connect reports OK once the connect thread has started, not once the socket is
		/// connected; callers poll IsConnected or IsClosed for the outcome.
		/// </summary>
		public enum ConnectResult
		{
            OK,
            BadURI,
            Failed
        }

		/// <summary>
		/// One parsed incoming message together with the sequence number read from its frame.
		/// </summary>
		public struct MessageDesc
		{
			public NetMessage Message;
			public UInt64 Seq;
		}

		/// <summary>
		/// Used by the receive loop to parse every incoming message, whatever flags this instance
		/// was built with.
		/// </summary>
		public const OptionFlags DefaultSerializationFlags = OptionFlags.DoNotMask | OptionFlags.Transmit;
		/// <summary>
		/// Checked at the start of each connect attempt; while it lies in the future the connect
		/// thread sleeps until it passes.
		/// </summary>
		public static DateTime DebugDelayConnectUntilTime;
		/// <summary>
		/// Set to AddressFamily.InterNetwork to try IPv4 before IPv6 where IPv6 is supported; any
		/// other value keeps IPv6 first.
		/// </summary>
		public AddressFamily? PreferredAddressFamily = null;
		/// <summary>
		/// Copied into each new InternalConnection and used as the wait limit for each
		/// address-family attempt.
		/// </summary>
		public TimeSpan ConnectTimeout;
		private OptionFlags serializationFlags = DefaultSerializationFlags;
		/// <summary>
		/// Replaced on every Connect and set to null by Close, so each connection attempt gets
		/// fresh queues, events and state.
		/// </summary>
		private InternalConnection connection;
		/// <summary>
		/// Owns the socket, streams, queues and worker threads of a single connection attempt; it
		/// is never reconnected.
		/// </summary>
		class InternalConnection
		{
            private static int debugConnectionIdCounter;
			/// <summary>
			/// Numbers each instance so its log lines carry a distinct prefix.
			/// </summary>
			int debugConnectionId = ++debugConnectionIdCounter;

			// Outgoing messages are queued here until flushed by the spawned sendThread.
			public XConcurrentQueue<NetMessageNode> outgoingMessageQueue = new XConcurrentQueue<NetMessageNode>();
			// Incoming valid messages, appended by the spawned receiveThread.
			public XConcurrentQueue<MessageDesc> incomingMessageQueue = new XConcurrentQueue<MessageDesc>();

			public Uri uri;
			public Socket socket;
			public SocketStreamAdapter socketStreamAdapter;
			public SslStream sslStream;
			public Stream networkStream;
			private RemoteCertificateValidationCallback certificateValidationCallback;
			private AddressFamily? preferredAddressFamily = null;
			public TimeSpan ConnectTimeout;
			/// <summary>
			/// Read by the worker threads without the lock and written under lock(this) in
			/// doConnect and doClose.
			/// </summary>
			public ReadyState readyState;
			public Thread sendThread;
			public Thread receiveThread;

			public void Log(string format, params object[] args)
			{
                Log(LogLevel.Info, format, args);
            }

			public void LogError(string format, params object[] args)
			{
                Log(LogLevel.Error, format, args);
            }

			[System.Diagnostics.Conditional("DEVELOPMENT_BUILD"), System.Diagnostics.Conditional("DEBUG")]
			public void LogVerbose(string format, params object[] args)
			{
                Log(LogLevel.Verbose, format, args);
            }

            public void LogWarning(string format, params object[] args)
			{
                Log(LogLevel.Warning, format, args);
            }

            /// <summary>
            /// The message is formatted on the calling thread and logged on the main thread; when
            /// no MainThreadDispatcher instance exists the message is dropped.
            /// </summary>
            public void Log(LogLevel logLevel, string format, params object[] args)
			{
                var mainThreadDispatcher = GlobalSingleton<MainThreadDispatcher>.IsInstantiated ? GlobalSingleton<MainThreadDispatcher>.Instance : null;
                if (mainThreadDispatcher != null)
                {
                    string msg = string.Format(format, args);
                    mainThreadDispatcher.Dispatch(() => {
                        XDebug.LogInstance.Log(logLevel, "connid-{0}: {1}", debugConnectionId, msg);
                    });
                }
			}

			/// <summary>
			/// Closing counts as closed, so Close and doConnect stop as soon as teardown has begun.
			/// </summary>
			public bool IsClosed { get { return readyState == ReadyState.Closed || (readyState == ReadyState.Closing); } }
			/// <summary>
			/// Returns -1 cast to AddressFamily while no socket has been chosen.
			/// </summary>
			public AddressFamily AddressFamily { get { return (socket != null) ? socket.AddressFamily : (AddressFamily)(-1); } }

			public ConnectResult Connect(string url, AddressFamily? preferredAddressFamily, RemoteCertificateValidationCallback certificateValidationCallback)
			{
				// A string that does not parse as a URI fails at once with BadURI and the state
				// stays unchanged.
				if (!Uri.TryCreate(url, UriKind.RelativeOrAbsolute, out uri))
					return ConnectResult.BadURI;

				this.preferredAddressFamily = preferredAddressFamily;
				this.certificateValidationCallback = certificateValidationCallback;
				readyState = ReadyState.Connecting;

				ConnectResult result = ConnectResult.Failed;
				try
				{
					// The thread named SocketSend first runs the connect sequence and then,
					// through doSend, becomes the send loop.
					sendThread = new Thread(doConnect);
					sendThread.Name = "SocketSend";
					sendThread.Start(this);
					result = ConnectResult.OK;
				}
				catch (Exception e)
				{
					XDebug.Verify(false, "Exception in Connect(): {0}", e);
				}

				return result;
            }

			/// <summary>
			/// Runs on the send thread; any exception it meets turns off flushing and closes the
			/// connection.
			/// </summary>
			private void doConnect(object untypedConnectData)
			{
				try
				{
					int port = uri.Port;
					// Only when the URI gives no explicit port is a default chosen by scheme; an
					// unlisted scheme keeps uri.Port and later fails the scheme switch.
					if (uri.IsDefaultPort)
					{
						switch (uri.Scheme)
						{
							case "mythgard":
								port = 3102;
								break;
							case "mythgardsecure":
								port = 3133;
								break;
							case "ws":
								port = 80;
								break;
							case "wss":
								port = 443;
								break;
						}
					}

					var timeToConnect = ClientServerConnection.DebugDelayConnectUntilTime - DateTime.UtcNow;
					if (timeToConnect > TimeSpan.Zero)
					{
						// For use in debugging networking issues only
						Thread.Sleep(timeToConnect);
					}

					bool successfullyConnected = false;
					// Each attempt creates a new socket, so a failed first family does not affect
					// the second.
					if (Socket.OSSupportsIPv6)
					{
						// We support IPv6 and the platform is capable of doing so.
						// Try IPv4 first if the client requests it.
						if (preferredAddressFamily != null && preferredAddressFamily == AddressFamily.InterNetwork)
						{
							successfullyConnected = tryConnectV4(uri.Host, port) || tryConnectV6(uri.Host, port);
						}
						else
						{
							successfullyConnected = tryConnectV6(uri.Host, port) || tryConnectV4(uri.Host, port);
						}
					}
					else
					{
						// IPv6 isn't supported on this platform. We must use v4.
						if (tryConnectV4(uri.Host, port))
						{
							successfullyConnected = true;
						}
					}

					// No socket connected, so the state goes straight to Closed without running
					// doClose.
					if (!successfullyConnected)
					{
						readyState = ReadyState.Closed;
						return;
					}

					// Close may have run while the connect was blocking, so the state is rechecked
					// before building streams.
					lock (this)
					{
						if (IsClosed)
							return;

						// Plain schemes use the adapter directly; secure schemes wrap it in an
						// SslStream that uses the caller's certificate callback.
						switch (uri.Scheme)
						{
							case "ws":
							case "mythgard":
								networkStream = socketStreamAdapter;
								break;

							case "wss":
							case "mythgardsecure":
								sslStream = new SslStream(socketStreamAdapter, false, certificateValidationCallback);
								networkStream = sslStream;
								break;

							default:
								XDebug.Verify(false, "Unknown scheme: {0}", uri.Scheme);
								return;
						}
					}

					if (sslStream != null)
					{
						try
						{
							// The handshake blocks, so it runs outside the lock; a failed
							// handshake is logged and rethrown to the outer handler, which closes
							// the connection.
							sslStream.AuthenticateAsClient(uri.Host);
						}
						catch (AuthenticationException e)
						{
							LogWarning("SSL authentication to {0} failed: {1}", uri, e);
							throw;
						}
					}

					// Rechecked because Close may have started during the handshake.
					lock (this)
					{
						if (IsClosed)
							return;

						// Flush is forced off here because its field starts true; while Connected
						// a true value would stop the send loop as soon as the queue emptied.
						incomingMessageQueue.Clear();
						stopRequestedEvent.Reset();
						sendsCompleteEvent.Reset();
						flush = false;
						readyState = ReadyState.Connected;

						// Started only after the state is Connected, since the receive loop exits
						// on any other state.
						receiveThread = new Thread(doReceive);
						receiveThread.Name = "SocketRecieve";
						receiveThread.Start();
					}

					// Returns only when the connection is stopping; doSend itself calls doClose on
					// exit.
					doSend();
					// doClose() is called when doSend() exits.
				}
				catch (Exception e)
				{
					LogWarning("tcpClient.Connect() exception: {0}", e);
					flush = false;
					doClose();
				}
			}

			private bool tryConnectV6(string host, int port)
			{
				Socket v6Socket = new Socket(AddressFamily.InterNetworkV6, SocketType.Stream, ProtocolType.Tcp);
				return tryConnect(v6Socket, host, port);
			}

			private bool tryConnectV4(string host, int port)
			{
				Socket v4Socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				return tryConnect(v4Socket, host, port);
			}

			/// <summary>
			/// Socket.Connect runs on its own thread so the attempt can be abandoned after
			/// ConnectTimeout; on timeout or exception the socket is shut down and false is
			/// returned.
			/// </summary>
			private bool tryConnect(Socket socket, string host, int port)
			{
				Log("tryConnect() host:{0} port:{1}, AddressFamily: {2}", host, port, socket.AddressFamily);
				bool isConnected = false;
				Exception exception = null;

				DoTryConnectData doTryConnectData = new DoTryConnectData(socket, host, port);
				new Thread(doTryConnect).Start(doTryConnectData);

				// Either the connect thread sets the handle when it finishes, or the wait gives up
				// at ConnectTimeout and IsConnected is read as false.
				doTryConnectData.WaitHandle.WaitOne(ConnectTimeout);
				isConnected = doTryConnectData.IsConnected;
				exception = doTryConnectData.UncaughtException;

				bool didConnectSuccessfully = false;
				if (exception != null)
				{
					Log("tryConnect failed host:{0} port:{1}, AddressFamily: {2}: {3}", host, port, socket.AddressFamily, exception);
				}
				else if (isConnected)
				{
					// Short timeouts make blocking Send and Receive return every 100 ms, letting
					// the adapter loops notice stop requests between retries.
					socket.SendTimeout = 100;
					socket.ReceiveTimeout = 100;
					this.socket = socket;
					this.socketStreamAdapter = new SocketStreamAdapter(this, socket);
					didConnectSuccessfully = true;
				}
				else
				{
					Log("tryConnect failed host:{0} port:{1}, AddressFamily: {2}: timeout", host, port, socket.AddressFamily);
				}

				if (!didConnectSuccessfully)
				{
					safeCloseSocket(ref socket);
				}

				return didConnectSuccessfully;
            }

			/// <summary>
			/// Carries inputs to the connect thread and its outcome back to tryConnect, with the
			/// event signalled once the attempt ends either way.
			/// </summary>
			private class DoTryConnectData
			{
				public readonly Socket Socket;
				public readonly string Host;
				public readonly int Port;
				public readonly AutoResetEvent WaitHandle = new AutoResetEvent(false);
				public bool IsConnected;
				public Exception UncaughtException;

				public DoTryConnectData(Socket socket, string host, int port)
				{
					Socket = socket;
					Host = host;
					Port = port;
				}
			}

			private static void doTryConnect(object untypedDoTryConnectData)
			{
				DoTryConnectData doTryConnectData = untypedDoTryConnectData as DoTryConnectData;
				if (!XDebug.Verify(doTryConnectData != null))
					return;

				try
				{
					doTryConnectData.Socket.Connect(doTryConnectData.Host, doTryConnectData.Port);
					doTryConnectData.IsConnected = true;
				}
				catch (Exception e)
				{
					doTryConnectData.UncaughtException = e;
				}
				finally
				{
					// Set in finally so the waiting thread is released on both success and
					// failure.
					doTryConnectData.WaitHandle.Set();
				}
			}

			/// <summary>
			/// Sends queued messages until the connection stops, then discards anything left,
			/// signals sendsCompleteEvent and closes.
			/// </summary>
			public void doSend()
			{
                // Index 0 is the queue's handle and index 1 the stop signal; when both are set
                // WaitAny reports the lower index, so queued messages are still sent while
                // flushing.
                var waitHandles = new WaitHandle[] { outgoingMessageQueue.WaitHandle, stopRequestedEvent };

                if (XDebug.Verify(socketStreamAdapter != null))
				{
					try
					{
                        while (true)
						{
							if (socketStreamAdapter.HasSendError)
								break;

							// During Close(true) the state is Closing with flush set, and the loop
							// keeps sending until the queue is empty.
							if (readyState != ReadyState.Connected && !(flush && readyState == ReadyState.Closing))
							{
								Log("ClientServerConnection.doSend() stopping due to ready state {0}", readyState);
								break;
							}

							// This check is necessary for cases where the outgoing queue was empty when we entered this function.
							if (flush && outgoingMessageQueue.IsEmpty)
							{
								Log("ClientServerConnection.doSend() stopping due to flush complete");
								break;
							}

							// Wait for a message to send or for a signal that we should stop.
							int i = WaitHandle.WaitAny(waitHandles);
							// A stop signal (index 1) only loops back so the state checks above
							// decide whether to exit.
							if (i == 0)
							{
                                NetMessageNode msgNode;
                                if (outgoingMessageQueue.TryDequeue(out msgNode))
								{
                                    var str = NetMessageReliableProtocol.GetStringForSend(msgNode.Message, msgNode.Seq);
                                    var messageBytes = Encoding.UTF8.GetBytes(str);
									// Each frame is an encoded length followed by the UTF-8 text;
									// 8 extra bytes are reserved for the length, and only offset
									// plus payload bytes are written, so unused reserved room is
									// not sent.
									var sendBytes = new byte[messageBytes.Length + 8];
									var offset = MessageBuffers.EncodeMessageLength(sendBytes, 8, (UInt32)messageBytes.Length);
									Buffer.BlockCopy(messageBytes, 0, sendBytes, offset, messageBytes.Length);

									// The adapter's Write swallows socket errors and sets
									// HasSendError, which the next iteration checks.
									networkStream.Write(sendBytes, 0, offset + messageBytes.Length);
                                }
							}
						}

						// If we didn't actually send them, drop them.
						outgoingMessageQueue.Clear();

						// Signal anything waiting for our last send.
						sendsCompleteEvent.Set();
					}
					catch (Exception unexpected)
					{
						LogWarning("Error handling socket connection: {0}", unexpected);
						flush = false;
						doClose();
					}
				}

				Log("ClientServerConnection.doSend() End");
				doClose();
			}

			/// <summary>
			/// Reads bytes into MessageBuffers, extracts each complete frame, parses it and queues
			/// the result for ReceiveMessage.
			/// </summary>
			private void doReceive()
			{
				if (XDebug.Verify(socketStreamAdapter != null))
				{
					try
					{
						var buffer = new MessageBuffers();
						int numProtocolErrors = 0;
						while (true)
						{
							if (socketStreamAdapter.HasReceiveError)
								break;

							if (readyState != ReadyState.Connected)
							{
								Log("ClientServerConnection.doReceive() stopping due to ready state {0}", readyState);
								break;
							}

							int readOffset, readByteCount;
							var readBuffer = buffer.GetReadBuffer(numProtocolErrors, out readOffset, out readByteCount);
							int numBytesRead = networkStream.Read(readBuffer, readOffset, readByteCount);
							// The adapter returns zero on end of stream, on a socket error it has
							// flagged, and on a stop request.
							if (numBytesRead == 0)
							{
								Log("Receive loop stopped - Detected end-of stream");
								// When the peer ended the stream there is nothing to flush for; if
								// Close is already running, the flush choice made there is kept.
								if (!IsClosed)
									flush = false;
								doClose();
								break;
							}
							buffer.SetReadCount(numBytesRead);

							// A single read may hold several frames, so extraction repeats until
							// the buffered bytes no longer cover a full message.
							for (; ; )
							{
								var messageLen = buffer.GetMessageLength();
								// A negative length means the length header is not yet fully
								// received.
								if (messageLen < 0 || buffer.GetByteCount() < messageLen)
								{
									break;
								}
								try
								{
									byte[] bytes = buffer.GetConsolidatedBuffer(out readOffset);
									UInt64 rseq;
									// A frame that fails to parse is logged and skipped; null
									// results are dropped without queueing.
									var message = NetMessageReliableProtocol.GetFromString(Encoding.UTF8.GetString(bytes), out rseq, DefaultSerializationFlags);
									if (message != null)
									{
										incomingMessageQueue.Enqueue(new MessageDesc { Message = message, Seq = rseq });
                                    }
								}
								catch (Exception e)
								{
									Log("Error handling server message: {0}", e.GetBaseException());
								}
							}
						}
					}
					catch (Exception readEx)
					{
						Log("Error handling socket connection: {0}", readEx.GetBaseException());
					}
				}

				Log("ClientServerConnection.doReceive() End");
				if (!IsClosed)
					flush = false;
				doClose();
			}

			/// <summary>
			/// Returns at once and tears down on a new thread so a caller on any thread does not
			/// block on the worker threads; a second call after teardown has begun does nothing.
			/// </summary>
			public void Close(bool waitForSends = false)
			{
				lock (this)
				{
					if (IsClosed)
						return;

					// With waitForSends true, queued messages get up to two seconds to be written
					// before the stream is closed.
					flush = waitForSends;

					// Dispatch another thread so we aren't joining the receive and send threads until they exit on their own.
					var asynClosethread = new Thread(doClose);
					asynClosethread.Name = "CloseConnection";
					asynClosethread.Start();
				}
			}

			// If true, flush queued sends and wait for them to complete
			public volatile bool flush = true;

			// Signals from Close()/doReceive()/doSend() that we should tear down existing connection.
			public ManualResetEvent stopRequestedEvent = new ManualResetEvent(false);

			// Signaled by doSend() when it has been flushed successfully.
			public ManualResetEvent sendsCompleteEvent = new ManualResetEvent(false);

			// Global thread entry point for the Close() background thread.
			internal void doClose()
			{
				// The thread references are taken inside the lock and joined outside it, so the
				// send or receive thread can call doClose without waiting on itself.
				Thread localReceiveThread = null;
                Thread localSendThread = null;
				lock (this)
				{
					// Idempotent.
					if (readyState != ReadyState.Connecting && readyState != ReadyState.Connected)
					{
						return;
					}

                    // Setting Closing first makes every other thread's IsClosed check and loop
                    // condition see the teardown.
                    readyState = ReadyState.Closing;
                    Log("ClientServerConnection.doClose()");
					try
					{
						var adapter = socketStreamAdapter;
						if (adapter != null)
						{
							// Receiving stops at once; sending stops at once only when not
							// flushing.
							adapter.RequestStopReceiving = true;
							adapter.RequestStopSending = !flush;
						}
						// Wakes the send loop if it is waiting on an empty queue.
						stopRequestedEvent.Set();

						if (flush)
						{
							// Wait for the send thread to signal that its last send is complete.
							sendsCompleteEvent.WaitOne(2000);

							// After the flush wait, or its two-second timeout, any further write
							// is cut short.
							if (adapter != null)
							{
								adapter.RequestStopSending = true;
							}
						}

						// When TLS is in use networkStream is the SslStream, so a single Dispose
						// covers either kind of stream.
						if (networkStream != null)
						{
							networkStream.Dispose();
						}
						else if (sslStream != null)
						{
							sslStream.Dispose();
						}

						localReceiveThread = receiveThread;
						receiveThread = null;
						localSendThread = sendThread;
						sendThread = null;
                        // Shuts down and closes the socket and clears the field.
                        safeCloseSocket(ref socket);
                    }
					catch (Exception ex)
					{
						LogWarning("tcpClient.Cleanup() exception: " + ex);
					}

                    readyState = ReadyState.Closed;
				}

				Log("doClose() complete");

				// Joining happens on a new thread so doClose returns without waiting, even when it
				// runs on a worker thread.
				var thread = new Thread(() =>
				{
					if (localReceiveThread != null)
					{
						safeJoinThread(ref localReceiveThread);
					}

					if (localSendThread != null)
					{
						safeJoinThread(ref localSendThread);
					}
				});
				thread.Start();
			}
		}

		/// <summary>
		/// Presents the socket as a Stream for the send and receive loops and for SslStream,
		/// turning socket errors into flags instead of exceptions.
		/// </summary>
		class SocketStreamAdapter : Stream
		{
			/// <summary>
			/// Set by doClose; the Read and Write retry loops check them between attempts.
			/// </summary>
			public bool RequestStopReceiving;
			public bool RequestStopSending;

			private InternalConnection connection;
			private Socket socket;
			public bool HasSendError { get; private set; }
			public bool HasReceiveError { get; private set; }

			public SocketStreamAdapter(InternalConnection connection, Socket socket)
			{
				this.connection = connection;
				this.socket = socket;
			}

			public override bool CanRead { get { return true; } }
			public override bool CanSeek { get { return false; } }
			public override bool CanWrite { get { return true; } }

			/// <summary>
			/// Retries on timeout-type errors until data arrives, a stop is requested or an error
			/// is flagged; a successful receive of zero bytes is returned as zero, which the
			/// receive loop treats as end of stream.
			/// </summary>
			public override int Read(byte[] buffer, int offset, int count)
			{
				try
				{
					int bytesRead = 0;
					while (bytesRead == 0 && !RequestStopReceiving && !HasReceiveError)
					{
						SocketError errCode;
                        bytesRead = socket.Receive(buffer, offset, count, SocketFlags.None, out errCode);

                        switch (errCode)
						{
							// Connection drop codes set HasReceiveError and return zero, ending
							// the receive loop without an exception.
							case SocketError.Success:
								// Normal op uses case
								return bytesRead;
							case SocketError.NetworkReset:
								connection.Log("Network dropped connection on reset: {0}", errCode);
                                HasReceiveError = true;
                                return 0;
                            case SocketError.ConnectionAborted:
                                // Win32 API abort signal from another thread closing socket (on purpose)
                                connection.Log("Software caused connection abort: {0}", errCode);
                                HasReceiveError = true;
                                return 0;
                            case SocketError.ConnectionReset:
                                connection.Log("Connection closed by server: {0}", errCode);
                                HasReceiveError = true;
                                return 0;
                            // These codes mean no data arrived within the 100 ms timeout, so the
                            // loop tries again.
                            case SocketError.WouldBlock:
							case SocketError.TimedOut:
							case SocketError.TryAgain:
								break;
							// Any other code becomes a SocketException, which the catch below
							// turns into HasReceiveError and a zero return.
							default:
								// SEE: http://msdn.microsoft.com/en-us/library/windows/desktop/ms740668(v=vs.85).aspx
								throw new SocketException((int)errCode);
						}
					}

					return bytesRead;
				}
				catch (Exception e)
				{
					connection.Log("Uncaught exception: {0}", e);
					HasReceiveError = true;
					return 0;
				}
			}

			/// <summary>
			/// Keeps sending until all count bytes are written, a stop is requested or an error is
			/// flagged; for example 28 bytes sent as 10 then 18 advance the offset by 10 before the
			/// second Send.
			/// </summary>
			public override void Write(byte[] buffer, int offset, int count)
			{
				try
				{
					int bytesWritten = 0;
					while (bytesWritten < count && !RequestStopSending && !HasSendError)
					{
						SocketError errCode;
						int bufferOffset = offset + bytesWritten;
						int writeLength = count - bytesWritten;

                        int n = socket.Send(buffer, bufferOffset, writeLength, SocketFlags.None, out errCode);

                        switch (errCode)
						{
							case SocketError.Success:
								bytesWritten += n;
								break;
                            case SocketError.ConnectionAborted:
                                connection.Log("Software caused connection abort: {0}", errCode);
                                HasSendError = true;
                                return;
                            case SocketError.ConnectionReset:
                                connection.Log("Connection closed by server: {0}", errCode);
                                HasSendError = true;
                                return;
                            case SocketError.WouldBlock:
							case SocketError.TimedOut:
							case SocketError.TryAgain:
								break;
							default:
								// SEE: http://msdn.microsoft.com/en-us/library/windows/desktop/ms740668(v=vs.85).aspx
								throw new SocketException((int)errCode);
						}
					}
				}
				catch (Exception e)
				{
					connection.Log("Uncaught exception: {0}", e);
					// Errors are not rethrown; the send loop sees HasSendError and exits.
					HasSendError = true;
              }
			}

			/// <summary>
			/// The adapter cannot seek or report a length; these members report through
			/// XDebug.Verify(false) and do nothing else.
			/// </summary>
			public override long Length { get { XDebug.Verify(false); return 0; } }
			public override long Position { get { XDebug.Verify(false); return 0; } set { XDebug.Verify(false); } }
			public override void Flush() { XDebug.Verify(false); }
			public override long Seek(long offset, SeekOrigin origin) { XDebug.Verify(false); return 0; }
			public override void SetLength(long value) { XDebug.Verify(false); }
		}

		/// <summary>
		/// Closed is 0, so a new InternalConnection starts closed until Connect moves it to
		/// Connecting.
		/// </summary>
		enum ReadyState
		{
			Closed = 0,
			Connecting = 1,
			Connected = 2,
			Closing = 3
		}

        /// <summary>
        /// The flags apply to outgoing serialization only.
        /// </summary>
        public ClientServerConnection(OptionFlags flags = DefaultSerializationFlags)
		{
			serializationFlags = flags;
        }

		public string GetSerializedMessageAsString(NetMessage message)
		{
			return Json.Write(message, serializationFlags);
        }

		/// <summary>
		/// Dropping the reference makes IsClosed true at once, while teardown of the old connection
		/// continues on its own thread.
		/// </summary>
		public void Close(bool waitForSends = false)
		{
			if (connection != null)
			{
				connection.Close(waitForSends);
                connection = null;
            }
		}

		/// <summary>
		/// Disposing flushes queued messages before closing.
		/// </summary>
		public void Dispose()
		{
			Close(true);
		}

		#region Connect

		/// <summary>
		/// Any earlier connection is closed with flushing and replaced by a new InternalConnection.
		/// </summary>
		public ConnectResult Connect(string url, RemoteCertificateValidationCallback certificateValidationCallback = null)
		{
			XDebug.Log("tcpClient.Connect(): url = {0}", url);

            if (connection != null)
			{
				// Reusing a closed connection is not allowed
				Close(true);
			}

			connection = new InternalConnection();
			connection.ConnectTimeout = ConnectTimeout;
			return connection.Connect(url, PreferredAddressFamily, certificateValidationCallback);
		}

		/// <summary>
		/// Shutdown errors are ignored so Close is still attempted; the reference is cleared in
		/// every case.
		/// </summary>
		private static void safeCloseSocket(ref Socket socket)
		{
			if (socket != null)
			{
				try
				{
					try
					{
						socket.Shutdown(SocketShutdown.Both);
					}
					catch (Exception)
					{
						// Shutdown and the subsequent Close may fail if the socket is in an error state already (misbehaving or disconnected).
						// In any case we just ignore the exception and try to close, eventually forcing freeing of the socket.
					}

					// Always Close() (should be our last chance to release the socket without waiting on the CLR)
					socket.Close();
				}
				catch (Exception e)
				{
					XDebug.LogWarning("Failed to close socket: {0}", e);
				}
			}

			socket = null;
		}


		/// <summary>
		/// Also true when no connection exists, before the first Connect or after Close.
		/// </summary>
		public bool IsClosed { get { return connection == null || connection.readyState == ReadyState.Closed || (connection.readyState == ReadyState.Closing); } }
		public bool IsConnecting { get { return connection != null && connection.readyState == ReadyState.Connecting; } }
		public bool IsConnected { get { return connection != null && connection.readyState == ReadyState.Connected; } }
		public AddressFamily AddressFamily { get { return connection == null ? (AddressFamily)(-1) : connection.AddressFamily; } }

		/// <summary>
		/// Waits up to two minutes for the thread to end and aborts it if it does not; unstarted
		/// threads and the calling thread are never joined.
		/// </summary>
		private static void safeJoinThread(ref Thread thread)
		{
			if (thread != null)
			{
				try
				{
					// If the thread is still running we wait for it with a timeout. The timeout would only be hit if there was something wrong in the code
					// that would prevent the thread from exiting despite a stop signal.
					if (thread.ThreadState != ThreadState.Unstarted && thread != Thread.CurrentThread && !thread.Join(TimeSpan.FromMinutes(2)))
					{
						// The thread didn't exit. Abort it.
						thread.Abort();
					}
				}
				catch (Exception ex)
				{
					XDebug.LogWarning("safeJoinThread() exception: " + ex);
				}
				thread = null;
			}
		}
		#endregion

		#region Send and Receive

		/// <summary>
		/// Sequence number 0 is sent for messages that are not tracked.
		/// </summary>
		public void SendUnreliable(NetMessage message)
		{
			Send(message, 0);
		}

        /// <summary>
        /// Messages given while not connected, including while still connecting, are dropped
        /// without notice.
        /// </summary>
        public void Send(NetMessage message, UInt64 seq)
		{
            if (IsConnected)
            {
                var msg = GetSerializedMessageAsString(message);
                var messageNode = new NetMessageNode(message.EMessage, msg, null, seq);
                connection.outgoingMessageQueue.Enqueue(messageNode);
            }
		}

        /// <summary>
        /// Takes an already built node so the message is not serialized again; the same connected
        /// check applies.
        /// </summary>
        public void SendPreserialized(NetMessageNode messageNode)
        {
            if (IsConnected)
            {
                connection.outgoingMessageQueue.Enqueue(messageNode);
            }
        }

        /// <summary>
        /// Returns default(MessageDesc), with a null Message, when the queue is empty or there is
        /// no connection.
        /// </summary>
        public MessageDesc ReceiveMessage()
		{
			if (!XDebug.Verify(connection != null))
				return default(MessageDesc);

			MessageDesc messageDesc;
			if (connection.incomingMessageQueue.TryDequeue(out messageDesc))
			{
                var x = messageDesc.Message.EMessage;
            }
            return messageDesc;
		}
		#endregion
	}
}
