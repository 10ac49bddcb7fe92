/*
 * Base for the service's gRPC errors, packing a status code, message and optional inner exception
 * into the RpcException status.
 */
using Grpc.Core;

namespace CanKingService.Exceptions;

public class CanKingException : RpcException
{
    public CanKingException(StatusCode statusCode, string message)
        : base(new Status(statusCode, message))
    {
    }

    public CanKingException(StatusCode statusCode, string message, Exception innerException)
        : base(new Status(statusCode, message, innerException))
    {
    }
}
