/*
 * Registers GrpcStreamLoggerProvider as a singleton ILoggerProvider on a logging builder.
 */
namespace CanKingService.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Configuration;

public static class GrpcStreamLoggerExtensions {
    /// <summary>
    /// Adds a registered GrpcStreamLoggerProvider to the specified logging builder.
    /// </summary>
    public static ILoggingBuilder AddGrpcStreamLogger(this ILoggingBuilder builder) {
        // This enables logging configuration, so filters under the provider's "GrpcStream" alias
        // can apply.
        builder.AddConfiguration();
        // TryAddEnumerable skips the registration if it is already present, so calling this twice
        // adds no second provider.
        builder.Services.TryAddEnumerable(
            ServiceDescriptor.Singleton<ILoggerProvider, GrpcStreamLoggerProvider>());
        return builder;
    }
}
