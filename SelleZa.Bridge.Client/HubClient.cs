/*
 * Keeps a SignalR hub connection open for one client instance and pushes motion snapshots to the
 * hub. It also answers hub requests for snapshots, time zone, configuration, tokens and live
 * streams, with a reply for each. Connect releases any previous connection and handler
 * registrations, then builds a new HubConnection whose query string carries a JSON handshake. It
 * registers five handlers on the NotificationHub proxy and starts the connection offering only
 * WebSockets. State changes and every hub handler run under one lock. A Disconnected state starts
 * a 10-second timer for one reconnect attempt unless a client flag suppresses it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Timer = System.Timers.Timer;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.AspNet.SignalR.Client.Http;
using Microsoft.AspNet.SignalR.Client.Transports;
using Newtonsoft.Json;
using SelleZa.Bridge.Client.Authentication;
using SelleZa.Bridge.Client.EventArguments;
using SelleZa.Bridge.Domain;
using SelleZa.Bridge.Domain.DataTransfer.Messages.AppToBridge.Requests;
using SelleZa.Bridge.Domain.DataTransfer.Messages.AppToBridge.Responses;
using SelleZa.Bridge.Domain.DataTransfer.Messages.BridgeToApp.Requests;

namespace SelleZa.Bridge.Client
{
	public class HubClient : IDisposable
	{
		private readonly ICallbackRegistry _callbackRegistry;
		private HubConnection _connection;
		private IHubProxy _currentHub;
		private bool _disposedValue;

		/// <summary>
		/// _connectedByClient is true only while the public Connect runs; _disconnectedByClient is
		/// set by Disconnect and cleared by the next connect. Either flag stops a Disconnected
		/// state from starting the reconnect timer.
		/// </summary>
		private bool _connectedByClient;
		private bool _disconnectedByClient;

		/// <summary>
		/// Registrations returned by the current proxy's On calls, disposed before each new
		/// connection and on Disconnect and Dispose.
		/// </summary>
		private IDisposable _getSnapshotSubscription;
		private IDisposable _getCurrentDateTimeSubscription;
		private IDisposable _getConfigurationSubscription;
		private IDisposable _getTokenSubscription;
		private IDisposable _getLiveStreamSubscription;

		/// <summary>
		/// The list keeps insertion order and backs CameraCollection, while the dictionary indexes
		/// the same cameras by Id; Add, remove and Clear always change both.
		/// </summary>
		private readonly List<Camera> _cameraCollection = new List<Camera>();
		private readonly Dictionary<string, Camera> _idToCameraDictionary = new Dictionary<string, Camera>();

		/// <summary>
		/// 10000 ms, so a reconnect attempt comes 10 seconds after the timer starts.
		/// </summary>
		private readonly Timer _reconnectTimer = new Timer(10000);

		/// <summary>
		/// Serialises connection state changes with all five hub request handlers.
		/// </summary>
		private readonly object _locker = new object();

		public string HubUrl { get; set; } = "https://bridge.hub.example/";
		public bool ReconnectEnabled { get; set; } = true;
		public ClientState State { get; private set; } = ClientState.Disconnected;

		#region Events

		public event EventHandler<EventArgs> Connected;
		public event EventHandler<HubDisconnectedEventArgs> Disconnected;

		#endregion

		#region Constructors

		public HubClient(string clientId, ICallbackRegistry callbackRegistry)
		{
			ClientId = clientId;
			_callbackRegistry = callbackRegistry;
			SubscribeOnTimers();
		}

		#endregion

		#region Properties

		public string ClientId { get; }
		public IAuthenticationProvider AuthenticationProvider { get; private set; }
		public IEnumerable<Camera> CameraCollection => _cameraCollection;

		#endregion

		#region Public Methods

		public void SetAuthenticationProvider(IAuthenticationProvider authenticationProvider)
		{
			AuthenticationProvider = authenticationProvider;
		}

		/// <summary>
		/// Throws before touching either collection when the Id is already present, so both stay in
		/// step.
		/// </summary>
		public void AddCamera(Camera camera)
		{
			if (_idToCameraDictionary.ContainsKey(camera.Id))
			{
				throw new InvalidOperationException("Камера с таким идентификатором уже присутствует в списке");
			}

			_idToCameraDictionary.Add(camera.Id, camera);
			_cameraCollection.Add(camera);
		}

		public void TryRemoveCamera(Camera camera)
		{
			TryRemoveCamera(camera.Id);
			return;
		}

		/// <summary>
		/// Ids that are not present are ignored.
		/// </summary>
		public void TryRemoveCamera(string cameraId)
		{
			if (!_idToCameraDictionary.ContainsKey(cameraId))
			{
				return;
			}

			Camera c = _idToCameraDictionary[cameraId];

			_cameraCollection.Remove(c);
			_idToCameraDictionary.Remove(cameraId);
		}

		public void Clear()
		{
			_cameraCollection.Clear();
			_idToCameraDictionary.Clear();
		}

		/// <summary>
		/// The flag covers the whole awaited attempt, so a Disconnected state raised while this
		/// first connect runs does not start the reconnect timer.
		/// </summary>
		public async Task Connect()
		{
			_connectedByClient = true;

			await Connect(false);

			_connectedByClient = false;
		}

		/// <summary>
		/// Order matters: the old connection and its registrations go before the new connection and
		/// proxy are built. The handshake is built inside InitializeConnection, so the
		/// authentication provider must be set before connecting.
		/// </summary>
		private async Task Connect(bool isReconnecting)
		{
			_disconnectedByClient = false;

			DisposeConnection();
			DisposeHubSubscriptions();

			InitializeConnection();
			InitializeHubProxy();

			await OpenConnectionAsync(isReconnecting);
		}

		/// <summary>
		/// Called by the reconnect timer; in a reconnecting attempt OpenConnectionAsync does not
		/// stop the connection when the start fails.
		/// </summary>
		public void Reconnect()
		{
			try
			{
				Connect(isReconnecting:true);
			}
			catch (Exception ex)
			{
				
			}
		}

		/// <summary>
		/// The handshake JSON goes out as the "handshake" query-string parameter, carrying the
		/// instance id, the auth flag and the local time zone id.
		/// </summary>
		private void InitializeConnection()
		{
			string handshake = CreateHandshakeJson();

			_connection = new HubConnection(HubUrl,
											new Dictionary<string, string>
											{
												{
													"handshake", handshake
												}
											});

			_connection.StateChanged += ConnectionOnStateChanged;
			_connection.ConnectionSlow += ConnectionOnConnectionSlow;
			_connection.Error += ConnectionOnError;
		}

		private void ConnectionOnError(Exception obj)
		{

		}

		private void ConnectionOnConnectionSlow()
		{

		}

		/// <summary>
		/// Maps SignalR states to ClientState and raises Connected or Disconnected only on a real
		/// change. Reconnecting counts as disconnected, only Disconnected may start the reconnect
		/// timer, and a later Connected stops it.
		/// </summary>
		private void ConnectionOnStateChanged(StateChange obj)
		{
			lock (_locker)
			{
				ConnectionState newState = obj.NewState;

				switch (newState)
				{
					case ConnectionState.Connected:
					{
						if (State == ClientState.Connected)
						{
							break;
						}

						_reconnectTimer.Stop();

						State = ClientState.Connected;
						Connected?.Invoke(this, EventArgs.Empty);
						break;
					}
					case ConnectionState.Reconnecting:
					{
						SetDiconnectedState();
						break;
					}
					case ConnectionState.Disconnected:
					{
						SetDiconnectedState();
						// When the server drops an established connection both flags are false, so
						// a retry is scheduled 10 seconds later.
						if (!_disconnectedByClient
							&& !_connectedByClient)
						{
							_reconnectTimer.Start();
						}

						break;
					}
				}
			}
		}

		/// <summary>
		/// Repeated calls raise Disconnected only once until the state returns to Connected.
		/// </summary>
		private void SetDiconnectedState()
		{
			if (State == ClientState.Disconnected)
			{
				return;
			}

			State = ClientState.Disconnected;
			Disconnected?.Invoke(this, new HubDisconnectedEventArgs());
		}

		/// <summary>
		/// Each On call returns a registration kept for disposal; the method names must match what
		/// the hub sends.
		/// </summary>
		private void InitializeHubProxy()
		{
			_currentHub = _connection.CreateHubProxy("NotificationHub");

			_getSnapshotSubscription = NotifyOnGetSnapshot(_currentHub);
			_getCurrentDateTimeSubscription = NotifyOnGetCurrentDateTime(_currentHub);
			_getConfigurationSubscription = NotifyOnGetConfiguration(_currentHub);
			_getTokenSubscription = NotifyOnGetToken(_currentHub);
			_getLiveStreamSubscription = NotifyOnGetLiveStream(_currentHub);
		}

		/// <summary>
		/// Starts the connection, then writes the negotiated keep-alive and deadlock timeouts to
		/// the console.
		/// </summary>
		private async Task OpenConnectionAsync(bool isReconnecting)
		{
			if (_connection == null)
			{
				throw new InvalidOperationException("Перед вызовом данного метода необходимо вызвать метод Initialize");
			}

			var httpClient = new DefaultHttpClient();
			var transport = new AutoTransport(httpClient, new IClientTransport[] { new WebSocketTransport(httpClient) });

			try
			{
				var abortRequestCancelationTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(30));

				await _connection.Start(transport);

				var connection = _connection;
				if (connection != null)
				{
					Console.WriteLine("CheckInterval: " + ((IConnection)connection).KeepAliveData.CheckInterval);
					Console.WriteLine("Timeout: " + ((IConnection)connection).KeepAliveData.Timeout);
					Console.WriteLine("TimeoutWarning: " + ((IConnection)connection).KeepAliveData.TimeoutWarning);
				}

				Console.WriteLine("DeadlockErrorTimeout: " + _connection.DeadlockErrorTimeout);
			}
			catch (OperationCanceledException taskCanceledException)
			{
				// A cancelled start is rethrown as TimeoutException; outside reconnecting, the
				// connection is stopped first.
				if (!isReconnecting)
				{
					_connection.Stop();
				}

				throw new TimeoutException("Таймаут соединения с сервером");
			}
			catch (Exception ex)
			{
				// Unwraps to the innermost exception so callers see the root failure rather than
				// wrapper exceptions.
				while (ex.InnerException != null)
				{
					ex = ex.InnerException;
				}

				if (!isReconnecting)
				{
					_connection.Stop();
				}
				throw ex;
			}
		}

		/// <summary>
		/// AuthRequired mirrors whether a provider has been set through SetAuthenticationProvider.
		/// </summary>
		private string CreateHandshakeJson()
		{
			var handshakeRequest = new HandshakeRequest
								   {
									   InstanceId = ClientId,
									   AuthRequired = AuthenticationProvider != null,
									   TimeZoneId = TimeZoneInfo.Local.Id
								   };

			return JsonConvert.SerializeObject(handshakeRequest);
		}

		#endregion

		#region Reconnect Timer

		private void SubscribeOnTimers()
		{
			_reconnectTimer.Elapsed += ReconnectTimerOnElapsed;
		}

		private void UnsubscribeFromTimers()
		{
			_reconnectTimer.Elapsed -= ReconnectTimerOnElapsed;
		}

		private void StartReconnectTimer()
		{
			_reconnectTimer.Start();
		}

		/// <summary>
		/// Stopping first makes each timer start yield at most one attempt, and another follows
		/// only when a new Disconnected state restarts the timer. With ReconnectEnabled false the
		/// tick is dropped.
		/// </summary>
		private void ReconnectTimerOnElapsed(object sender, ElapsedEventArgs args)
		{
			_reconnectTimer.Stop();

			if (!ReconnectEnabled)
			{
				return;
			}

			Reconnect();
		}

		#endregion

		#region Control User Methods

		/// <summary>
		/// The flag is set before the connection stops, so the resulting Disconnected state does
		/// not restart the timer.
		/// </summary>
		public void Disconnect()
		{
			_disconnectedByClient = true;
			_reconnectTimer.Stop();

			DisposeConnection();
			DisposeHubSubscriptions();
		}

		#endregion

		#region Callbacks from Hub

		/// <summary>
		/// With a provider set, a token that fails the check gets an empty file and IncorrectToken.
		/// Otherwise the registry's bytes go out with Success. The reply is sent without waiting,
		/// and send faults are not reported.
		/// </summary>
		private IDisposable NotifyOnGetSnapshot(IHubProxy hub)
		{
			try
			{
				return hub.On<SnapshotToClientRequest>("GetSnapshot", async request =>
				{
					Stopwatch stopwatch = Stopwatch.StartNew();

					lock (_locker)
					{
						SnapshotResponse response = null;
								
						if (AuthenticationProvider != null && !AuthenticationProvider.CheckToken(request.Token))
						{
							response = new SnapshotResponse
									   {
										   InstanceId = ClientId,
										   CameraId = request.CameraId,
										   File = new byte[0],
										   Result = RequestResult.IncorrectToken
									   };
						}

						if (response == null)
						{
							byte[] fileBytes = _callbackRegistry.GetSnapshot(request.CameraId);

							response = new SnapshotResponse
									   {
										   InstanceId = ClientId,
										   File = fileBytes,
										   CameraId = request.CameraId,
										   Result = RequestResult.Success
									   };
						}
					
						try
						{
							hub.Invoke("SendSnapshot", response)
								.ContinueWith(t =>
								{
									if (t.IsFaulted)
									{
									}
								});
						}
						catch (Exception ex)
						{
						}
					}
				});
			}
			catch (Exception ex)
			{
				throw ex;
			}
		}

		/// <summary>
		/// Here the token arrives as a bare string, and the reply carries only the local time zone
		/// id. The send status is written to the console when it completes.
		/// </summary>
		private IDisposable NotifyOnGetCurrentDateTime(IHubProxy hub)
		{
			return hub.On<string>("GetCurrentDateTime", token =>
			{
				Stopwatch stopwatch = Stopwatch.StartNew();

				lock (_locker)
				{
					CurrentDateTimeResponse response = null;

					if (AuthenticationProvider != null && !AuthenticationProvider.CheckToken(token))
					{
						var res = new CurrentDateTimeResponse
								  {
									  InstanceId = ClientId,
									  TimeZoneId = TimeZoneInfo.Local.Id,
									  Result = RequestResult.IncorrectToken
								  };
									
						response = res;
					}
							
					if (response == null)
					{
						response = new CurrentDateTimeResponse
								   {
									   InstanceId = ClientId,
									   TimeZoneId = TimeZoneInfo.Local.Id,
									   Result = RequestResult.Success
								   };
					}
					
					try
					{
						hub.Invoke("SendDateTime", response)
							.ContinueWith(t =>
							{
								Console.WriteLine($"Состояние потока отправки сообщения c датой: {t.Status}");
							});
					}
					catch (Exception ex)
					{
					}

					stopwatch.Stop();
				}
			});
		}

		/// <summary>
		/// On success the reply also carries the version string and all cameras.
		/// </summary>
		private IDisposable NotifyOnGetConfiguration(IHubProxy hub)
		{
			var result = hub.On<BaseTokenRequest>("GetConfiguration", request =>
			{
				Stopwatch stopwatch = Stopwatch.StartNew();

				lock (_locker)
				{
					ConfigurationResponse response = null;

					if (AuthenticationProvider != null && !AuthenticationProvider.CheckToken(request.Token))
					{
						var res = new ConfigurationResponse
								  {
									  InstanceId = ClientId,
									  Result = RequestResult.IncorrectToken,
									  TimeZoneId = TimeZoneInfo.Local.Id
								  };

						response = res;
					}

					if (response == null)
					{
						response = new ConfigurationResponse
								   {
									   InstanceId = ClientId,
									   TimeZoneId = TimeZoneInfo.Local.Id,
									   Result = RequestResult.Success
								   };

						// The registry's AssemblyVersion wins when it is non-empty; otherwise the
						// version of the assembly containing HubClient is sent.
						response.AssemblyVersion = !string.IsNullOrEmpty(_callbackRegistry.AssemblyVersion)
							? _callbackRegistry.AssemblyVersion
							: Assembly.GetExecutingAssembly().GetName().Version.ToString();

						// OrderBy is stable, so cameras with the same OrderNumber keep the order
						// they were added in.
						response.Cameras.AddRange(_cameraCollection.OrderBy(c => c.OrderNumber));
					}

					try
					{
						hub.Invoke("SendConfiguration", response)
							.ContinueWith(t =>
							{
								if (t.IsFaulted)
								{
								}
							});
					}
					catch (Exception ex)
					{
					}

					stopwatch.Stop();
				}
			});

			return result;
		}

		/// <summary>
		/// Exchanges a password for the current token, or IncorrectPassword with no token. This
		/// handler calls AuthenticationProvider directly, so it relies on a provider having been
		/// set.
		/// </summary>
		private IDisposable NotifyOnGetToken(IHubProxy hub)
		{
			var result = hub.On<string>("GetToken", password =>
			{
				Stopwatch stopwatch = Stopwatch.StartNew();

				lock (_locker)
				{
					TokenResponse response;

					if (AuthenticationProvider.CheckPassword(password))
					{
						response = new TokenResponse
								   {
									   InstanceId = ClientId,
									   Result = RequestResult.Success,
									   Token = AuthenticationProvider.GetToken(),
									   TimeZoneId = TimeZoneInfo.Local.Id
								   };
					}
					else
					{
						response = new TokenResponse
								   {
									   InstanceId = ClientId,
									   Result = RequestResult.IncorrectPassword,
									   TimeZoneId = TimeZoneInfo.Local.Id
								   };
					}

					try
					{
						hub.Invoke("SendToken", response)
							.ContinueWith(t =>
							{
								if (t.IsFaulted)
								{
								}
							});
					}
					catch (Exception ex)
					{
					}
				}
			});

			return result;
		}

		/// <summary>
		/// Replies with the registry's LiveStream for the camera, or IncorrectToken with no Uri
		/// when the token check fails.
		/// </summary>
		private IDisposable NotifyOnGetLiveStream(IHubProxy hub)
		{
			var result = hub.On<LiveStreamToClientRequest>("GetLiveStream", request =>
			{
				Stopwatch stopwatch = Stopwatch.StartNew();

				lock (_locker)
				{
					LiveStreamResponse response = null;

					if (AuthenticationProvider != null && !AuthenticationProvider.CheckToken(request.Token))
					{
						var res = new LiveStreamResponse
								  {
									  InstanceId = ClientId,
									  Result = RequestResult.IncorrectToken,
									  CameraId = request.CameraId
								  };

						response = res;
					}

					if (response == null)
					{
						response = new LiveStreamResponse
								   {
									   InstanceId = ClientId,
									   Result = RequestResult.Success,
									   CameraId = request.CameraId,
									   Uri = _callbackRegistry.GetLiveStream(request.CameraId)
								   };
					}

					try
					{
						hub.Invoke("SendLiveStream", response)
							.ContinueWith(t =>
							{
								if (t.IsFaulted)
								{
								}
							});
					}
					catch (Exception ex)
					{
					}

					stopwatch.Stop();
				}
			});

			return result;
		}

		#endregion

		#region Notification Sender Methods

		/// <summary>
		/// Pushes a motion-detection snapshot, always with Success. Unlike the handlers it takes no
		/// lock and blocks until the send finishes. It needs a prior Connect so _currentHub is set,
		/// and send errors are swallowed.
		/// </summary>
		public void SendImage(string cameraId, string token = "")
		{
			Stopwatch stopwatch = Stopwatch.StartNew();

			SnapshotResponse response = null;

			byte[] fileBytes = _callbackRegistry.GetSnapshotByMotionDetected(cameraId, token);

			// Detected is local time in the current culture's full date and time pattern, so its
			// text depends on the machine's culture.
			string format = CultureInfo.CurrentCulture.DateTimeFormat.FullDateTimePattern;
			DateTime now = DateTime.Now;

			response = new SnapshotResponse
					   {
						   InstanceId = ClientId,
						   File = fileBytes,
						   CameraId = cameraId,
						   Result = RequestResult.Success,
						   Detected = now.ToString(format)
					   };

			try
			{
				_currentHub.Invoke("SendSnapshotNotification", response)
						.ContinueWith(t =>
									  {
										  if (t.IsFaulted)
										  {
										  }
									  })
						.Wait();
			}
			catch (Exception ex)
			{
			}
		}

		#endregion

		#region IDisposable

		/// <summary>
		/// Runs once: it releases the connection and registrations, detaches the timer handler,
		/// then disposes the timer.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!_disposedValue)
			{
				if (disposing)
				{
					DisposeConnection();
					DisposeHubSubscriptions();
					UnsubscribeFromTimers();

					_reconnectTimer.Dispose();
				}

				_disposedValue = true;
			}
		}

		/// <summary>
		/// Stop comes before Dispose, and both are skipped until a connection has been created.
		/// </summary>
		private void DisposeConnection()
		{
			_connection?.Stop();
			_connection?.Dispose();
		}

		/// <summary>
		/// Releases the last proxy's registrations; before the first connect they are null and
		/// skipped.
		/// </summary>
		private void DisposeHubSubscriptions()
		{
			_getSnapshotSubscription?.Dispose();
			_getCurrentDateTimeSubscription?.Dispose();
			_getConfigurationSubscription?.Dispose();
			_getTokenSubscription?.Dispose();
			_getLiveStreamSubscription?.Dispose();
		}

		// Этот код добавлен для правильной реализации шаблона высвобождаемого класса.
		public void Dispose()
		{
			// Не изменяйте этот код. Разместите код очистки в методе "Dispose(bool disposing)".
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		#endregion
	}
}
