/*
 * Wraps every gRPC server call kind (unary, server, client and duplex streaming) in the same
 * pattern. Before the handler runs, it reads request headers to set the culture and the numeric
 * base. It logs the start and, after a successful end, the end at debug level. It then maps
 * failures onto gRPC statuses. An RpcException already raised by the handler passes through
 * unchanged, FileAccessDeniedException becomes PermissionDenied, and any other exception is logged
 * and turned into Internal with the method name and message.
 */
using CanKingService.Services;
using Grpc.Core;
using Grpc.Core.Interceptors;
using System.Globalization;

namespace CanKingService.Misc;

public class LocalizationInterceptor : Interceptor
{
    private readonly ILogger<LocalizationInterceptor> _logger;
    /// <summary>
    /// Its LogDllNotFoundException returns false when it did not log the exception, and the
    /// handlers then log it themselves, so each missing-DLL failure is logged at least once.
    /// </summary>
    private readonly KvaserSdkDllLoadExceptionService _dllLoadExceptionService;

    public LocalizationInterceptor(ILogger<LocalizationInterceptor> logger, KvaserSdkDllLoadExceptionService dllLoadExceptionService)
    {
        _logger = logger;
        _dllLoadExceptionService = dllLoadExceptionService;
    }

    /// <summary>
    /// Catch clauses run top to bottom, so the specific types must stay ahead of the final
    /// Exception clause or they would be reported as Internal.
    /// </summary>
    public override async Task<TResponse> UnaryServerHandler<TRequest, TResponse>(TRequest request, ServerCallContext context, UnaryServerMethod<TRequest, TResponse> continuation)
    {
        _logger.LogDebug(AppLogEvents.Information, "Starting receiving call. Type/Method: {Type} / {Method}", MethodType.Unary, context.Method);

        try
        {
            // Preferences are applied before the continuation so the handler's parsing and
            // formatting already see the requested culture and base.
            SetApiPreferences(context.RequestHeaders);
            var response = await continuation(request, context);

            _logger.LogDebug(AppLogEvents.Information, "Responding call. Type/Method: {Type} / {Method}", MethodType.Unary, context.Method);

            return response;
        }
        catch (RpcException)
        {
            // Rethrowing keeps the handler's own status code instead of wrapping it in Internal.
            throw;
        }
        catch (FileAccessDeniedException e)
        {
            // ToPermissionDenied builds the exception, and this throw raises it.
            throw ToPermissionDenied(e, context);
        }
        catch (DllNotFoundException e)
        {
            if (!_dllLoadExceptionService.LogDllNotFoundException(e))
            {
                _logger.LogError(AppLogEvents.Error, e, "Unknown exception thrown by {method} ({message})", context.Method, e.Message);
            }

            // The client gets Internal whether or not the service recognised the missing DLL.
            throw new RpcException(new Status(StatusCode.Internal, $"Unknown exception thrown by {context.Method} ({e.Message})"));
        }
        catch (AggregateException e)
        {
            // Only the unary handler has this branch; in the streaming handlers an
            // AggregateException falls to the generic clause, which logs only the outer exception.
            _logger.LogError(AppLogEvents.Error, e, "Unknown exception thrown by {method} ({message})", context.Method, e.Message);

            // Each inner exception is logged with its own stack trace, because the outer message
            // alone may not show what failed.
            foreach (var ex in e.InnerExceptions)
            {
                _logger.LogError(AppLogEvents.Error, ex, "Unknown exception thrown by {method} ({message})", context.Method, ex.Message);
            }

            throw new RpcException(new Status(StatusCode.Internal, $"Unknown exception thrown by {context.Method} ({e.Message})"));
        }
        catch (Exception e)
        {
            _logger.LogError(AppLogEvents.Error, e, "Unknown exception thrown by {method} ({message})", context.Method, e.Message);
            throw new RpcException(new Status(StatusCode.Internal, $"Unknown exception thrown by {context.Method} ({e.Message})"));
        }
    }

    /// <summary>
    /// The response stream is written by the continuation itself, so an exception after some
    /// messages were sent still ends the call with the mapped status.
    /// </summary>
    public override async Task ServerStreamingServerHandler<TRequest, TResponse>(TRequest request, IServerStreamWriter<TResponse> responseStream, ServerCallContext context, ServerStreamingServerMethod<TRequest, TResponse> continuation)
    {
        _logger.LogDebug(AppLogEvents.Information, "Starting receiving call. Type/Method: {Type} / {Method}", MethodType.ServerStreaming, context.Method);

        try
        {
            SetApiPreferences(context.RequestHeaders);
            // The end is logged only after the continuation has finished writing the whole stream.
            await continuation(request, responseStream, context);
            _logger.LogDebug(AppLogEvents.Information, "Ending call. Type/Method: {Type} / {Method}", MethodType.ServerStreaming, context.Method);
        }
        catch (RpcException)
        {
            throw;
        }
        catch (FileAccessDeniedException e)
        {
            throw ToPermissionDenied(e, context);
        }
        catch (DllNotFoundException e)
        {
            if (!_dllLoadExceptionService.LogDllNotFoundException(e))
            {
                _logger.LogError(AppLogEvents.Error, e, "Unknown exception thrown by {method} ({message})", context.Method, e.Message);
            }

            throw new RpcException(new Status(StatusCode.Internal, $"Unknown exception thrown by {context.Method} ({e.Message})"));
        }
        catch (Exception e)
        {
            _logger.LogError(AppLogEvents.Error, e, "Unknown exception thrown by {method} ({message})", context.Method, e.Message);
            throw new RpcException(new Status(StatusCode.Internal, $"Unknown exception thrown by {context.Method} ({e.Message})"));
        }
    }

