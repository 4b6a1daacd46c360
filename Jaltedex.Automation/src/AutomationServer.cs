/*
 * Runs a loopback-only TCP listener whose accept loop hands each connection to
 * AutomationWire.ServeAsync on its own task and records the returned summary. State, the served
 * count and the last summary sit behind one lock, and every change raises Changed. Start always
 * calls Stop first, so the old listener, cancellation source and published endpoint are torn down
 * before a new bind. The endpoint and current token are published through the credential store
 * while running and withdrawn on Stop.
 */
using System.Net;
using System.Net.Sockets;

namespace Jaltedex.Automation;

/// <summary>The lifecycle state of the automation server as shown to the user.</summary>
public sealed class AutomationServerState
{
    /// <summary>
    /// Equals and GetHashCode compare Kind, Port and FailureMessage, so two separately created
    /// Running(8787) values are equal.
    /// </summary>
    public static readonly AutomationServerState Stopped = new(AutomationServerStateKind.Stopped, 0, null);
    public static readonly AutomationServerState Starting = new(AutomationServerStateKind.Starting, 0, null);

    private AutomationServerState(AutomationServerStateKind kind, int port, string? failureMessage)
    {
        Kind = kind;
        Port = port;
        FailureMessage = failureMessage;
    }

    public AutomationServerStateKind Kind { get; }

    public int Port { get; }

    public string? FailureMessage { get; }

    public static AutomationServerState Running(int port) =>
        new(AutomationServerStateKind.Running, port, null);

    public static AutomationServerState Failed(string message) =>
        new(AutomationServerStateKind.Failed, 0, message);

    /// <summary>True while the server is starting or running.</summary>
    public bool IsActive => Kind is AutomationServerStateKind.Starting or AutomationServerStateKind.Running;

    public override bool Equals(object? obj) =>
        obj is AutomationServerState other && Kind == other.Kind && Port == other.Port &&
        FailureMessage == other.FailureMessage;

    public override int GetHashCode() => HashCode.Combine(Kind, Port, FailureMessage);
}

/// <summary>
/// Listens on the loopback interface, accepts connections and hands each one to
/// <see cref="AutomationWire"/>, publishing the endpoint details while running.
/// </summary>
public sealed class AutomationServer : IDisposable
{
    public const int DefaultPort = 8787;

    private readonly AutomationCredentialStore _credentials;
    /// <summary>
    /// Guards _state, _servedRequests and _lastRequestSummary; Changed is always raised after the
    /// lock is released.
    /// </summary>
    private readonly object _stateLock = new();
    /// <summary>
    /// One counter serves every accept loop this server starts, so the connection limit holds
    /// across a Stop and Start.
    /// </summary>
    private readonly ConnectionCounter _liveConnections = new();
    private TcpListener? _listener;
    private IAutomationRequestHandling? _handler;
    private CancellationTokenSource? _cts;
    private Task? _acceptLoopTask;
    private AutomationServerState _state = AutomationServerState.Stopped;
    private int _servedRequests;
    private string? _lastRequestSummary;

    public AutomationServer(AutomationCredentialStore? credentials = null)
    {
        _credentials = credentials ?? new AutomationCredentialStore(null);
    }

    public event Action? Changed;

    public AutomationServerState State
    {
        get
        {
            lock (_stateLock)
                return _state;
        }
    }

    public int ServedRequests
    {
        get
        {
            lock (_stateLock)
                return _servedRequests;
        }
    }

    public string? LastRequestSummary
    {
        get
        {
            lock (_stateLock)
                return _lastRequestSummary;
        }
    }

    public string EndpointFilePath => _credentials.EndpointPath;

    public string CurrentToken() => _credentials.Token();

    /// <summary>Replaces the token and republishes the endpoint if the server is running.</summary>
    public void RotateToken()
    {
        var newToken = _credentials.RotateToken();
        var state = State;
        if (state.Kind == AutomationServerStateKind.Running)
            _credentials.PublishEndpoint(new AutomationEndpointInfo(BaseUrl(state.Port), state.Port, newToken, null));
        Changed?.Invoke();
    }

