/*
 * Serves MPEG-DASH over an HTTP server by queuing incoming requests and handling them on one
 * background processing task. Start registers a handler that only enqueues request contexts under
 * the monitor on this object. The processing loop dequeues requests, publishing point
 * notifications and client disconnections, one of each per pass, and checks for idle clients every
 * few seconds. A first GET for a publishing point creates a client, asks Authorize handlers to
 * accept it and redirects to a URL carrying the client id; later GETs with that id are handed to
 * the publishing point's server sink. Only the three queues are shared with other threads and they
 * are guarded by the monitor; the publishing point and client lists are used only on the
 * processing task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Net;
using System.IO;
using System.Threading;
using PRINEVO.Common;
using PRINEVO.File.ISO;
using PRINEVO.Media;
using PRINEVO.Network;

namespace PRINEVO.DASH
{
	/// <summary>
	/// Implements the MPEG-DASH server.
	/// </summary>
	public class DashServer
	{
		/// <summary>
		/// Authorization event arguments.
		/// </summary>
		public class AuthorizeEventArgs
		{
			/// <summary>
			/// Gets or sets the client.
			/// </summary>
			public DashClientSink Client
			{
				get;
				set;
			}
		}
		/// <summary>
		/// Create sink event arguments.
		/// </summary>
		public class CreateSinkEventArgs
		{
			/// <summary>
			/// Gets or sets the network sink.
			/// </summary>
			public INetworkSink Sink
			{
				get;
				set;
			}
		}
		/// <summary>
		/// Client disconnected event arguments.
		/// </summary>
		public class DisconnectedEventArgs
		{
			/// <summary>
			/// Gets or sets the connection identifier.
			/// </summary>
			public Guid ConnectionId
			{
				get;
				set;
			}
			/// <summary>
			/// Gets or sets the socket error.
			/// </summary>
			public ExtendedSocketError SocketError
			{
				get;
				set;
			}
		}
		/// <summary>
		/// Pairs the server sink of one publishing point with its clients, keyed by the client id
		/// in UniqueId.ToString("N") form, 32 lowercase hex digits.
		/// </summary>
		private class PublishingPointContext
		{
			public DashServerSink ServerSink
			{
				get;
				set;
			}
			/// <summary>
			/// Default ordinal comparison works because the request path is lowercased before the
			/// id is taken from it, and "N" format is lowercase too.
			/// </summary>
			public SortedList<string, DashClientSink> Clients
			{
				get;
				set;
			} = new SortedList<string, DashClientSink>();
		}
		private HttpServer httpServer;
		/// <summary>
		/// True only when this instance builds its own HttpServer; with the second constructor Stop
		/// removes the handler but leaves the caller's server running.
		/// </summary>
		private bool releaseHttpServer = true;
		private int httpPort = 80;
		private int httpsPort = 443;
		private string httpServerPath;
		private Task processingTask;
		/// <summary>
		/// Cleared by Stop; the processing loop and every TryEnter wait loop check it so they can
		/// give up once shutdown starts.
		/// </summary>
		private volatile bool running;
		/// <summary>
		/// Set by the processing task as it exits; Stop spins on it, so it is set in a finally
		/// block even after an exception.
		/// </summary>
		private volatile bool finished;
		/// <summary>
		/// Counted in 100 ns ticks: 50,000,000 ticks is 5 seconds between inactivity checks.
		/// </summary>
		private readonly long CheckTimeoutInterval = 50000000;
		/// <summary>
		/// 300,000,000 ticks is 30 seconds without a request before a client is removed.
		/// </summary>
		private readonly long InactivityTimeout = 300000000;
		/// <summary>
		/// Filled by the HTTP handler thread and drained by the processing task, always under the
		/// monitor.
		/// </summary>
		private Queue<HttpListenerContext> httpRequests = new Queue<HttpListenerContext>();
		private Queue<DashClientSink> disconnectQueue = new Queue<DashClientSink>();
		/// <summary>
		/// Item2 is true for a created publishing point and false for a deleted one.
		/// </summary>
		private Queue<Tuple<string,bool>> notificationQueue = new Queue<Tuple<string, bool>>();
		/// <summary>
		/// Case-insensitive, so a lowercased request path still finds a point that was registered
		/// with other casing.
		/// </summary>
		private SortedList<string, PublishingPointContext> activePublishingPoints = new SortedList<string, PublishingPointContext>(StringComparer.InvariantCultureIgnoreCase);
		/// <summary>
		/// Occurs when client is authorized.
		/// </summary>
		public event EventHandler<AuthorizeEventArgs> Authorize;
		/// <summary>
		/// Occurs when server sink is created.
		/// </summary>
		public event EventHandler<CreateSinkEventArgs> CreateSink;
		/// <summary>
		/// Occurs when client is disconnected.
		/// </summary>
		public event EventHandler<DisconnectedEventArgs> Disconnected;
		/// <summary>
		/// Initializes a new instance of the <see cref="DashServer"/> class.
		/// </summary>
		/// <param name="httpPort">HTTP port to listen for requests.</param>
		/// <param name="httpsPort">HTTPS port to listen for requests.</param>
		/// <param name="path">Path of MPEG-DASH server.</param>
		public DashServer(int httpPort = 80, int httpsPort = 443, string path = "/")
		{
			// Both constructors refuse to build the server when the license check fails.
			if (!License.Check("WebRTC", License.Functions.Server))
			{
				throw new UnauthorizedAccessException("Invalid license");
			}
			// Only stored; the HttpServer itself is created in Start.
			this.httpPort = httpPort;
			this.httpsPort = httpsPort;
			httpServerPath = path;
		}
		/// <summary>
		/// Initializes a new instance of the <see cref="DashServer"/> class.
		/// </summary>
		/// <param name="httpServer">HTTP server used for connections.</param>
		/// <param name="path">Path of MPEG-DASH server.</param>
		public DashServer(HttpServer httpServer, string path)
		{
			if (!License.Check("WebRTC", License.Functions.Server))
			{
				throw new UnauthorizedAccessException("Invalid license");
			}
			this.httpServer = httpServer;
			httpServerPath = path;
			releaseHttpServer = false;
		}
		/// <summary>
		/// Start server operation.
		/// </summary>
		public void Start()
		{
			Monitor.Enter(this);
			try
			{
				running = true;
				finished = false;
				// A server is built only when none exists, which with the first constructor is
				// every Start after a Stop, since Stop clears the field.
				if (httpServer == null)
				{
					httpServer = new HttpServer(httpPort, httpsPort);
					httpServer.Start();
				}
				httpServer.RegisterHandler(httpServerPath, (sender, context) =>
				{
					// Polls with TryEnter instead of blocking because Stop holds the monitor while
					// it waits; once running is false the context is returned without being
					// queued.
					while (!Monitor.TryEnter(this))
					{
						if (!running)
						{
							return;
						}
						Task.Delay(10).Wait();
					}
					try
					{
						httpRequests.Enqueue(context);
					}
					finally
					{
						Monitor.Exit(this);
					}
				});
				processingTask = Task.Run(() => { processingThread(); });
			}
			finally
			{
				Monitor.Exit(this);
			}
		}
		/// <summary>
		/// Stop server operation.
		/// </summary>
		public void Stop()
		{
			Monitor.Enter(this);
			try
			{
				// Cleared first so the processing task and any thread spinning in TryEnter can
				// leave while this method keeps the monitor.
				running = false;
				if (processingTask != null)
				{
					// Waits with the monitor held; this only completes because the processing task
					// never blocks on the monitor and exits when it sees running false.
					while (!finished)
					{
						Task.Delay(1).Wait();
					}
					processingTask = null;
				}
				if (httpServer != null)
				{
					httpServer.UnregisterHandler(httpServerPath);
					if (releaseHttpServer)
					{
						httpServer.Stop();
						httpServer = null;
					}
				}
		 		// Requests still queued after the loop ends get status 500 and are closed so their
		 		// callers are not left waiting.
		 		while (httpRequests.Count > 0)
				{
					httpRequests.Peek().Response.StatusCode = 500;
					httpRequests.Peek().Response.Close();
					httpRequests.Dequeue();
				}
			}
			finally
			{
				Monitor.Exit(this);
			}
		}
		/// <summary>
		/// Notifies the server about new publishing point.
		/// </summary>
		/// <param name="path">Path of publishing point.</param>
		public void NotifyPublishingPointCreated(string path)
		{
			// Same polling wait as the HTTP handler; when the server is not running the
			// notification is dropped.
			while (!Monitor.TryEnter(this))
			{
				if (!running)
				{
					return;
				}
				Task.Delay(10).Wait();
			}
			try
			{
				// Only queued; the publishing point is built later on the processing task by
				// processPublishingPoints.
				notificationQueue.Enqueue(new Tuple<string,bool>(path, true));
			}
			finally
			{
				Monitor.Exit(this);
			}
		}
		/// <summary>
		/// Notifies the server about publishing point deleted.
		/// </summary>
		/// <param name="path">Path of publishing point.</param>
		public void NotifyPublishingPointDeleted(string path)
		{
			while (!Monitor.TryEnter(this))
			{
				if (!running)
				{
					return;
				}
				Task.Delay(10).Wait();
			}
			try
			{
				notificationQueue.Enqueue(new Tuple<string,bool>(path, false));
			}
			finally
			{
				Monitor.Exit(this);
			}
		}
		private void processingThread()
		{
			Log.DebugFormat("MPEG-DASH server thread started");
			try
			{
				DateTime timeoutTime = DateTime.Now;
				while (running)
				{
					// Each pass takes at most one request, one notification and one disconnection,
					// so no queue can starve the others.
					bool nothingToDo = true;
					processHttpRequests(ref nothingToDo);
					processPublishingPoints(ref nothingToDo);
					processDisconnections(ref nothingToDo);
					// With checks every 5 seconds and a 30 second limit, an idle client is removed
					// between 30 and about 35 seconds after its last request.
					if ((DateTime.Now - timeoutTime).Ticks >= CheckTimeoutInterval)
					{
						checkTimeouts();
						timeoutTime = DateTime.Now;
					}
					if (nothingToDo)
					{
						// Sleeps only when the pass found no work, so bursts are drained without
						// delay.
						Task.Delay(1).Wait();
					}
				}
			}
			catch (Exception e)
			{
				// An exception from any step ends the loop; finished is still set so Stop can
				// return.
				Log.ErrorFormat("Unexpected thread exception: {0}\n{1}", e.Message, e.StackTrace);
			}
			finally
			{
				finished = true;
				Log.DebugFormat("MPEG-DASH server thread finished");
			}
		}
		private void processHttpRequests(ref bool nothingToDo)
		{
			while (!Monitor.TryEnter(this))
			{
				if (!running)
				{
					return;
				}
				Task.Delay(10).Wait();
			}
			HttpListenerContext context = null;
			try
			{
				// Only the dequeue is locked; the request is handled outside the monitor so the
				// handler can keep queuing meanwhile.
				if (httpRequests.Count > 0)
				{
					context = httpRequests.Dequeue();
				}
			}
			finally
			{
				Monitor.Exit(this);
			}
			if (context != null)
			{
				// process request
				processRequest(context);
				nothingToDo = false;
			}
		}
		/// <summary>
		/// Runs on the processing task, so it reads and changes activePublishingPoints and client
		/// lists without the monitor; any exception is logged and the response closed.
		/// </summary>
		private void processRequest(HttpListenerContext context)
		{
			try
			{
				// These CORS headers let browser players on other origins fetch, and an OPTIONS
				// preflight is answered with just these headers and the default status.
				context.Response.KeepAlive = false;
				context.Response.AddHeader("Access-Control-Allow-Origin", "*");
				context.Response.AddHeader("Access-Control-Allow-Credentials", "true");
				context.Response.AddHeader("Access-Control-Allow-Methods", "GET, OPTIONS");
				context.Response.AddHeader("Access-Control-Allow-Headers", "Content-Type, Content-Length, Connection, Cache-Control");
				context.Response.AddHeader("Cache-Control", "no-cache");
				Version version = typeof(DashServer).Assembly.GetName().Version;
				context.Response.AddHeader("Server", String.Format("TordeNex MPEG-DASH Server {0}.{1}.{2} / ", version.Major, version.Minor, version.Build));
				// Local flag, distinct from the field: stays true when this method must close the
				// response and becomes false once a server sink takes over the context.
				bool finished = true;
				// Never assigned in this method, so sendHttpResponse closes the response with only
				// status and headers.
				string responseText = null;
				// With httpServerPath "/dash", "/dash/live" gives point "live" and no client; GET
				// then redirects to "/dash/<id>/live". The next request
				// "/dash/<id>/live/manifest.mpd" gives client <id> and point "live/manifest.mpd",
				// which the GET branch splits into point "live" and file "manifest.mpd".
				string path = context.Request.Url.LocalPath.ToLower().Substring(httpServerPath.Length);
				string clientId = null;
				string publishingPoint = null;
				string file = null;
				// The search starts at 1 to skip the leading slash; -1 means one segment, taken as
				// the publishing point with no client id.
				int index = String.IsNullOrEmpty(path) ? -1 : path.IndexOf('/', 1);
				if (index >= 0)
				{
					clientId = path.Substring(0, index).TrimStart('/');
					publishingPoint = path.Substring(index + 1);
				}
				else
				{
					if (path.Length > 0)
					{
						publishingPoint = path.Substring(1);
					}
				}
				// A request for the server path itself has no publishing point and gets 404.
				if (String.IsNullOrEmpty(publishingPoint))
				{
					context.Response.StatusCode = (int)HttpStatusCode.NotFound;
				}
				else
				{
					switch (context.Request.HttpMethod)
					{
						case "OPTIONS":
							break;
						case "GET":
							// Only a slash after the first character splits off a file; a point
							// with no slash keeps file null.
							index = publishingPoint.LastIndexOf('/');
							if (index > 0)
							{
								file = publishingPoint.Substring(index + 1);
								publishingPoint = publishingPoint.Substring(0, index);
							}
							PublishingPointContext context2 = null;
							if (!String.IsNullOrEmpty(clientId))
							{
								// An unknown point or client id clears clientId, so the request is
								// treated as a new client and redirected.
								if (activePublishingPoints.TryGetValue(publishingPoint, out context2))
								{
									DashClientSink client = null;
									if (context2.Clients.TryGetValue(clientId, out client))
									{
										// Each request refreshes LastActivity, which checkTimeouts
										// compares with InactivityTimeout.
										client.LastActivity = DateTime.Now;
										// A known id used from a different IP address is removed
										// with RemoteError and replaced by a fresh client, so an
										// id stays bound to the address that first used it.
										if (!client.EndPoint.Address.Equals(context.Request.RemoteEndPoint.Address))
										{
											removeClient(context2, client, ExtendedSocketError.RemoteError, false);
											clientId = null;
										}
									}
									else
									{
										clientId = null;
									}
								}
								else
								{
									clientId = null;
								}
							}
							if (String.IsNullOrEmpty(clientId))
							{
								DashClientSink client = new DashClientSink
								{
									PublishingPoint = publishingPoint,
									ReceivedUri = context.Request.Url.ToString(),
									EndPoint = context.Request.RemoteEndPoint,
								};
								clientId = client.UniqueId.ToString("N");
								// Handlers decide by setting Accept on the client passed in the
								// arguments.
								Authorize?.Invoke(this, new AuthorizeEventArgs { Client = client });
								if (client.Accept)
								{
									client.LastActivity = DateTime.Now;
									// The state change may arrive on another thread, so the client
									// is only queued under the monitor and removed later by
									// processDisconnections.
									client.StateChanged += (sender, e) =>
									{
										if (e == MediaState.Disconnected)
										{
											while (!Monitor.TryEnter(this))
											{
												if (!running)
												{
													return;
												}
												Task.Delay(10).Wait();
											}
											try
											{
												disconnectQueue.Enqueue(sender as DashClientSink);
											}
											finally
											{
												Monitor.Exit(this);
											}
										}
									};
									// A point with no prior notification gets its sink on the
									// first accepted client, offered to CreateSink handlers before
									// it is registered.
									if (context2 == null)
									{
										DashServerSink serverSink = new DashServerSink
										{
											PublishingPoint = publishingPoint,
										};
										CreateSink?.Invoke(this, new CreateSinkEventArgs
										{
											Sink = serverSink,
										});
										context2 = new PublishingPointContext { ServerSink = serverSink };
										activePublishingPoints.Add(publishingPoint, context2);
									}
									context2.Clients.Add(clientId, client);
									Log.DebugFormat("Publishing point {0} new client {1}", publishingPoint, client.UniqueId);
									context.Response.StatusCode = (int)HttpStatusCode.Redirect;
									// Repeats scheme, host and the port unless it is 0, then
									// server path, new client id, publishing point, file if any
									// and the original query, so the player sends its id on later
									// requests.
									context.Response.RedirectLocation =
										String.Format("{0}://{1}{2}{3}/{4}/{5}{6}{7}", 
											context.Request.Url.Scheme,
											context.Request.Url.Host,
											context.Request.Url.Port == 0 ? "" : ":" + context.Request.Url.Port.ToString(),
											httpServerPath,
											clientId,
											publishingPoint,
											String.IsNullOrEmpty(file) ? "" : "/" + file,
											context.Request.Url.Query);
								}
								else
								{
									// A rejected client is reported through Disconnected with
									// NotAcceptable and gets 403.
									Disconnected?.Invoke(this, new DashServer.DisconnectedEventArgs
									{
										ConnectionId = client.UniqueId,
										SocketError = ExtendedSocketError.NotAcceptable,
									});
									context.Response.StatusCode = (int)HttpStatusCode.Forbidden;
								}
							}
							else
							{
								// The sink now owns the context and answers it itself, so the
								// response is not closed here.
								context2.ServerSink.ProcessRequest(context, file);
								finished = false;
							}
							break;
						default:
							context.Response.StatusCode = (int)HttpStatusCode.MethodNotAllowed;
							break;
					}
				}
				if (finished)
				{
					sendHttpResponse(context, responseText);
				}
			}
			catch (Exception e)
			{
				Log.ErrorFormat("Unexpected request processing exception: {0}\n{1}", e.Message, e.StackTrace);
				// Closing can itself throw on a broken connection; that error is ignored because
				// the first one is already logged.
				try
				{
					context.Response.Close();
				// ReSharper disable once EmptyGeneralCatchClause
				} catch { }
			}
		}
		/// <summary>
		/// With null text the response closes with no body; otherwise the text is written as UTF-8
		/// plain text with its byte count as Content-Length.
		/// </summary>
		private void sendHttpResponse(HttpListenerContext context, string responseText)
		{
			if (responseText == null)
			{
				context.Response.Close();
				return;
			}
			byte[] bytes = Encoding.UTF8.GetBytes(responseText);
			context.Response.ContentLength64 = bytes.Length;
			context.Response.ContentType = "text/plain";
			Stream output = context.Response.OutputStream;
			output.Write(bytes, 0, bytes.Length);
			output.Close();
		}
		/// <summary>
		/// pp is null when the client's point is gone; then list cleanup is skipped but the client
		/// is still stopped. A pending polling request is closed so it does not hang. The client
		/// gets the error and is stopped unless forcedDisconnect is true, and every call here
		/// passes false.
		/// </summary>
		private void removeClient(PublishingPointContext pp, DashClientSink client, ExtendedSocketError error, bool forcedDisconnect)
		{
			Log.DebugFormat("Removing client {0} error {1}", client.UniqueId, error);
			if (pp != null)
			{
				string clientId = client.UniqueId.ToString("N");
				if (pp.Clients.ContainsKey(clientId))
				{
					pp.Clients.Remove(clientId);
				}
				else
				{
					Log.DebugFormat("Client {0} not found in publishing point {1}", client.UniqueId, client.PublishingPoint);
				}
				if (client.PollingContext != null)
				{
					client.PollingContext.Response.Close();
					client.PollingContext = null;
				}
			}
			if (!forcedDisconnect)
			{
				client.SocketError = error;
				client.Stop();
			}
		}
		private void processPublishingPoints(ref bool nothingToDo)
		{
			while (!Monitor.TryEnter(this))
			{
				if (!running)
				{
					return;
				}
				Task.Delay(10).Wait();
			}
			Tuple<string,bool> notification = null;
			try
			{
				if (notificationQueue.Count > 0)
				{
					notification = notificationQueue.Dequeue();
				}
			}
			finally
			{
				Monitor.Exit(this);
			}
			if (notification != null)
			{
				nothingToDo = false;
				try
				{
					// On creation the sink is opened, offered to CreateSink handlers, registered
					// and started; Add throws for a point already in the list, and the catch below
					// logs it.
					if (notification.Item2)
					{
						DashServerSink serverSink = new DashServerSink
						{
							PublishingPoint = notification.Item1,
						};
						serverSink.Open();
						CreateSink?.Invoke(this, new CreateSinkEventArgs
						{
							Sink = serverSink,
						});
						PublishingPointContext context = new PublishingPointContext { ServerSink = serverSink };
						activePublishingPoints.Add(serverSink.PublishingPoint, context);
						serverSink.Start(false);
						Log.DebugFormat("Added publishing point {0}, server sink {1}", notification.Item1, serverSink.UniqueId);
					}
					else
					{
						PublishingPointContext context = null;
						if (activePublishingPoints.TryGetValue(notification.Item1, out context))
						{
							// Iterates a copy because removeClient deletes from Clients; every
							// client is removed before the point is dropped and its sink stopped.
							foreach (DashClientSink client in context.Clients.Values.ToArray())
							{
								removeClient(context, client, ExtendedSocketError.RemoteError, false);
							}
							activePublishingPoints.Remove(notification.Item1);
							context.ServerSink.Stop();
							Log.DebugFormat("Deleted publishing point {0}, server sink {1}", notification.Item1, context.ServerSink.UniqueId);
						}
					}
				}
				catch (Exception e)
				{
					Log.ErrorFormat("Unexpected exception: {0}", e.ToString());
				}
			}
		}
		private void processDisconnections(ref bool nothingToDo)
		{
			while (!Monitor.TryEnter(this))
			{
				if (!running)
				{
					return;
				}
				Task.Delay(10).Wait();
			}
			DashClientSink client = null;
			try
			{
				if (disconnectQueue.Count > 0)
				{
					client = disconnectQueue.Dequeue();
				}
			}
			finally
			{
				Monitor.Exit(this);
			}
			if (client != null)
			{
				nothingToDo = false;
				try
				{
					PublishingPointContext context = null;
					// A missing point leaves context null, which removeClient accepts and still
					// stops the client.
					activePublishingPoints.TryGetValue(client.PublishingPoint, out context);
					if (context == null)
					{
						Log.DebugFormat("Publishing point {0} not found", client.PublishingPoint);
					}
					removeClient(context, client, client.SocketError, false);
				}
				catch (Exception e)
				{
					Log.ErrorFormat("Unexpected exception: {0}", e.ToString());
				}
			}
		}
		private void checkTimeouts()
		{
			try
			{
				foreach (PublishingPointContext pp in activePublishingPoints.Values)
				{
					// Clients are copied with ToArray because removeClient edits them; the outer
					// list of points is not changed here.
					foreach (DashClientSink client in pp.Clients.Values.ToArray())
					{
						// A client last seen 31 seconds ago has 310,000,000 elapsed ticks, at
						// least 300,000,000, so it is removed with TimedOut.
						if ((DateTime.Now - client.LastActivity).Ticks >=
							InactivityTimeout)
						{
							Log.DebugFormat("Peer {0} inactivity timeout",
								client.UniqueId);
							removeClient(pp, client,
								ExtendedSocketError.TimedOut, false);
						}
					}
				}
			}
			catch (Exception e)
			{
				// An exception ends this round of checks; the clients not yet checked are looked
				// at again in the next round.
				Log.ErrorFormat("Unexpected exception: {0}\n{1}", e.Message, e.StackTrace);
			}
		}
	}
}