    /// <summary>
    /// Same pattern as the unary handler, except that the request arrives as a stream read by the
    /// continuation.
    /// </summary>
    public override async Task<TResponse> ClientStreamingServerHandler<TRequest, TResponse>(IAsyncStreamReader<TRequest> requestStream, ServerCallContext context, ClientStreamingServerMethod<TRequest, TResponse> continuation)
    {
        _logger.LogDebug(AppLogEvents.Information, "Starting receiving call. Type/Method: {Type} / {Method}", MethodType.ClientStreaming, context.Method);

        try
        {
            SetApiPreferences(context.RequestHeaders);
            var response = await continuation(requestStream, context);

            _logger.LogDebug(AppLogEvents.Information, "Responding call. Type/Method: {Type} / {Method}", MethodType.ClientStreaming, context.Method);

            return response;
        }
        catch (RpcException)
        {
            throw;
        }
        catch (FileAccessDeniedException e)
        {
            throw ToPermissionDenied(e, context);
        }
        catch (DllNotFoundException e)
        {
            if (!_dllLoadExceptionService.LogDllNotFoundException(e))
            {
                _logger.LogError(AppLogEvents.Error, e, "Unknown exception thrown by {method} ({message})", context.Method, e.Message);
            }

            throw new RpcException(new Status(StatusCode.Internal, $"Unknown exception thrown by {context.Method} ({e.Message})"));
        }
        catch (Exception e)
        {
            _logger.LogError(AppLogEvents.Error, e, "Unknown exception thrown by {method} ({message})", context.Method, e.Message);
            throw new RpcException(new Status(StatusCode.Internal, $"Unknown exception thrown by {context.Method} ({e.Message})"));
        }
    }

    /// <summary>
    /// Both directions are driven by the continuation; this wrapper only sees the call start, its
    /// completion or the exception that ends it.
    /// </summary>
    public override async Task DuplexStreamingServerHandler<TRequest, TResponse>(IAsyncStreamReader<TRequest> requestStream, IServerStreamWriter<TResponse> responseStream, ServerCallContext context, DuplexStreamingServerMethod<TRequest, TResponse> continuation)
    {
        _logger.LogDebug(AppLogEvents.Information, "Starting receiving call. Type/Method: {Type} / {Method}", MethodType.DuplexStreaming, context.Method);

        try
        {
            SetApiPreferences(context.RequestHeaders);
            await continuation(requestStream, responseStream, context);
            _logger.LogDebug(AppLogEvents.Information, "Ending call. Type/Method: {Type} / {Method}", MethodType.DuplexStreaming, context.Method);
        }
        catch (RpcException)
        {
            throw;
        }
        catch (FileAccessDeniedException e)
        {
            throw ToPermissionDenied(e, context);
        }
        catch (DllNotFoundException e)
        {
            if (!_dllLoadExceptionService.LogDllNotFoundException(e))
            {
                _logger.LogError(AppLogEvents.Error, e, "Unknown exception thrown by {method} ({message})", context.Method, e.Message);
            }

            throw new RpcException(new Status(StatusCode.Internal, $"Unknown exception thrown by {context.Method} ({e.Message})"));
        }
        catch (Exception e)
        {
            _logger.LogError(AppLogEvents.Error, e, "Unknown exception thrown by {method} ({message})", context.Method, e.Message);
            throw new RpcException(new Status(StatusCode.Internal, $"Unknown exception thrown by {context.Method} ({e.Message})"));
        }
    }

    /// <summary>
    /// Logs at warning level and forwards only the exception message as the status detail.
    /// </summary>
    private RpcException ToPermissionDenied(FileAccessDeniedException e, ServerCallContext context)
    {
        _logger.LogWarning(AppLogEvents.Error, "File access denied in {method}: {message}", context.Method, e.Message);
        return new RpcException(new Status(StatusCode.PermissionDenied, e.Message));
    }

    /// <summary>
    /// Metadata lookups yield null for an absent header, which the null-conditional accesses below
    /// rely on.
    /// </summary>
    private static void SetApiPreferences(Metadata metadata)
    {
        // Only the first x-ck-language entry counts; whitespace or empty values leave the culture
        // as it was.
        var language = metadata.FirstOrDefault(e => e.Key == "x-ck-language");
        if (!string.IsNullOrWhiteSpace(language?.Value))
        {
            SetCurrentCulture(language.Value);
        }

        // The comparison below is case-sensitive and exact: a header of "true" keeps hex, while
        // "TRUE" or "false" both select decimal.
        var useHexNumericBase = metadata.FirstOrDefault(e => e.Key == "x-ck-use-hex-numeric-base");
        // Hex is the default: a missing header means hex, and any value other than "true" means
        // decimal. The value holds for this call's flow only.
        StringToIntConverter.UseHexNumericBase = useHexNumericBase is null || useHexNumericBase?.Value == "true";
    }

    /// <summary>
    /// GetCultureInfo throws CultureNotFoundException for names it does not know, and that case is
    /// swallowed, so an unknown language leaves every culture setting unchanged.
    /// </summary>
    private static void SetCurrentCulture(string language)
    {
        try
        {
            var culture = CultureInfo.GetCultureInfo(language);
            // Both the UI culture (resource lookup) and the formatting culture are switched, so
            // messages and number or date formatting follow the same language.
            CultureInfo.CurrentUICulture = culture;
            CultureInfo.CurrentCulture = culture;
            // The default thread cultures are process-wide and apply to threads that have not set
            // their own culture.
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            CultureInfo.DefaultThreadCurrentCulture = culture;
        }
        catch (CultureNotFoundException)
        {
        }
    }
}
