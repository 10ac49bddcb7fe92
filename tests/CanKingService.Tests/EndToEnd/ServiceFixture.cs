/*
 * Starts the service program as a child process, configured through environment variables, and
 * waits until its output says it is listening. The same running service is then shared by every
 * test class in the "Running service" collection. Tests reach it over a Unix domain socket through
 * Channel, or over a loopback TCP port through Remote; Client and Key build the headers it reads.
 * Standard output and error go into one buffer under a lock, so Output can be read while lines
 * still arrive. DisposeAsync kills the process tree and deletes the temporary folder that holds
 * the socket, the channels file and the file root.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Grpc.Core;
using Grpc.Net.Client;

namespace CanKingService.Tests.EndToEnd;

/// <summary>
/// Test classes marked [Collection(Name)] share one ServiceFixture instance. xUnit does not run
/// tests of one collection in parallel, so they use the running service one at a time.
/// </summary>
[CollectionDefinition(Name)]
public sealed class ServiceCollection : ICollectionFixture<ServiceFixture>
{
    /// <summary>
    /// The collection name, used both here and in each test class's Collection attribute.
    /// </summary>
    public const string Name = "Running service";
}

/// <summary>
/// The real service program, started once for all end-to-end tests on a temporary Unix socket and a
/// localhost TCP endpoint for remote callers, on the stand-in devices. <see cref="Channel"/> reaches it
/// over the socket.
/// </summary>
public sealed class ServiceFixture : IAsyncLifetime
{
    /// <summary>
    /// This random key is handed to the service as CANKING_REMOTE_API_KEY, and Key sends the same
    /// value back in its headers.
    /// </summary>
    private readonly string _apiKey = Guid.NewGuid().ToString("N");
    /// <summary>
    /// The socket file lives in this folder, and Unix socket paths are short-limited, so the name
    /// takes only 8 of the GUID's 32 hex digits.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "ck-" + Guid.NewGuid().ToString("N")[..8]);
    private readonly StringBuilder _output = new();
    /// <summary>
    /// Null until InitializeAsync starts the service; DisposeAsync checks it before use.
    /// </summary>
    private Process? _process;

    /// <summary>
    /// The Unix socket path, passed to the service and used by Channel's connect callback.
    /// </summary>
    public string SocketPath => Path.Combine(_folder, "canking.sock");

    /// <summary>The stand-in hardware's channel set, read again at each device enumeration.</summary>
    public string ChannelsFile => Path.Combine(_folder, "channels");

    /// <summary>The service's file access root.</summary>
    public string FileRoot => Path.Combine(_folder, "files");
    /// <summary>
    /// Picked once when the fixture is built. The same port goes into the service's Kestrel URL and
    /// into Remote.
    /// </summary>
    public int RemotePort { get; } = FreePort();
    /// <summary>
    /// Assigned in InitializeAsync, so it must be read only after initialization.
    /// </summary>
    public GrpcChannel Channel { get; private set; } = null!;

    /// <summary>Headers that name the calling client, as subscriptions need.</summary>
    public static Metadata Client(string id) => new() { { "x-client-id", Convert.ToBase64String(Encoding.UTF8.GetBytes(id)) } };

    /// <summary>Headers that carry the remote API key.</summary>
    public Metadata Key() => new() { { "x-api-key", Convert.ToBase64String(Encoding.UTF8.GetBytes(_apiKey)) } };

    /// <summary>A channel to the TCP endpoint, the way a remote caller connects.</summary>
    public GrpcChannel Remote() => GrpcChannel.ForAddress($"http://127.0.0.1:{RemotePort}");

    /// <summary>
    /// The order matters: first the folder, then the channels file and process, then the channel,
    /// then the wait for readiness.
    /// </summary>
    public async Task InitializeAsync()
    {
        // Must exist before the channels file is written into it and before the service creates
        // its socket here.
        Directory.CreateDirectory(_folder);
        // Runs the service assembly from the test output folder. Its output is redirected so the
        // readiness line can be found.
        var start = new ProcessStartInfo("dotnet", ["exec", Path.Combine(AppContext.BaseDirectory, "CanKingService.dll")])
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // In .NET configuration a double underscore in a variable name stands for a section
        // separator, so this sets CanKingServiceOptions:SocketPath.
        start.Environment["CanKingServiceOptions__SocketPath"] = SocketPath;
        start.Environment["Kestrel__Endpoints__Remote__Url"] = $"http://127.0.0.1:{RemotePort}";
        start.Environment["CANKING_REMOTE_API_KEY"] = _apiKey;
        start.Environment["CanKingServiceOptions__FileAccessRootPath"] = FileRoot;
        // Per StartTests, this content yields two devices, with channels 0–1 and 2–3. Tests
        // rewrite the file to change the channel set.
        File.WriteAllText(ChannelsFile, "xx@0,hh@1");
        start.Environment["VCAN_CHANNELS"] = "@" + ChannelsFile;
        // A fractional number of minutes: 0.2 is 12 seconds of idleness before an analysis session
        // ends.
        start.Environment["CanKingServiceOptions__IdleAnalysisSessionTimeoutMinutes"] = "0.2";
        _process = Process.Start(start)!;
        // Handlers are attached before reading begins, and earlier output waits in the pipe, so no
        // line is lost.
        _process.OutputDataReceived += (_, e) => Append(e.Data);
        _process.ErrorDataReceived += (_, e) => Append(e.Data);
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();

        // The host in the address is nominal. ConnectCallback replaces the TCP connect, so every
        // connection goes to SocketPath.
        Channel = GrpcChannel.ForAddress("http://localhost", new GrpcChannelOptions
        {
            HttpHandler = new SocketsHttpHandler
            {
                ConnectCallback = async (_, cancellationToken) =>
                {
                    var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
                    await socket.ConnectAsync(new UnixDomainSocketEndPoint(SocketPath), cancellationToken);
                    // ownsSocket lets disposing the stream close the socket too.
                    return new NetworkStream(socket, ownsSocket: true);
                },
            },
        });

        // Polls every 100 ms for up to 60 seconds. If the process exits or time runs out, it
        // throws with everything printed so far.
        var deadline = DateTime.UtcNow.AddSeconds(60);
        // Readiness depends on the service printing exactly this text.
        while (!Output.Contains("CanKing service listening on"))
        {
            if (_process.HasExited || DateTime.UtcNow > deadline)
            {
                throw new InvalidOperationException("The service did not start:\n" + Output);
            }
            await Task.Delay(100);
        }
    }

    /// <summary>What the service printed so far.</summary>
    public string Output
    {
        get
        {
            // Takes the same lock as Append. Output and error events can arrive on different
            // threads, and a StringBuilder does not take concurrent writes.
            lock (_output)
            {
                return _output.ToString();
            }
        }
    }

    public Task DisposeAsync()
    {
        // Null-conditional, for the case where InitializeAsync failed before assigning Channel.
        Channel?.Dispose();
        if (_process is { HasExited: false })
        {
            // Ends the process and any children, then waits up to 10 seconds before the folder
            // holding the socket is deleted.
            _process.Kill(entireProcessTree: true);
            _process.WaitForExit(10000);
        }
        _process?.Dispose();
        // Also removes whatever tests wrote under FileRoot.
        Directory.Delete(_folder, recursive: true);
        return Task.CompletedTask;
    }

    /// <summary>
    /// e.Data is null when a redirected stream closes; AppendLine(null) then adds only a line
    /// break.
    /// </summary>
    private void Append(string? line)
    {
        lock (_output)
        {
            _output.AppendLine(line);
        }
    }

    /// <summary>
    /// Binding to port 0 makes the OS choose a free loopback port. The listener is released on
    /// dispose so the service can bind that port.
    /// </summary>
    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}
