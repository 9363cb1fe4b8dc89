// Stand-in for the remote-access bridge server, an ASP.NET SignalR 2 hub "NotificationHub" whose server packages no
// registry here serves. It speaks the SignalR 2 wire protocol as HubClient (002) uses it (negotiate, WebSocket connect,
// start, abort, keep-alive, {"I":id} replies) and lets a caller send the hub's requests to a connected app:
//   POST /hub/{GetSnapshot|GetCurrentDateTime|GetConfiguration|GetToken|GetLiveStream}[?instance=<InstanceId>]
//        body: the request's JSON argument -> the argument of the app's matching Send* call (504 if none in 10 s)
//   GET  /hub/notifications -> the SendSnapshotNotification arguments received so far, as a JSON array
//   POST /api/LiveStream, body LiveStreamRequest {InstanceId, Token, CameraId} -> LiveStreamResponse: the links this
//        bridge gives the camera (input to push to; web, mp4 and json outputs), as the app's RemoteConnector asks them
// Start: dotnet BridgeHub.dll --urls http://127.0.0.1:5080 ; the app's RemoteAccessApi appSetting points at that URL.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

var replies = new Dictionary<string, string>
{
	["GetSnapshot"] = "SendSnapshot",
	["GetCurrentDateTime"] = "SendDateTime",
	["GetConfiguration"] = "SendConfiguration",
	["GetToken"] = "SendToken",
	["GetLiveStream"] = "SendLiveStream"
};
var connections = new ConcurrentDictionary<string, Connection>();
var notifications = new List<string>();

var app = WebApplication.Create(args);
app.UseWebSockets();

app.MapGet("/signalr/negotiate", () =>
{
	string token = Guid.NewGuid().ToString();
	return Results.Text(JsonSerializer.Serialize(new
	{
		Url = "/signalr", ConnectionToken = token, ConnectionId = token, KeepAliveTimeout = 20.0, DisconnectTimeout = 30.0,
		ConnectionTimeout = 110.0, TryWebSockets = true, ProtocolVersion = "2.1", TransportConnectTimeout = 5.0, LongPollDelay = 0.0
	}), "application/json");
});

app.Map("/signalr/connect", async (HttpContext http, string connectionToken, string handshake) =>
{
	string instance = JsonDocument.Parse(handshake).RootElement.GetProperty("InstanceId").GetString();
	var c = connections[connectionToken] = new Connection(await http.WebSockets.AcceptWebSocketAsync(), instance);
	try
	{
		await c.Send("{\"C\":\"s-0,0\",\"S\":1,\"M\":[]}");
		_ = c.KeepAlive();
		while (await c.Receive() is string text)
		{
			JsonElement m = JsonDocument.Parse(text).RootElement;
			string method = m.GetProperty("M").GetString(), argument = m.GetProperty("A")[0].GetRawText();
			if (method == "SendSnapshotNotification")
				lock (notifications) notifications.Add(argument);
			else
				c.Answered(method, argument);
			await c.Send($"{{\"I\":{m.GetProperty("I").GetRawText()}}}");
		}
	}
	catch (Exception e) when (e is OperationCanceledException or WebSocketException) { }
	finally
	{
		connections.TryRemove(connectionToken, out _);
		c.Closed.Cancel();
	}
});

app.MapGet("/signalr/start", () => Results.Text("{\"Response\":\"started\"}", "application/json"));

app.MapPost("/signalr/abort", (string connectionToken) =>
{
	if (connections.TryRemove(connectionToken, out var c))
		c.Closed.Cancel();
});

