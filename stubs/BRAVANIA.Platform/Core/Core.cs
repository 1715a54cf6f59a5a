// Host stand-ins for the platform core services: logging, communication channels, the event bus
// and the resource catalogue.
using System.Net.Sockets;

namespace BRAVANIA.Core.Abstractions
{
    /// <summary>Platform log.</summary>
    public interface ILogService
    {
        /// <summary>Information.</summary>
        void Info(string message);

        /// <summary>Warning.</summary>
        void Warn(string message);

        /// <summary>Error, with the exception that caused it.</summary>
        void Error(string message, Exception? exception = null);
    }

    /// <summary>Writes the log to the console.</summary>
    public sealed class ConsoleLogService : ILogService
    {
        /// <inheritdoc />
        public void Info(string message) => Console.WriteLine($"[INFO] {message}");

        /// <inheritdoc />
        public void Warn(string message) => Console.WriteLine($"[WARN] {message}");

        /// <inheritdoc />
        public void Error(string message, Exception? exception = null)
            => Console.WriteLine($"[ERROR] {message}{(exception is null ? "" : ": " + exception.Message)}");
    }

    /// <summary>Hands out communication channels by key.</summary>
    public interface ICommService
    {
        /// <summary>The channel with this key.</summary>
        ICommChannel GetChannel(string key);
    }

    /// <summary>One byte channel to a device.</summary>
    public interface ICommChannel
    {
        /// <summary>Whether the channel is connected.</summary>
        bool IsConnected { get; }

        /// <summary>Connects; throws InvalidOperationException when the device cannot be reached.</summary>
        Task ConnectAsync(CancellationToken cancellationToken);

        /// <summary>Sends bytes; throws InvalidOperationException when not connected.</summary>
        Task SendAsync(byte[] data, CancellationToken cancellationToken);

        /// <summary>Receives the next bytes that arrive.</summary>
        Task<byte[]> ReceiveAsync(CancellationToken cancellationToken);
    }

    /// <summary>
    /// Channels that are TCP client connections; the endpoints (channel key -> host:port) come from
    /// the host's settings.
    /// </summary>
    public sealed class TcpCommService : ICommService
    {
        private readonly IReadOnlyDictionary<string, string> _endpoints;
        private readonly Dictionary<string, TcpCommChannel> _channels = new();

        /// <summary>Creates the service over the endpoint settings.</summary>
        public TcpCommService(IReadOnlyDictionary<string, string> endpoints) => _endpoints = endpoints;

        /// <inheritdoc />
        public ICommChannel GetChannel(string key)
        {
            lock (_channels)
            {
                if (!_channels.TryGetValue(key, out var channel))
                    _channels[key] = channel = new TcpCommChannel(key, _endpoints.GetValueOrDefault(key));
                return channel;
            }
        }
    }

    /// <summary>A TCP client connection to one endpoint.</summary>
    public sealed class TcpCommChannel : ICommChannel
    {
        private readonly string _key;
        private readonly string? _endpoint;
        private TcpClient? _client;

        /// <summary>Creates a channel to host:port (null when the key has no endpoint).</summary>
        public TcpCommChannel(string key, string? endpoint)
        {
            _key = key;
            _endpoint = endpoint;
        }

        /// <inheritdoc />
        public bool IsConnected => _client?.Connected == true;

        /// <inheritdoc />
        public async Task ConnectAsync(CancellationToken cancellationToken)
        {
            var separator = _endpoint?.LastIndexOf(':') ?? -1;
            if (separator <= 0 || !int.TryParse(_endpoint![(separator + 1)..], out var port))
                throw new InvalidOperationException($"通道 {_key} 未配置端点（host:port）。");
            var client = new TcpClient();
            try
            {
                await client.ConnectAsync(_endpoint[..separator], port, cancellationToken).ConfigureAwait(false);
            }
            catch (SocketException ex)
            {
                client.Dispose();
                throw new InvalidOperationException($"通道 {_key} 连接 {_endpoint} 失败：{ex.Message}", ex);
            }
            _client = client;
        }

        /// <inheritdoc />
        public Task SendAsync(byte[] data, CancellationToken cancellationToken)
        {
            if (!IsConnected)
                throw new InvalidOperationException($"通道 {_key} 未连接。");
            return _client!.GetStream().WriteAsync(data, cancellationToken).AsTask();
        }

        /// <inheritdoc />
        public async Task<byte[]> ReceiveAsync(CancellationToken cancellationToken)
        {
            if (!IsConnected)
                throw new InvalidOperationException($"通道 {_key} 未连接。");
            var buffer = new byte[4096];
            var read = await _client!.GetStream().ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                _client.Dispose();
                _client = null;
                throw new InvalidOperationException($"通道 {_key} 已被对端关闭。");
            }
            return buffer[..read];
        }
    }
}

namespace BRAVANIA.Core.Events
{
    /// <summary>Platform event bus.</summary>
    public interface ISDMEventBus
    {
        /// <summary>Subscribes; disposing the result unsubscribes.</summary>
        IDisposable Subscribe<T>(Action<T> handler);

        /// <summary>Delivers an event to the current subscribers of its type.</summary>
        void Publish<T>(T message);
    }

    /// <summary>In-memory, synchronous event bus.</summary>
    public sealed class InMemoryEventBus : ISDMEventBus
    {
        private readonly List<(Type Type, Delegate Handler)> _handlers = new();

        /// <inheritdoc />
        public IDisposable Subscribe<T>(Action<T> handler)
        {
            var entry = (typeof(T), (Delegate)handler);
            lock (_handlers) _handlers.Add(entry);
            return new Unsubscriber(() => { lock (_handlers) _handlers.Remove(entry); });
        }

        /// <inheritdoc />
        public void Publish<T>(T message)
        {
            Delegate[] handlers;
            lock (_handlers) handlers = _handlers.Where(h => h.Type == typeof(T)).Select(h => h.Handler).ToArray();
            foreach (var handler in handlers) ((Action<T>)handler)(message);
        }

        private sealed class Unsubscriber(Action dispose) : IDisposable
        {
            public void Dispose() => dispose();
        }
    }
}

namespace BRAVANIA.Core.Resources
{
    /// <summary>A reference to an equipment resource, built from a part path.</summary>
    public sealed record ResourceRef(string Path)
    {
        /// <summary>A part path names the resource.</summary>
        public static implicit operator ResourceRef(string path) => new(path);
    }

    /// <summary>The catalogue of resources the host knows.</summary>
    public interface IResources
    {
        /// <summary>Whether a resource exists at this path.</summary>
        bool Exists(string path);
    }
}
