/*
 * gRPC exception carrying status AlreadyExists together with the given message and an optional
 * inner exception.
 */
using Grpc.Core;

namespace CanKingService.Exceptions;

public sealed class AlreadyExistsException : CanKingException
{
    public AlreadyExistsException(string message)
        : base(StatusCode.AlreadyExists, message)
    {
    }

    public AlreadyExistsException(string message, Exception innerException)
        : base(StatusCode.AlreadyExists, message, innerException)
    {
    }
}
