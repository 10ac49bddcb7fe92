/*
 * gRPC exception carrying status Cancelled together with the given message and an optional inner
 * exception.
 */
using Grpc.Core;

namespace CanKingService.Exceptions;

public sealed class CancelledException : CanKingException
{
    public CancelledException(string message)
        : base(StatusCode.Cancelled, message)
    {
    }

    public CancelledException(string message, Exception innerException)
        : base(StatusCode.Cancelled, message, innerException)
    {
    }
}