app.MapPost("/hub/{method}", async (string method, string instance, HttpRequest request) =>
{
	if (!replies.TryGetValue(method, out string reply))
		return Results.Text($"The hub has no request {method}.\n", statusCode: 404);
	Connection c = connections.Values.FirstOrDefault(c => instance == null || c.Instance == instance);
	if (c == null)
		return Results.Text("No app is connected.\n", statusCode: 404);
	string argument = await new StreamReader(request.Body).ReadToEndAsync();
	try
	{
		JsonDocument.Parse(argument = argument.Trim().Length == 0 ? "null" : argument).Dispose();
		return Results.Text(await c.Call(method, reply, argument), "application/json");
	}
	catch (JsonException)
	{
		return Results.Text("The body is not JSON.\n", statusCode: 400);
	}
	catch (TimeoutException)
	{
		return Results.Text($"The app sent no {reply}.\n", statusCode: 504);
	}
});

app.MapGet("/hub/notifications", () =>
{
	lock (notifications)
		return Results.Text("[" + string.Join(",", notifications) + "]", "application/json");
});

app.MapPost("/api/LiveStream", async (HttpRequest request) =>
{
	using var body = await JsonDocument.ParseAsync(request.Body);
	string instance = body.RootElement.GetProperty("InstanceId").GetString();
	string camera = body.RootElement.GetProperty("CameraId").GetString();
	string view = $"{request.Scheme}://{request.Host}/view/{instance}/{camera}";
	return Results.Json(new
	{
		State = "ok",
		IsAuthenticated = true,
		AuthRequired = false,
		Stream = new
		{
			Name = camera,
			CameraId = camera,
			Input = $"rtmp://{request.Host.Host}/live/{instance}_{camera}",
			Outputs = new[] { new { Key = "web", Value = view }, new { Key = "mp4", Value = view + ".mp4" }, new { Key = "json", Value = view + ".json" } }
		}
	}, new JsonSerializerOptions());
});

app.Run();

// One app's WebSocket connection: sends under a lock, and hands each Send* call to the oldest caller waiting for it.
class Connection(WebSocket ws, string instance)
{
	private readonly SemaphoreSlim _sending = new(1);
	private readonly ConcurrentDictionary<string, ConcurrentQueue<TaskCompletionSource<string>>> _waiting = new();
	private int _messageId;

	public string Instance { get; } = instance;
	public CancellationTokenSource Closed { get; } = new();

	public async Task Send(string text)
	{
		await _sending.WaitAsync();
		try
		{
			await ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, Closed.Token);
		}
		finally
		{
			_sending.Release();
		}
	}

	public async Task<string> Receive()
	{
		var message = new MemoryStream();
		var buffer = new byte[16384];
		WebSocketReceiveResult result;
		do
		{
			result = await ws.ReceiveAsync(buffer, Closed.Token);
			if (result.MessageType == WebSocketMessageType.Close)
			{
				Closed.Cancel();
				await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
				return null;
			}
			message.Write(buffer, 0, result.Count);
		}
		while (!result.EndOfMessage);
		return Encoding.UTF8.GetString(message.ToArray());
	}

	public async Task KeepAlive()
	{
		try
		{
			while (true)
			{
				await Task.Delay(TimeSpan.FromSeconds(5), Closed.Token);
				await Send("{}");
			}
		}
		catch (Exception e) when (e is OperationCanceledException or WebSocketException) { }
	}

	public async Task<string> Call(string method, string reply, string argument)
	{
		var answer = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
		_waiting.GetOrAdd(reply, _ => new()).Enqueue(answer);
		await Send($"{{\"C\":\"s-0,{Interlocked.Increment(ref _messageId)}\",\"M\":[{{\"H\":\"NotificationHub\",\"M\":\"{method}\",\"A\":[{argument}]}}]}}");
		try
		{
			return await answer.Task.WaitAsync(TimeSpan.FromSeconds(10));
		}
		finally
		{
			answer.TrySetCanceled();
		}
	}

	public void Answered(string reply, string argument)
	{
		if (_waiting.TryGetValue(reply, out var queue))
			while (queue.TryDequeue(out var answer))
				if (answer.TrySetResult(argument))
					return;
	}
}
