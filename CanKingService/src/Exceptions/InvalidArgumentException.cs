/*
 * gRPC exception carrying status InvalidArgument together with the given message and an optional
 * inner exception.
 */
using Grpc.Core;

namespace CanKingService.Exceptions;

public sealed class InvalidArgumentException : CanKingException
{
    public InvalidArgumentException(string message)
        : base(StatusCode.InvalidArgument, message)
    {
    }

    public InvalidArgumentException(string message, Exception innerException)
        : base(StatusCode.InvalidArgument, message, innerException)
    {
    }
}
