/*
 * gRPC exception carrying status FailedPrecondition together with the given message and an
 * optional inner exception, through CanKingException.
 */
using Grpc.Core;

namespace CanKingService.Exceptions;

public sealed class FailedPreconditionException : CanKingException
{
    public FailedPreconditionException(string message)
        : base(StatusCode.FailedPrecondition, message)
    {
    }

    public FailedPreconditionException(string message, Exception innerException)
        : base(StatusCode.FailedPrecondition, message, innerException)
    {
    }
}
