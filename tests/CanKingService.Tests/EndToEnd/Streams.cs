using Grpc.Core;

namespace CanKingService.Tests.EndToEnd;

/// <summary>Reading the service's response streams with a time limit.</summary>
internal static class Streams
{
    /// <summary>The next item of a stream, running <paramref name="poke"/> while it is silent.</summary>
    public static async Task<T> Next<T>(IAsyncStreamReader<T> stream, Func<Task>? poke, CancellationToken cancellationToken)
    {
        var next = stream.MoveNext(cancellationToken);
        while (poke is not null && !next.IsCompleted)
        {
            await poke();
            await Task.WhenAny(next, Task.Delay(50));
        }
        Assert.True(await next);
        return stream.Current;
    }

    /// <summary>Reads until an item passes <paramref name="match"/>, calling <paramref name="poke"/> while the stream is silent.</summary>
    public static async Task<T> Receive<T>(IAsyncStreamReader<T> stream, Func<T, bool> match, Func<Task>? poke = null)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        while (true)
        {
            var item = await Next(stream, poke, timeout.Token);
            if (match(item))
            {
                return item;
            }
        }
    }

    /// <summary>Reads what was already under way until the server ends the stream.</summary>
    public static async Task Ends<T>(IAsyncStreamReader<T> stream)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        while (await stream.MoveNext(timeout.Token))
        {
        }
    }
}
