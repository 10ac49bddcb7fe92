/*
 * Runs the App service's log and licence calls against the shared test service, through a client
 * on the fixture's channel. The log test changes the service-wide log level and checks which
 * messages reach one subscriber's stream. Because that level is shared, the test restores
 * Information in a finally block so later tests start from it. The licence test uses a freshly
 * drawn product code, so nothing stored by an earlier run can satisfy its checks.
 */
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Kvaser.CanKing.Protos.App;
using Kvaser.CanKing.Protos.Measurement;
using LogLevel = Kvaser.CanKing.Protos.App.LogLevel;

namespace CanKingService.Tests.EndToEnd;

/// <summary>The App service's jobs, called over the socket: the service log stream and licences.</summary>
[Collection(ServiceCollection.Name)]
public sealed class AppTests(ServiceFixture service)
{
    private readonly AppService.AppServiceClient _app = new(service.Channel);

    /// <summary>
    /// Every batch received is appended to seen, including the one that ends the wait, so callers
    /// can also assert on what did not arrive. This relies on Receive returning the batch its
    /// predicate accepted; otherwise First throws.
    /// </summary>
    private static async Task<LogMessage> NextLog(IAsyncStreamReader<LogMessages> stream, List<LogMessage> seen, Func<LogMessage, bool> match)
    {
        var batch = await Streams.Receive(stream, b =>
        {
            seen.AddRange(b.Items);
            return b.Items.Any(match);
        });
        return batch.Items.First(match);
    }

    [Fact]
    public async Task A_log_subscriber_gets_messages_at_or_above_its_level_until_it_unsubscribes()
    {
        var client = ServiceFixture.Client("log-test");
        var measurement = new MeasurementService.MeasurementServiceClient(service.Channel);
        var clearStream = new IdentifierRequest { Identifier = "Stream" };
        await _app.SetLogLevelAsync(new SetLogLevelRequest { Level = LogLevel.Information });
        using var call = _app.SubscribeForLog(new Empty(), client);
        // Waiting for the headers means the subscription exists before the clear-status call, so
        // its log line cannot be sent to nobody.
        await call.ResponseHeadersAsync;
        try
        {
            var seen = new List<LogMessage>();
            await measurement.ClearStatusAsync(clearStream);
            var info = await NextLog(call.ResponseStream, seen, m => m.Message.Contains("Cleared the status"));
            Assert.Equal(LogLevel.Information, info.LogLevel);

            await _app.SetLogLevelAsync(new SetLogLevelRequest { Level = LogLevel.Warning });
            seen.Clear();
            await measurement.ClearStatusAsync(clearStream);
            await _app.ActivateLicenseAsync(new ActivateLicenseRequest { LicenseKey = "KEY", ProductEan = "7330130000000", Version = "1.0" });
            // The Error from the refused licence activation serves as a marker. The clear-status
            // call came before it, so its line would have been collected into seen by then had the
            // Warning level let it through.
            await NextLog(call.ResponseStream, seen, m => m.LogLevel == LogLevel.Error);
            Assert.DoesNotContain(seen, m => m.Message.Contains("Cleared the status"));

            // At Debug gRPC's own per-message lines stay out of the stream, so it goes quiet when idle.
            await _app.SetLogLevelAsync(new SetLogLevelRequest { Level = LogLevel.Debug });
            await measurement.ClearStatusAsync(clearStream);
            await NextLog(call.ResponseStream, seen, m => m.Message.Contains("Cleared the status"));
            // After the Debug-level line arrives, a background reader counts every message for one
            // second. Fewer than 200 passes, which allows a few stray lines but not a steady
            // per-message flood.
            var messagesWhileIdle = 0;
            var reading = Task.Run(async () =>
            {
                while (await call.ResponseStream.MoveNext())
                {
                    Interlocked.Add(ref messagesWhileIdle, call.ResponseStream.Current.Items.Count);
                }
            });
            await Task.Delay(1000);
            Assert.InRange(Volatile.Read(ref messagesWhileIdle), 0, 199);

            // Unsubscribing ends the stream, so MoveNext returns false and the reader finishes.
            // The ten-second wait keeps a stuck stream from hanging the test.
            await _app.UnsubscribeFromLogAsync(new Empty(), client);
            await reading.WaitAsync(TimeSpan.FromSeconds(10));
        }
        finally
        {
            await _app.SetLogLevelAsync(new SetLogLevelRequest { Level = LogLevel.Information });
        }
    }

    [Fact]
    public async Task Licence_jobs_report_failure_against_the_refusing_server_and_store_nothing()
    {
        // A "test" prefix plus a ten-digit random number gives a product code no other run uses.
        // This also names the file the licence store would write for it.
        var ean = "test" + Random.Shared.NextInt64(1_000_000_000, 9_999_999_999);
        var licenceFile = Path.Combine(Licensing.LicenseStore.Directory, ean);

        var activated = await _app.ActivateLicenseAsync(new ActivateLicenseRequest { LicenseKey = "KEY-1234", ProductEan = ean, Version = "1.0" });
        var checkedLicence = await _app.CheckLicenseAsync(new CheckLicenseRequest { ProductEan = ean, Version = "1.0" });
        var deactivated = await _app.DeactivateLicenseAsync(new DeactivateLicenseRequest { ProductEan = ean });
        var licences = await _app.GetLicensesAsync(new Empty());

        Assert.Null(activated.License);
        Assert.Null(checkedLicence.License);
        Assert.False(deactivated.Success);
        Assert.DoesNotContain(licences.Licenses, l => l.ProductEan == ean);
        Assert.False(File.Exists(licenceFile));
    }
}
