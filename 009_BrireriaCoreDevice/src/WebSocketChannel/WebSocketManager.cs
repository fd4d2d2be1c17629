/*
 * Keeps one receiving WebSocket per device serial number while that device has registered topic
 * handlers and a known IP address. A single lock guards both the handler table and the socket
 * table, and network work and handler calls run outside it. Registration and login call Connect,
 * which starts a fire-and-forget ReceiveAsync loop. The loop assembles incoming data into whole
 * messages and passes each to Dispatch. Unregistering the last handler, or a status change away
 * from logged-in, removes the socket from the table and closes it.
 */
using System.Net.WebSockets;
using System.Text;
using Brireria.Base.Log;
using brireria.Core.Device;
using brireria.Core.Device.Model.Device;
using Newtonsoft.Json.Linq;

namespace Brireria.Core.Device.WebSocketChannel
{
	/// <summary>
	/// 设备 WebSocket 推送通道。每台设备一条连接 ws://{IpAddress}:{TerminalEntrancePortWebSocket}/terminal/core/v1/websocket
	/// （带 token 头）：注册处理方法时连接，该设备最后一个处理方法注销时断开。
	/// 收到的消息 { "topic": "...", "data": {...} } 交给该设备、该 topic 的处理方法，参数为 topic、设备 sn 与整条消息的 UTF-8 字节；
	/// isAsync 为 true 的处理方法在线程池上执行，否则在接收循环中依次执行。
	/// </summary>
	public class WebSocketManager
	{
		private const string ChannelPath = "/terminal/core/v1/websocket";

		public static WebSocketManager Instance { get; } = new WebSocketManager();

		private readonly object _lock = new object();
		private readonly Dictionary<string, List<TopicHandler>> _handlers = new Dictionary<string, List<TopicHandler>>();
		private readonly Dictionary<string, ClientWebSocket> _sockets = new Dictionary<string, ClientWebSocket>();

		/// <summary>
		/// A handler is identified by Topic plus Tag; a null tag matches only another null tag.
		/// </summary>
		private sealed record TopicHandler(string Topic, bool IsAsync, Action<string, string, ReadOnlyMemory<byte>> Handler, string Tag);

		private WebSocketManager()
		{
		}

		/// <summary>
		/// 同一设备、topic 与 tag 只保留最后注册的处理方法
		/// </summary>
		public void RegisterTopicHandler(string sn, string topic, bool isAsync, Action<string, string, ReadOnlyMemory<byte>> handler, string tag = null)
		{
			if (string.IsNullOrEmpty(sn) || handler == null)
			{
				return;
			}

			lock (_lock)
			{
				if (!_handlers.TryGetValue(sn, out var handlers))
				{
					_handlers[sn] = handlers = new List<TopicHandler>();
				}
				handlers.RemoveAll(x => x.Topic == topic && x.Tag == tag);
				handlers.Add(new TopicHandler(topic, isAsync, handler, tag));
			}
			// Connect does nothing while this device's socket is pending or open, so extra
			// registrations reuse the existing connection.
			Connect(sn);
		}

		/// <summary>
		/// 同上，注册者标识以 consumerTag 给出（取其字符串形式作 tag）
		/// </summary>
		public void RegisterTopicHandler(string sn, string topic, bool isAsync, Action<string, string, ReadOnlyMemory<byte>> handler, object consumerTag)
		{
			RegisterTopicHandler(sn, topic, isAsync, handler, consumerTag?.ToString());
		}

		public void UnregisterTopicHandler(string sn, string topic, string tag = null)
		{
			ClientWebSocket socket = null;
			lock (_lock)
			{
				if (sn == null || !_handlers.TryGetValue(sn, out var handlers))
				{
					return;
				}
				handlers.RemoveAll(x => x.Topic == topic && x.Tag == tag);
				if (handlers.Count == 0)
				{
					_handlers.Remove(sn);
					// Once the entry is removed here, the ending receive loop no longer finds its
					// own socket and leaves the table alone.
					_sockets.Remove(sn, out socket);
				}
			}
			Close(socket);
		}

		/// <summary>
		/// 该设备的连接状态；没有连接时为 None
		/// </summary>
		public WebSocketState GetWebSocketState(string sn)
		{
			lock (_lock)
			{
				return sn != null && _sockets.TryGetValue(sn, out var socket) ? socket.State : WebSocketState.None;
			}
		}

		/// <summary>
		/// 设备登录后（重新）连接有处理方法的设备；设备不再是已登录状态时断开（处理方法保留）
		/// </summary>
		internal void OnDeviceStatusChanged(DeviceModel device)
		{
			if (device.Status == DeviceStatus.OnlineLogged)
			{
				Connect(device.Sn);
				return;
			}

			ClientWebSocket socket;
			lock (_lock)
			{
				// Handlers are kept, so a later login reconnects through Connect with the same
				// registrations.
				_sockets.Remove(device.Sn, out socket);
			}
			Close(socket);
		}

