/*
 * Carries a packet stream over HTTP in one of two modes. As a client, Connect posts an open
 * request whose response holds a session id. readResponseContent and startSendRequest then keep a
 * chain of one request at a time, each posting the queued packets (or a one-byte poll) and passing
 * the response body to the receive handlers. As a server, OnServerReceive reads each incoming
 * request body, dispatches it, and holds the request context, which startSendResponse answers with
 * whatever Send has queued. Mutable state is guarded by locking on the instance, and
 * onDisconnected cancels the in-flight operation, waits for its completion flag, raises the
 * disconnect event and resets the state; Start must precede Connect or StartListen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PRINEVO.Common;
using PRINEVO.HTTP;
using PRINEVO.Media;
using PRINEVO.Transport;

namespace PRINEVO.RTMP
{
    /// <summary>
    /// Serves one peer at a time: a non-null remoteEndPoint marks an active connection, and Connect
    /// and StartListen refuse to start another until onDisconnected clears it.
    /// </summary>
    internal class HttpTunnelTransport : INetworkTransport
	{
		public static readonly string ExpectedContentType = "application/x-fcs";

		public static readonly string SentAtHeader = "X-PRINEVO-SentAt";

		/// <summary>
		/// Default cap in bytes on queued data, used when ConnectionParameters.MaxSendQueueSize is
		/// negative.
		/// </summary>
		private const int MaxSendQueueSize = 1048576;

		private string uri;

		private volatile bool isRunning;

		/// <summary>
		/// Chooses whether Send starts an HTTP request or answers a held server request;
		/// OnServerReceive refuses to run in client mode.
		/// </summary>
		private volatile bool isClient = true;

		private IPEndPoint remoteEndPoint;

		private HttpClient httpClient;

		private IHttpRequestContext httpContext;

		/// <summary>
		/// Packets waiting to go out; each holds a reference taken in Send, released once copied
		/// into sendInProgress or on disconnect.
		/// </summary>
		private Queue<PacketBuffer> sendPackets = new Queue<PacketBuffer>();

		/// <summary>
		/// Concatenation of the packets carried by the current request or response; its Length
		/// feeds the speed sample before it is disposed.
		/// </summary>
		private PacketBufferStream sendInProgress;

		private int maxSendQueueSize;

		/// <summary>
		/// Sum of ActualSize over queued packets; reset to zero whenever Send finds the queue
		/// empty, and on disconnect.
		/// </summary>
		private int currentSendQueueSize;

		private CancellationTokenSource cancellationToken;

		private Task sendReceiveTask;

		/// <summary>
		/// Set by every path that ends a request, response or read; onDisconnected polls it so it
		/// does not reset state while a continuation is still running.
		/// </summary>
		private bool sendReceiveTaskFinished;

		/// <summary>
		/// Shared argument object reused for every received packet, so its Packet and Pts are
		/// overwritten by the next one.
		/// </summary>
		private TransportArgs transportArgs;

		private object userContext;

		private EventHandler<TransportArgs> receiveEventHandler;

		private EventHandler<TransportArgs> connectEventHandler;

		private EventHandler<TransportArgs> disconnectEventHandler;

		/// <summary>
		/// One-byte body for polls and the first byte of every server response; Connect writes 0
		/// into it and StartListen writes 1.
		/// </summary>
		private byte[] emptyContent = new byte[1];

		/// <summary>
		/// Scratch buffer, used only to read and discard the leading byte of non-initial client
		/// responses.
		/// </summary>
		private PacketBuffer headerBuffer = MediaGlobal.SmallAllocator.LockBuffer();

		/// <summary>
		/// Appended to each client request path and incremented per request; reset to 0 on
		/// disconnect.
		/// </summary>
		private long sequenceNo;

		private long sendStarted;

		/// <summary>
		/// Weight of the newest sample in the exponential moving average kept in sendSpeedSum.
		/// </summary>
		private double sendSpeedAlpha = 0.1;

		private double lastSendSpeed;

		private double sendSpeedSum;

		private long lastSendSpeedUpdated = long.MinValue;

		public bool IsIdle { get; private set; }

		public Guid UniqueId { get; private set; }

		public string SessionId { get; set; }

		public event EventHandler<TransportArgs> Connected;

		public event EventHandler<TransportArgs> Disconnected;

		public event EventHandler<TransportArgs> Received;

		public event EventHandler<TransportArgs> Sent;

		public HttpTunnelTransport(Guid uniqueId, string uri)
		{
			UniqueId = uniqueId;
			this.uri = uri;
		}

		public void Start()
		{
			// Only sets the flag; connection work starts in Connect or StartListen.
			isRunning = true;
		}

		public void Stop()
		{
			// Cleared before taking the lock so background disconnects polling in onDisconnected
			// give up instead of competing with this final one.
			isRunning = false;
			Monitor.Enter(this);
			try
			{
				// The lock is already held; Monitor is re-entrant, so onDisconnected enters at
				// once, and isFinal keeps it from returning early although isRunning is now false.
				onDisconnected(isFinal: true);
				// Beyond the per-connection reset done by onDisconnected, this also disposes the
				// HttpClient and returns the pooled header buffer.
				if (httpClient != null)
				{
					httpClient.Dispose();
					httpClient = null;
				}
				if (httpContext != null)
				{
					try
					{
						httpContext.Release();
					}
					catch
					{
					}
					httpContext = null;
				}
				if (cancellationToken != null)
				{
					cancellationToken.Dispose();
					cancellationToken = null;
				}
				while (sendPackets.Count > 0)
				{
					sendPackets.Dequeue().Release();
				}
				if (sendInProgress != null)
				{
					sendInProgress.Dispose();
					sendInProgress = null;
				}
				if (headerBuffer != null)
				{
					headerBuffer.Release();
					headerBuffer = null;
				}
			}
			finally
			{
				Monitor.Exit(this);
			}
		}

		public void StartListen(IPEndPoint serverEndPoint, ProtocolType protocolType)
		{
			StartListen(new ConnectionParameters
			{
				LocalBindingEndPoint = serverEndPoint,
				Protocol = protocolType
			});
		}

		public void StartListen(ConnectionParameters pars)
		{
			if (pars == null || pars.LocalBindingEndPoint == null)
			{
				throw new ArgumentException();
			}
			if (!isRunning)
			{
				throw new InvalidOperationException("Invalid while transport is not running");
			}
			Monitor.Enter(this);
			try
			{
				// remoteEndPoint is cleared only by onDisconnected, so a previous connection must
				// be fully torn down first.
				if (remoteEndPoint != null)
				{
					throw new InvalidOperationException("Another connection is still active");
				}
				// The listening endpoint doubles as the peer key, so Send must be given this same
				// instance.
				remoteEndPoint = pars.LocalBindingEndPoint;
				cancellationToken = new CancellationTokenSource();
				isClient = false;
				// Server responses begin with byte value 1, client polls carry 0.
				emptyContent[0] = 1;
				// A negative MaxSendQueueSize selects the 1,048,576-byte default; zero is kept as
				// given.
				maxSendQueueSize = ((pars.MaxSendQueueSize >= 0) ? pars.MaxSendQueueSize : MaxSendQueueSize);
				// Unlike Connect, no handlers are taken from pars, so received packets go to the
				// Received event until a handler sets transportArgs.ReceiveEventHandler.
				transportArgs = new TransportArgs
				{
					EndPoint = remoteEndPoint,
					RemoteEndPoint = remoteEndPoint,
					UserContext = userContext
				};
			}
			finally
			{
				Monitor.Exit(this);
			}
		}

		public void StopListen(IPEndPoint serverEndPoint)
		{
			if (serverEndPoint == null)
			{
				return;
			}
			if (!isRunning)
			{
				Log.DebugFormat(UniqueId, "Disconnect request for {0} while transport is not running", serverEndPoint);
				return;
			}
			Monitor.Enter(this);
			try
			{
				if (remoteEndPoint == null)
				{
					return;
				}
				if (isClient)
				{
					throw new InvalidOperationException("Server mode expected");
				}
				// Run on a pool thread because onDisconnected waits for the in-flight response to
				// finish, which would otherwise block the caller.
				Task.Run(delegate
				{
					onDisconnected();
				});
			}
			finally
			{
				Monitor.Exit(this);
			}
		}

		public void Connect(IPEndPoint endPoint, ProtocolType protocolType)
		{
			Connect(new ConnectionParameters
			{
				RemoteEndPoint = endPoint,
				Protocol = protocolType
			});
		}

		public bool Connect(ConnectionParameters pars)
		{
			if (pars == null || pars.RemoteEndPoint == null)
			{
				throw new ArgumentException();
			}
			if (!isRunning)
			{
				throw new InvalidOperationException("Invalid while transport is not running");
			}
			// Never assigned afterwards; success is signalled later through the connect handler or
			// Connected event once the open request is answered.
			bool result = false;
			Monitor.Enter(this);
			try
			{
				if (remoteEndPoint != null)
				{
					throw new InvalidOperationException("Another connection is still active");
				}
				isClient = true;
				emptyContent[0] = 0;
				maxSendQueueSize = ((pars.MaxSendQueueSize >= 0) ? pars.MaxSendQueueSize : MaxSendQueueSize);
				Uri uri = new Uri(this.uri);
				string[] array = null;
				// Credentials embedded as user:password@ are moved into the handler and stripped
				// from the stored uri field, so later connects see the stripped form; a user part
				// without exactly one colon is stripped but not used.
				if (!string.IsNullOrEmpty(uri.UserInfo))
				{
					array = uri.UserInfo.Split(':');
					this.uri = this.uri.Replace(uri.UserInfo + "@", string.Empty);
				}
				// This is a process-wide setting, affecting every other HTTP client in the
				// process.
				ServicePointManager.SecurityProtocol = (SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12);
				HttpClientHandler httpClientHandler = new HttpClientHandler();
				if (array != null && array.Length == 2)
				{
					httpClientHandler.Credentials = new NetworkCredential(array[0], array[1]);
				}
				httpClient = new HttpClient(httpClientHandler);
				httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("Shockwave Flash");
				string text = this.uri;
				// The trailing slash keeps the last path segment when relative paths such as
				// open/1 are resolved against BaseAddress; without it that segment would be
				// replaced.
				if (!text.EndsWith("/"))
				{
					text += "/";
				}
				httpClient.BaseAddress = new Uri(text);
				remoteEndPoint = pars.RemoteEndPoint;
				receiveEventHandler = pars.ReceiveEventHandler;
				connectEventHandler = pars.ConnectEventHandler;
				disconnectEventHandler = pars.DisconnectEventHandler;
				userContext = pars.UserContext;
				transportArgs = new TransportArgs
				{
					EndPoint = remoteEndPoint,
					RemoteEndPoint = remoteEndPoint,
					UserContext = userContext
				};
				// Opening request: its body is emptyContent (value 0 here), and its response body
				// carries the session id parsed in readResponseContent.
				HttpRequestMessage httpRequestMessage = new HttpRequestMessage(HttpMethod.Post, "open/1");
				httpRequestMessage.Content = new ByteArrayContent(emptyContent);
				httpRequestMessage.Content.Headers.ContentType = new MediaTypeHeaderValue(ExpectedContentType);
				cancellationToken = new CancellationTokenSource();
				// ResponseHeadersRead lets onRequestSent check status and content type before
				// readResponseContent streams the body.
				sendReceiveTask = httpClient.SendAsync(httpRequestMessage, HttpCompletionOption.ResponseHeadersRead, cancellationToken.Token).ContinueWith(delegate(Task<HttpResponseMessage> res)
				{
					onRequestSent(res, initialRequest: true);
				});
			}
			finally
			{
				Monitor.Exit(this);
			}
			return result;
		}

		public void Disconnect(IPEndPoint endPoint)
		{
			if (endPoint == null)
			{
				return;
			}
			if (!isRunning)
			{
				Log.DebugFormat(UniqueId, "Disconnect request for {0} while transport is not running", endPoint);
				return;
			}
			Monitor.Enter(this);
			try
			{
				// The endpoint is not compared; any active connection is torn down, on a pool
				// thread since teardown waits for the current request.
				if (remoteEndPoint != null)
				{
					Task.Run(delegate
					{
						onDisconnected();
					});
				}
			}
			finally
			{
				Monitor.Exit(this);
			}
		}

		public void Update(IPEndPoint endPoint, ConnectionParameters pars)
		{
			// Negative values leave the limit unchanged; set without taking the lock.
			if (pars.MaxSendQueueSize >= 0)
			{
				maxSendQueueSize = pars.MaxSendQueueSize;
			}
		}

		public void Send(IPEndPoint endPoint, PacketBuffer packet)
		{
			// A null endpoint or packet is silently ignored.
			if (endPoint != null && packet != null)
			{
				if (!isRunning)
				{
					throw new InvalidOperationException("Invalid while transport is not running");
				}
				Monitor.Enter(this);
				try
				{
					// IPEndPoint does not overload ==, so this is a reference comparison and
					// callers must pass the instance given to Connect or StartListen.
					if (endPoint != remoteEndPoint)
					{
						throw new InvalidOperationException("Connection not found");
					}
					// The cap applies only once two or more packets are waiting, so a lone packet
					// of any size is accepted. Example: limit 1,048,576 with two packets totalling
					// 1,000,000 queued, a 100,000-byte packet throws.
					if (sendPackets.Count > 1 && currentSendQueueSize + packet.ActualSize > maxSendQueueSize)
					{
						throw new SendQueueOverflowException($"Send queue is too long: allowed {maxSendQueueSize} current {currentSendQueueSize}");
					}
					bool flag = false;
					// An empty queue means earlier data was already taken, so the running total
					// starts over. A send is started here only when IsIdle was set, which
					// startSendRequest does when it found nothing to send; otherwise the next
					// request or response cycle picks the packet up.
					if (sendPackets.Count == 0)
					{
						currentSendQueueSize = 0;
						if (IsIdle)
						{
							flag = true;
						}
					}
					IsIdle = false;
					sendPackets.Enqueue(packet);
					currentSendQueueSize += packet.ActualSize;
					// Rewinds the packet and takes a queue-owned reference, so the caller may
					// release its own reference right after Send.
					packet.Position = 0;
					packet.AddRef();
					if (flag)
					{
						if (isClient)
						{
							startSendRequest();
						}
						else
						{
							startSendResponse();
						}
					}
				}
				finally
				{
					Monitor.Exit(this);
				}
			}
		}

		public TransportStat GetStatistics(IPEndPoint endPoint)
		{
			if (!isRunning || endPoint == null)
			{
				return null;
			}
			Monitor.Enter(this);
			try
			{
				if (remoteEndPoint == null)
				{
					return null;
				}
				// If no speed sample arrived within the last 10,000,000 MediaTime units, the
				// average is overwritten with 1.0 rather than reporting the stale value.
				if (MediaTime.Get() - lastSendSpeedUpdated >= 10000000)
				{
					sendSpeedSum = 1.0;
				}
				return new TransportStat
				{
					AverageSendSpeed = sendSpeedSum,
					LastSendSpeed = lastSendSpeed,
					SendQueueSize = currentSendQueueSize,
					SendQueueLength = sendPackets.Count
				};
			}
			finally
			{
				Monitor.Exit(this);
			}
		}

		public async void OnServerReceive(IHttpRequestContext context)
		{
			if (!isRunning)
			{
				context.Release();
				return;
			}
			if (isClient)
			{
				Log.ErrorFormat(UniqueId, "Unexpected call in client mode");
				context.Release();
				return;
			}
			List<PacketBuffer> packets = new List<PacketBuffer>();
			bool contextStored = false;
			try
			{
				long contentLength = context.Request.ContentLength;
				// Bodies of one byte or less are polls and are not read; only longer bodies hold
				// packets.
				if (contentLength > 1)
				{
					await readContentAsync(context.Request.Body, contentLength, packets, cancellationToken.Token);
				}
				// Each packet's Pts gets an estimated rate: body length times 10,000,000 over the
				// DateTime ticks between the peer's SentAt stamp and now, i.e. bytes per second;
				// e.g. 50,000 bytes after 5,000,000 ticks gives 100,000. Zero elapsed counts as
				// 10,000 ticks; a missing or unparsable header leaves 0.
				long ticks = NtpTime.NowAsUtcDateTime().Ticks;
				long num3 = 0L;
				if (contentLength > 1)
				{
					try
					{
						string header = context.Request.GetHeader(SentAtHeader);
						if (!string.IsNullOrEmpty(header))
						{
							long.TryParse(header, out var result);
							if (result > 0)
							{
								long num4 = ticks - result;
								if (num4 == 0L)
								{
									num4 = 10000L;
								}
								num3 = contentLength * 10000000 / num4;
							}
						}
					}
					catch
					{
					}
				}
				// Once receiveEventHandler is set it takes every packet; until then Received is
				// raised and may install a handler or user context through the shared
				// transportArgs, which later packets then use.
				foreach (PacketBuffer packet in packets)
				{
					transportArgs.Packet = packet;
					transportArgs.Packet.Pts = num3;
					if (receiveEventHandler != null)
					{
						receiveEventHandler(this, transportArgs);
						continue;
					}
					if (this.Received != null)
					{
						this.Received(this, transportArgs);
						if (transportArgs.ReceiveEventHandler != null)
						{
							receiveEventHandler = transportArgs.ReceiveEventHandler;
						}
						if (userContext == null && transportArgs.UserContext != null)
						{
							userContext = transportArgs.UserContext;
						}
					}
				}
				// A newer request replaces a context still waiting for its answer, releasing the
				// old one.
				Monitor.Enter(this);
				try
				{
					if (httpContext != null)
					{
						Log.WarnFormat(UniqueId, "Previous context is not released");
						httpContext.Release();
					}
					httpContext = context;
					contextStored = true;
				}
				finally
				{
					Monitor.Exit(this);
				}
				// Answers at once, with the queued packets or just the leading byte when nothing
				// is queued.
				startSendResponse();
			}
			catch (Exception ex)
			{
				Log.ErrorFormat(UniqueId, "Receive exception: {0}", ex.ToString());
				// Once stored, the context belongs to startSendResponse or onDisconnected, so it
				// is released here only if storing never happened.
				if (!contextStored)
				{
					try
					{
						context.Release();
					}
					catch
					{
					}
				}
				Task.Run(delegate
				{
					onDisconnected();
				});
			}
			finally
			{
				// Received buffers are released after all handlers return; a handler that keeps a
				// packet must take its own reference.
				foreach (PacketBuffer item in packets)
				{
					item.Release();
				}
			}
		}

		private void onDisconnected(bool isFinal = false)
		{
			// Polls for the lock in 10 ms steps; a non-final call gives up once the transport is
			// stopped, leaving cleanup to Stop.
			while (!Monitor.TryEnter(this, 10))
			{
				if (!isRunning && !isFinal)
				{
					return;
				}
			}
			try
			{
				if (cancellationToken != null && !cancellationToken.IsCancellationRequested)
				{
					cancellationToken.Cancel();
				}
				// Monitor.Wait releases the lock while waiting, letting continuations such as
				// onRequestSent and onResponseSent take it and set sendReceiveTaskFinished.
				while (sendReceiveTask != null && !sendReceiveTaskFinished)
				{
					Monitor.Wait(this, 10);
				}
				// The event fires only while a connection is recorded, so repeated calls after the
				// reset report no further disconnect.
				if (remoteEndPoint != null)
				{
					TransportArgs transportArgs = new TransportArgs
					{
						EndPoint = remoteEndPoint,
						RemoteEndPoint = remoteEndPoint,
						UserContext = userContext
					};
					if (disconnectEventHandler != null)
					{
						disconnectEventHandler(this, transportArgs);
					}
					else
					{
						this.Disconnected?.Invoke(this, transportArgs);
					}
				}
				if (cancellationToken != null)
				{
					cancellationToken.Dispose();
					cancellationToken = null;
				}
				if (httpContext != null)
				{
					try
					{
						httpContext.Release();
					}
					catch
					{
					}
					httpContext = null;
				}
				while (sendPackets.Count > 0)
				{
					sendPackets.Dequeue().Release();
				}
				if (sendInProgress != null)
				{
					sendInProgress.Dispose();
					sendInProgress = null;
				}
				// Clearing remoteEndPoint is what lets Connect or StartListen be called again.
				sendReceiveTask = null;
				remoteEndPoint = null;
				currentSendQueueSize = 0;
				sendReceiveTaskFinished = false;
				userContext = null;
				sequenceNo = 0L;
				sendStarted = 0L;
				lastSendSpeed = 0.0;
				sendSpeedSum = 0.0;
				sendSpeedAlpha = 0.1;
				lastSendSpeedUpdated = long.MinValue;
			}
			catch (Exception ex)
			{
				Log.ErrorFormat(UniqueId, "Disconnection exception: {0}", ex.ToString());
			}
			finally
			{
				Monitor.Exit(this);
			}
		}

		/// <summary>
		/// Called from Send when idle and after each response has been read, so only one client
		/// request is in flight at a time.
		/// </summary>
		private void startSendRequest()
		{
			if (!isRunning)
			{
				return;
			}
			try
			{
				Monitor.Enter(this);
				try
				{
					if (sendInProgress != null)
					{
						Log.WarnFormat(UniqueId, "Send stream is not disposed yet!");
						sendInProgress.Dispose();
						sendInProgress = null;
					}
					// Nothing queued: the chain stops here and IsIdle tells Send to restart it.
					if (sendPackets.Count == 0)
					{
						IsIdle = true;
						return;
					}
					// A single zero-length packet leaves sendInProgress null and produces an idle
					// request, so queuing an empty packet forces a poll.
					if (sendPackets.Count > 1 || sendPackets.Peek().ActualSize > 0)
					{
						sendInProgress = new PacketBufferStream();
						while (sendPackets.Count > 0)
						{
							PacketBuffer packetBuffer = sendPackets.Dequeue();
							currentSendQueueSize -= packetBuffer.ActualSize;
							sendInProgress.Append(packetBuffer, 0, packetBuffer.ActualSize);
							packetBuffer.Release();
						}
						sendInProgress.Position = 0L;
					}
				}
				finally
				{
					Monitor.Exit(this);
				}
				HttpRequestMessage httpRequestMessage = null;
				// The path is idle/ or send/ followed by the session id and the next sequence
				// number; e.g. with session 42 and sequenceNo 3 a data request goes to send/42/3.
				httpRequestMessage = ((sendInProgress == null || sendInProgress.Length == 0) ? new HttpRequestMessage(HttpMethod.Post, $"idle/{SessionId}/{sequenceNo++}") : new HttpRequestMessage(HttpMethod.Post, $"send/{SessionId}/{sequenceNo++}"));
				if (sendInProgress == null || sendInProgress.Length == 0)
				{
					httpRequestMessage.Content = new ByteArrayContent(emptyContent);
				}
				else
				{
					httpRequestMessage.Content = new StreamContent(sendInProgress);
				}
				httpRequestMessage.Content.Headers.ContentType = new MediaTypeHeaderValue(ExpectedContentType);
				// SentAt carries the sender's NTP-based ticks so the peer can compute the rate it
				// stores in Pts.
				httpRequestMessage.Content.Headers.Add(SentAtHeader, NtpTime.NowAsUtcDateTime().Ticks.ToString());
				sendReceiveTaskFinished = false;
				sendStarted = MediaTime.Get();
				sendReceiveTask = httpClient.SendAsync(httpRequestMessage, HttpCompletionOption.ResponseHeadersRead, cancellationToken.Token).ContinueWith(delegate(Task<HttpResponseMessage> result)
				{
					onRequestSent(result, initialRequest: false);
				});
			}
			catch (Exception ex)
			{
				// Marked finished so onDisconnected does not wait on a request that never started.
				sendReceiveTaskFinished = true;
				Log.ErrorFormat(UniqueId, "Send exception: {0}", ex.ToString());
				Task.Run(delegate
				{
					onDisconnected();
				});
			}
		}

		private void onRequestSent(Task<HttpResponseMessage> result, bool initialRequest)
		{
			long num = MediaTime.Get() - sendStarted;
			// Cancellation comes from onDisconnected, which is already tearing down, so only the
			// flag is set.
			if (result.IsCanceled)
			{
				sendReceiveTaskFinished = true;
				Log.DebugFormat(UniqueId, "Sending task cancelled");
				return;
			}
			if (result.IsFaulted)
			{
				sendReceiveTaskFinished = true;
				Log.ErrorFormat(UniqueId, "Sending error, disconnecting...");
				Task.Run(delegate
				{
					onDisconnected();
				});
				return;
			}
			// The open request has no send stream; later ones yield a speed sample of body length
			// times 10,000,000 over elapsed MediaTime units, e.g. 20,000 bytes over 2,000,000
			// units gives 100,000.
			if (!initialRequest)
			{
				Monitor.Enter(this);
				try
				{
					if (sendInProgress != null)
					{
						if (num != 0L)
						{
							double num2 = (double)sendInProgress.Length * 10000000.0 / (double)num;
							updateSendSpeedStat(num2);
						}
						sendInProgress.Dispose();
						sendInProgress = null;
					}
				}
				finally
				{
					Monitor.Exit(this);
				}
			}
			HttpResponseMessage httpResponseMessage = result.Result;
			// A status of 400 or above ends the connection.
			if (httpResponseMessage == null || (int)httpResponseMessage.StatusCode >= 400)
			{
				sendReceiveTaskFinished = true;
				Log.ErrorFormat(UniqueId, "Response error {0}, disconnecting...", (httpResponseMessage == null) ? (object)(-1) : httpResponseMessage.StatusCode);
				Task.Run(delegate
				{
					onDisconnected();
				});
			}
			else
			{
				string text = null;
				if (httpResponseMessage.Content.Headers.ContentType != null && !string.IsNullOrEmpty(httpResponseMessage.Content.Headers.ContentType.MediaType))
				{
					text = httpResponseMessage.Content.Headers.ContentType.MediaType;
				}
				// Any media type other than ExpectedContentType, including a missing one, also
				// disconnects.
				if (string.IsNullOrEmpty(text) || text != ExpectedContentType)
				{
					sendReceiveTaskFinished = true;
					Log.ErrorFormat(UniqueId, "Unexpected content type {0}, disconnecting...", text);
					Task.Run(delegate
					{
						onDisconnected();
					});
				}
				else
				{
					// Only success of the open request counts as connecting; the handler from
					// ConnectionParameters takes precedence over the Connected event.
					if (initialRequest)
					{
						TransportArgs transportArgs = new TransportArgs
						{
							EndPoint = remoteEndPoint,
							RemoteEndPoint = remoteEndPoint,
							UserContext = userContext
						};
						if (connectEventHandler != null)
						{
							connectEventHandler(this, transportArgs);
						}
						else
						{
							this.Connected?.Invoke(this, transportArgs);
						}
					}
					readResponseContent(httpResponseMessage, initialRequest);
				}
			}
		}

		private async void readResponseContent(HttpResponseMessage msg, bool initialRequest)
		{
			// An unknown length counts as 0; a bodiless response lets the chain go straight to the
			// next request.
			long contentLength = msg.Content.Headers.ContentLength ?? 0;
			if (contentLength == 0L)
			{
				sendReceiveTaskFinished = true;
				startSendRequest();
				return;
			}
			List<PacketBuffer> packets = new List<PacketBuffer>();
			try
			{
                using (Stream body = await msg.Content.ReadAsStreamAsync())
                {
					long num = contentLength;
					// Non-initial responses start with one byte that is read into headerBuffer and
					// dropped; the open response is read whole.
					if (!initialRequest)
					{
						await body.ReadAsync(headerBuffer.Buffer, 0, 1);
						num--;
					}
					await readContentAsync(body, num, packets, CancellationToken.None);
				}
				if (initialRequest)
				{
					// The session id is built from the ASCII digits ('0' to '9') of the first
					// buffer, skipping every other byte.
					StringBuilder stringBuilder = new StringBuilder();
					PacketBuffer packetBuffer2 = packets[0];
					for (int i = 0; i < packetBuffer2.ActualSize; i++)
					{
						if (packetBuffer2.Buffer[i] >= 48 && packetBuffer2.Buffer[i] <= 57)
						{
							stringBuilder.Append((char)packetBuffer2.Buffer[i]);
						}
					}
					SessionId = stringBuilder.ToString();
					Log.DebugFormat(UniqueId, "Received session id {0}", SessionId);
				}
				else
				{
					// Same rate estimate as OnServerReceive, but taken from response headers,
					// using the first positive SentAt value and a length that includes the dropped
					// byte.
					long ticks = NtpTime.NowAsUtcDateTime().Ticks;
					long num3 = 0L;
					if (contentLength > 1)
					{
						try
						{
							if (msg.Headers.TryGetValues(SentAtHeader, out var values))
							{
								foreach (string item in values)
								{
									long.TryParse(item, out var result);
									if (result > 0)
									{
										long num4 = ticks - result;
										if (num4 == 0L)
										{
											num4 = 10000L;
										}
										num3 = contentLength * 10000000 / num4;
										break;
									}
								}
							}
						}
						catch
						{
						}
					}
					foreach (PacketBuffer packet in packets)
					{
						transportArgs.Packet = packet;
						transportArgs.Packet.Pts = num3;
						if (receiveEventHandler != null)
						{
							receiveEventHandler(this, transportArgs);
							continue;
						}
						if (this.Received != null)
						{
							this.Received(this, transportArgs);
							if (transportArgs.ReceiveEventHandler != null)
							{
								receiveEventHandler = transportArgs.ReceiveEventHandler;
							}
							if (userContext == null && transportArgs.UserContext != null)
							{
								userContext = transportArgs.UserContext;
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				Log.ErrorFormat(UniqueId, "Receive exception: {0}", ex.ToString());
				sendReceiveTaskFinished = true;
				Task.Run(delegate
				{
					onDisconnected();
				});
				return;
			}
			finally
			{
				foreach (PacketBuffer item2 in packets)
				{
					item2.Release();
				}
			}
			// The chain continues only after a successful read; the catch path returns after
			// scheduling a disconnect.
			sendReceiveTaskFinished = true;
			startSendRequest();
		}

		private static async Task readContentAsync(Stream body, long length, List<PacketBuffer> packets, CancellationToken token)
		{
			// Reads up to length bytes into pooled buffers of at most BigAllocator.BufferSize
			// each; e.g. 100,000 bytes with a BufferSize of 65,536 become buffers of 65,536 and
			// 34,464. An early end of stream stops the loop: a partly filled buffer keeps its
			// ActualSize, an empty one is removed and released.
			long num = length;
			while (num > 0)
			{
				int num2 = (int)Math.Min(num, (long)MediaGlobal.BigAllocator.BufferSize);
				PacketBuffer packetBuffer = MediaGlobal.LockBuffer(num2);
				packets.Add(packetBuffer);
				int read = 0;
				while (read < num2)
				{
					int n = await body.ReadAsync(packetBuffer.Buffer, read, num2 - read, token);
					if (n <= 0)
					{
						break;
					}
					read += n;
				}
				if (read == 0)
				{
					packets.RemoveAt(packets.Count - 1);
					packetBuffer.Release();
					break;
				}
				packetBuffer.ActualSize = read;
				if (read < num2)
				{
					break;
				}
				num -= read;
			}
		}

		private void startSendResponse()
		{
			if (!isRunning)
			{
				return;
			}
			IHttpRequestContext context = null;
			try
			{
				Monitor.Enter(this);
				try
				{
					// The context is taken out under the lock, so each held request is answered
					// once and a second call finds nothing to do.
					if (httpContext == null)
					{
						return;
					}
					if (sendInProgress != null)
					{
						Log.WarnFormat(UniqueId, "Send stream is not disposed yet!");
						sendInProgress.Dispose();
						sendInProgress = null;
					}
					if (sendPackets.Count != 0)
					{
						sendInProgress = new PacketBufferStream();
						while (sendPackets.Count > 0)
						{
							PacketBuffer packetBuffer = sendPackets.Dequeue();
							currentSendQueueSize -= packetBuffer.ActualSize;
							sendInProgress.Append(packetBuffer, 0, packetBuffer.ActualSize);
							packetBuffer.Release();
						}
						sendInProgress.Position = 0L;
					}
					context = httpContext;
					httpContext = null;
				}
				finally
				{
					Monitor.Exit(this);
				}
				context.Response.ContentType = ExpectedContentType;
				// The length counts the leading emptyContent byte, e.g. 300 queued bytes give
				// Content-Length 301.
				context.Response.ContentLength = ((sendInProgress != null) ? sendInProgress.Length : 0) + 1;
				context.Response.AddHeader(SentAtHeader, NtpTime.NowAsUtcDateTime().Ticks.ToString());
				sendStarted = MediaTime.Get();
				// The leading byte is written synchronously before the data is copied in
				// 81,920-byte chunks.
				context.Response.Body.Write(emptyContent, 0, 1);
				if (sendInProgress != null)
				{
					sendReceiveTaskFinished = false;
					sendReceiveTask = sendInProgress.CopyToAsync(context.Response.Body, 81920, cancellationToken.Token).ContinueWith(delegate(Task result)
					{
						onResponseSent(result, context);
					});
				}
				else
				{
					// Nothing to send: finish at once, which releases the context.
					onResponseSent(null, context);
				}
			}
			catch (Exception ex)
			{
				Log.ErrorFormat(UniqueId, "Send exception: {0}", ex.ToString());
				sendReceiveTaskFinished = true;
				// context is non-null only after it was moved out of httpContext, so this release
				// does not overlap one from onDisconnected.
				context?.Release();
				Task.Run(delegate
				{
					onDisconnected();
				});
			}
		}

		/// <summary>
		/// Ends one server response: records a speed sample, disposes the stream and releases the
		/// context, completing the HTTP exchange.
		/// </summary>
		private void onResponseSent(Task result, IHttpRequestContext context)
		{
			long num = MediaTime.Get() - sendStarted;
			if (result != null)
			{
				if (result.IsCanceled)
				{
					sendReceiveTaskFinished = true;
					Log.DebugFormat(UniqueId, "Sending task cancelled");
					return;
				}
				if (result.IsFaulted)
				{
					sendReceiveTaskFinished = true;
					Log.ErrorFormat(UniqueId, "Sending error, disconnecting...");
					Task.Run(delegate
					{
						onDisconnected();
					});
					return;
				}
			}
			Monitor.Enter(this);
			try
			{
				if (sendInProgress != null)
				{
					if (num != 0L)
					{
						double num2 = (double)sendInProgress.Length * 10000000.0 / (double)num;
						updateSendSpeedStat(num2);
					}
					sendInProgress.Dispose();
					sendInProgress = null;
				}
			}
			finally
			{
				Monitor.Exit(this);
			}
			try
			{
				context.Release();
			}
			catch (Exception ex)
			{
				Log.DebugFormat(UniqueId, "Unexpected output close exception {0}", ex.ToString());
			}
			// Set last, after the context is released, so onDisconnected waits for the whole
			// exchange.
			sendReceiveTaskFinished = true;
		}

		/// <summary>
		/// Keeps sendSpeedSum as an exponential moving average weighted by sendSpeedAlpha; a gap of
		/// 10,000,000 MediaTime units or more since the previous sample restarts it at the new
		/// value. Example: average 1,000 and sample 2,000 give 0.1 × 2,000 + 0.9 × 1,000 = 1,100.
		/// </summary>
		public void updateSendSpeedStat(double lastSendSpeed)
		{
			this.lastSendSpeed = lastSendSpeed;
			long num = MediaTime.Get();
			if (num - lastSendSpeedUpdated >= 10000000)
			{
				sendSpeedSum = lastSendSpeed;
			}
			else
			{
				sendSpeedSum = sendSpeedAlpha * lastSendSpeed + (1.0 - sendSpeedAlpha) * sendSpeedSum;
			}
			lastSendSpeedUpdated = num;
		}

		/// <summary>
		/// Raises Sent with a fresh TransportArgs carrying no endpoint or packet.
		/// </summary>
		private void onSent()
		{
			this.Sent?.Invoke(this, new TransportArgs());
		}
	}
}
