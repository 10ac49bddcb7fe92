/*
 * Builds and runs the gRPC host. It reads the service options, registers the managers as
 * singletons with three hosted services and two interceptors, and binds the local endpoint to
 * HTTP/2 with peer identity middleware; the endpoint is a named pipe on Windows and a Unix socket
 * elsewhere. After Build, it secures the data folders and, on Linux, prepares the socket directory
 * and deletes a stale socket before StartAsync binds. Socket permissions are set only after the
 * bind, and the service-info file is written last, before waiting for shutdown.
 */
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using CanKingService;
using CanKingService.Misc;
using CanKingService.Services;
using Microsoft.AspNetCore.Server.Kestrel.Core;

namespace Kvaser.CanKing.GrpcServer;

/// <summary>
/// Starts the CanKing service: gRPC on a local Unix socket (a named pipe on Windows), plus any
/// TCP endpoint configured under <c>Kestrel:Endpoints</c> for remote callers.
/// </summary>
public static class Program
{
    /// <summary>Builds and runs the service until it is stopped.</summary>
    public static async Task Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
        });
        var section = builder.Configuration.GetSection(CanKingServiceOptions.SectionName);
        // A missing section yields a default options object, so the default pipe name and socket
        // path apply.
        var options = section.Get<CanKingServiceOptions>() ?? new CanKingServiceOptions();
        // On Windows the endpoint is the pipe name; elsewhere it is the socket path made absolute,
        // which is also what the service-info file records.
        string endpoint = OperatingSystem.IsWindows() ? options.PipeName : Path.GetFullPath(options.SocketPath);

        builder.Services.Configure<CanKingServiceOptions>(section);
        builder.Logging.AddGrpcStreamLogger();
        builder.Services.AddLocalization();
        builder.Services.AddSingleton<StringsService>();
        builder.Services.AddSingleton<CommandExceptionsService>();
        builder.Services.AddSingleton<KvaserSdkDllLoadExceptionService>();
        builder.Services.AddSingleton<ITimestampService, CanlibTimestampService>();
        builder.Services.AddSingleton<DeviceManager>();
        builder.Services.AddSingleton<ExtensionService>();
        builder.Services.AddSingleton<MeasurementManager>();
        builder.Services.AddSingleton<DataAnalysisManager>();
        builder.Services.AddSingleton<ILicensingService, LicensingService>();
        builder.Services.AddHostedService<CanKingRefreshService>();
        builder.Services.AddHostedService<AnalysisSessionCleanupService>();
        builder.Services.AddHostedService<ExtensionVerificationWarmupService>();
        builder.Services.AddGrpc(grpc =>
        {
            grpc.Interceptors.Add<LocalizationInterceptor>();
            grpc.Interceptors.Add<RemoteAuthInterceptor>();
        });

        // Only the local endpoint learns who the peer is; TCP endpoints from configuration get
        // no such feature, so RemoteAuthInterceptor asks their callers for the API key.
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            if (OperatingSystem.IsWindows())
            {
                kestrel.ListenNamedPipe(endpoint, Local);
            }
            else
            {
                kestrel.ListenUnixSocket(endpoint, Local);
            }
        });
        if (OperatingSystem.IsWindows())
        {
            // The pipe ACL is built before Build, so LocalPipeSecurity has no app logger yet and
            // reports through standard error instead.
            var pipeSecurity = LocalPipeSecurity();
            builder.WebHost.UseNamedPipes(pipes => pipes.PipeSecurity = pipeSecurity);
        }

        var app = builder.Build();
        // Hands the host's logger factory to the SDK's static logging entry point, so its messages
        // reach the same providers, including the gRPC log stream.
        Kvaser.Sdk.Logging.LoggerFactory = app.Services.GetRequiredService<ILoggerFactory>();
        var logger = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("CanKingService");
        // Helpers below report problems through this delegate as warnings.
        Action<string> log = message => logger.LogWarning("{Message}", message);

        ServiceDataFolders.Secure(log);
        FileAccessRoot.Configure(options.FileAccessRootPath);
        if (OperatingSystem.IsLinux())
        {
            // GetDirectoryName on the absolute socket path gives the folder that is prepared with
            // shared permissions before the bind.
            UnixIpcSocketSecurity.PrepareSocketDirectory(Path.GetDirectoryName(endpoint)!, UnixIpcSocketSecurity.SharedDirectoryMode, log);
            // A socket left by an earlier run would make the bind fail.
            File.Delete(endpoint);
        }

        app.MapGrpcService<MeasurementService>();
        app.MapGrpcService<DeviceService>();
        app.MapGrpcService<DataAnalysisService>();
        app.MapGrpcService<FileSystemService>();
        app.MapGrpcService<AppService>();

        // Devices are enumerated and the stream node exists before the first call.
        app.Services.GetRequiredService<MeasurementManager>();

        // StartAsync binds every endpoint; on Linux this creates the socket file that the
        // permissions below apply to.
        await app.StartAsync();
        if (OperatingSystem.IsLinux())
        {
            UnixIpcSocketSecurity.ApplySocketPermissions(endpoint, UnixIpcSocketSecurity.DefaultSocketGroup, log);
        }

        // Failing to write the service-info file is logged and not fatal, but only for IO and
        // access errors; any other exception ends Main.
        try
        {
            new CanKingServiceInfo
            {
                ProcessId = Environment.ProcessId,
                Endpoint = endpoint,
                Version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(),
                Started = DateTime.UtcNow,
            }.Save();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            logger.LogWarning("Could not write {File}: {Message}", CanKingServiceInfo.FileName, ex.Message);
        }

        logger.LogInformation("CanKing service listening on {Endpoint}", endpoint);
        await app.WaitForShutdownAsync();
    }

    /// <summary>
    /// Applied to the local endpoint only: gRPC needs HTTP/2, and the middleware attaches the
    /// connecting peer's identity, which TCP endpoints from configuration never get.
    /// </summary>
    private static void Local(ListenOptions listen)
    {
        listen.Protocols = HttpProtocols.Http2;
        listen.Use(LocalPeerIdentityFeature.Middleware);
    }

    /// <summary>The pipe is open to SYSTEM, Administrators, this account and the CanKing Users group.</summary>
    [SupportedOSPlatform("windows")]
    private static PipeSecurity LocalPipeSecurity()
    {
        var security = new PipeSecurity();
        void Allow(IdentityReference who, PipeAccessRights rights) =>
            security.AddAccessRule(new PipeAccessRule(who, rights, AccessControlType.Allow));
        Allow(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl);
        Allow(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.FullControl);
        // The account running the service keeps full control; the group from Resolve gets only
        // read and write, and is skipped when Resolve returns null.
        Allow(WindowsIdentity.GetCurrent().User!, PipeAccessRights.FullControl);
        if (CanKingUsersGroup.Resolve(Console.Error.WriteLine) is { } users)
        {
            Allow(users.Group, PipeAccessRights.ReadWrite);
        }
        return security;
    }
}