		private void Connect(string sn)
		{
			if (!DeviceManager.Instance.QueryDeviceModelsBySn(sn, out var device) || string.IsNullOrEmpty(device.IpAddress))
			{
				return;
			}

			ClientWebSocket socket;
			lock (_lock)
			{
				// None counts as live because a new ClientWebSocket stays None until ConnectAsync
				// begins; otherwise two quick calls could each start a socket. Closed, aborted or
				// closing sockets are replaced.
				if (!_handlers.ContainsKey(sn) ||
					(_sockets.TryGetValue(sn, out var current) && current.State is WebSocketState.None or WebSocketState.Connecting or WebSocketState.Open))
				{
					return;
				}
				socket = new ClientWebSocket();
				if (!string.IsNullOrEmpty(device.Token))
				{
					socket.Options.SetRequestHeader("token", device.Token);
				}
				_sockets[sn] = socket;
			}
			_ = ReceiveAsync(sn, socket, new Uri($"ws://{device.IpAddress}:{device.TerminalEntrancePortWebSocket}{ChannelPath}"));
		}

		private async Task ReceiveAsync(string sn, ClientWebSocket socket, Uri uri)
		{
			try
			{
				await socket.ConnectAsync(uri, CancellationToken.None).ConfigureAwait(false);
				NLogHelper.LogInfo(LogModuleType.Device, $"{sn} WebSocket 已连接 {uri}");
				// Each read fills at most 8192 bytes, so fragments collect in message until
				// EndOfMessage. A 20,000-byte message takes at least three reads (8192 + 8192 +
				// 3616) before its single Dispatch.
				var buffer = new byte[8192];
				using var message = new MemoryStream();
				while (socket.State == WebSocketState.Open)
				{
					var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).ConfigureAwait(false);
					if (result.MessageType == WebSocketMessageType.Close)
					{
						break;
					}
					message.Write(buffer, 0, result.Count);
					if (result.EndOfMessage)
					{
						Dispatch(sn, message.ToArray());
						message.SetLength(0);
					}
				}
			}
			catch (Exception e)
			{
				NLogHelper.LogWarn(LogModuleType.Device, $"{sn} WebSocket 连接中断 {uri} {e.Message}");
			}
			finally
			{
				lock (_lock)
				{
					// The entry is removed only if it still holds this socket, so a replacement
					// created by a later Connect is kept.
					if (_sockets.TryGetValue(sn, out var current) && current == socket)
					{
						_sockets.Remove(sn);
					}
				}
				socket.Dispose();
			}
		}

		private void Dispatch(string sn, byte[] message)
		{
			string topic;
			try
			{
				// Only the topic is read here; handlers get the whole raw message and parse data
				// themselves. Invalid JSON or a message that is not an object is logged and
				// dropped.
				topic = (string)JObject.Parse(Encoding.UTF8.GetString(message))["topic"];
			}
			catch (Exception e)
			{
				NLogHelper.LogWarn(LogModuleType.Device, $"{sn} WebSocket 消息无法解析 {e.Message}");
				return;
			}

			List<TopicHandler> handlers;
			lock (_lock)
			{
				// The matching handlers are copied under the lock, so handlers can register or
				// unregister while the copy is being called.
				handlers = _handlers.TryGetValue(sn, out var all) ? all.Where(x => x.Topic == topic).ToList() : new List<TopicHandler>();
			}
			foreach (var handler in handlers)
			{
				if (handler.IsAsync)
				{
					_ = Task.Run(() => Invoke(handler, topic, sn, message));
				}
				else
				{
					// Synchronous handlers run in registration order and hold up the receive loop
					// until they return; all handlers share the same byte array.
					Invoke(handler, topic, sn, message);
				}
			}
		}

		private static void Invoke(TopicHandler handler, string topic, string sn, byte[] message)
		{
			try
			{
				// Each handler's exception is logged separately, so one failing handler neither
				// skips the others nor ends the receive loop.
				handler.Handler(topic, sn, message);
			}
			catch (Exception e)
			{
				NLogHelper.LogError(LogModuleType.Device, $"{sn} WebSocket {topic} 处理异常", e);
			}
		}

		/// <summary>
		/// 发出关闭帧，接收循环收到设备的关闭帧后结束；发送失败时直接中止
		/// </summary>
		private static void Close(ClientWebSocket socket)
		{
			if (socket == null)
			{
				return;
			}
			try
			{
				// If sending the close frame faults or is canceled, the socket is aborted. Either
				// the device's close reply or the abort ends the receive loop, which then disposes
				// the socket.
				socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None)
					.ContinueWith(t => socket.Abort(), TaskContinuationOptions.NotOnRanToCompletion);
			}
			catch (Exception)
			{
				socket.Abort();
			}
		}
	}
}