    public static string BaseUrl(int port) => $"http://127.0.0.1:{port}";

    public void Start(int port, IAutomationRequestHandling handler)
    {
        // Tearing down first means calling Start while running rebinds cleanly instead of leaving
        // two listeners.
        Stop();
        _handler = handler;
        // Port 0 passes this check and lets the OS choose a free port.
        if (port < 0 || port > 65535)
        {
            SetState(AutomationServerState.Failed($"Port {port} is not a usable TCP port."));
            return;
        }

        SetState(AutomationServerState.Starting);
        try
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Server.NoDelay = true;
            listener.Start();
            _listener = listener;
            // Reading the bound port back makes a request for port 0 report the ephemeral port
            // actually chosen.
            var boundPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            // The loop gets this start's own source and handler, not the fields a later Stop or
            // Start replaces.
            var cts = new CancellationTokenSource();
            _cts = cts;
            _acceptLoopTask = Task.Run(() => AcceptLoopAsync(listener, handler, cts.Token));
            SetState(AutomationServerState.Running(boundPort));
            _credentials.PublishEndpoint(
                new AutomationEndpointInfo(BaseUrl(boundPort), boundPort, _credentials.Token(), null));
        }
        catch (SocketException ex)
        {
            // A busy port gets a user-facing message; any other socket error shows the exception's
            // own text.
            var message = ex.SocketErrorCode == SocketError.AddressAlreadyInUse
                ? $"Port {port} is already in use by another program. Choose a different port."
                : ex.Message;
            SetState(AutomationServerState.Failed(message));
            _listener = null;
        }
    }

    public void Stop()
    {
        // Cancelling first and then stopping the listener both make the pending accept throw,
        // which ends the loop.
        _cts?.Cancel();
        try
        {
            _listener?.Stop();
        }
        catch (Exception)
        {
        }
        _listener = null;
        _handler = null;
        _cts = null;
        _credentials.WithdrawEndpoint();
        // Avoids raising Changed when nothing changes; a Failed state still becomes Stopped here.
        if (State.Kind != AutomationServerStateKind.Stopped)
            SetState(AutomationServerState.Stopped);
    }

    public void Dispose() => Stop();

    private void SetState(AutomationServerState state)
    {
        lock (_stateLock)
            _state = state;
        // Handlers run on the calling thread, which may be a thread-pool thread serving a
        // connection.
        Changed?.Invoke();
    }

    private void RecordServedRequest(string summary)
    {
        lock (_stateLock)
        {
            _servedRequests++;
            _lastRequestSummary = summary;
        }
        Changed?.Invoke();
    }

    private async Task AcceptLoopAsync(TcpListener listener, IAutomationRequestHandling? handler,
        CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                // Cancellation or a stopped listener throws here, and any exception ends the loop.
                client = await listener.AcceptTcpClientAsync(token).ConfigureAwait(false);
            }
            catch (Exception)
            {
                break;
            }

            // Non-loopback or already-disposed peers are closed without any response.
            if (!IsLoopbackRemote(client))
            {
                client.Close();
                continue;
            }
            // Over the limit of 8, the connection is closed at once with no HTTP reply.
            if (!_liveConnections.TryAcquire(AutomationWire.MaxConcurrentConnections))
            {
                client.Close();
                continue;
            }

            var bearerToken = _credentials.Token();
            var counter = _liveConnections;
            // Run with CancellationToken.None so the task always starts and its Release always
            // runs even if the loop is being cancelled.
            _ = Task.Run(async () =>
            {
                string summary;
                try
                {
                    summary = await AutomationWire.ServeAsync(client, bearerToken, handler, token).ConfigureAwait(false);
                }
                finally
                {
                    counter.Release();
                }
                RecordServedRequest(summary);
            }, CancellationToken.None);
        }
    }

    private static bool IsLoopbackRemote(TcpClient client)
    {
        try
        {
            return client.Client.RemoteEndPoint is IPEndPoint remote && IPAddress.IsLoopback(remote.Address);
        }
        catch (ObjectDisposedException)
        {
            return false;
        }
    }
}
