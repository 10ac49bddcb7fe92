/*
 * gRPC exception carrying status PermissionDenied together with the given message and an optional
 * inner exception.
 */
using Grpc.Core;

namespace CanKingService.Exceptions;

public sealed class PermissionDeniedException : CanKingException
{
    public PermissionDeniedException(string message)
        : base(StatusCode.PermissionDenied, message)
    {
    }

    public PermissionDeniedException(string message, Exception innerException)
        : base(StatusCode.PermissionDenied, message, innerException)
    {
    }
}
