/*
 * Drives a KME50 message logger with start and stop triggers and checks which frame times it logs.
 * It also checks that an `AsyncLock` holds off a task started under an earlier hold. `LogAsync`
 * gives each run its own service host and temporary file, goes through `PreStart`, `OnFrames` and
 * `PostStop`, and waits for the file before it deletes the folder.
 */
using CanKingService.DataFlows.Targets;
using CanKingService.Misc;
using CanKingService.Services;
using Kvaser.CanKing.Protos.Measurement;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using CanFrameFlags = Kvaser.Sdk.Can.CanFrameFlags;
using Frame = CanKingService.Data.Frame;
using static CanKingService.Tests.Service.FrameProcessingTests;

namespace CanKingService.Tests.Service;

[Collection(Device.VirtualBusTests.Name)]
public sealed class LoggerTriggerTests
{
    [Fact]
    public async Task A_message_logger_logs_from_its_start_trigger_through_its_stop_trigger()
    {
        var settings = new MessageLoggerSettings
        {
            StartTriggerSettings = { new TriggerSettings { FrameReceivedTrigger = new FrameReceivedTrigger { FrameId = "0x100" } } },
            StopTriggerSettings =
            {
                new TriggerSettings
                {
                    SignalValueTrigger = new SignalValueTrigger
                    {
                        FrameId = "0x18FEF100", FrameIdType = "extended", SignalQualifiedName = "db.Engine.Speed",
                        Operator = SignalValueTriggerOperator.Gt, SignalValue = 5,
                    },
                },
            },
        };

        // Frame 2 is an extended 0x100 and does not start logging; standard frame 3 does, and it
        // is logged itself. Frame 5 is kept because 5 is not above 5. Frame 6, with speed 6, stops
        // logging and is logged too, while frame 7 is not logged.
        var logged = await LogAsync(settings,
            Can(0x50, timeUs: 1),
            Can(0x100, CanFrameFlags.Ext, timeUs: 2),
            Can(0x100, timeUs: 3),
            Can(0x50, timeUs: 4),
            WithSignal(Can(0x18FEF100, CanFrameFlags.Ext, timeUs: 5), "db.Engine.Speed", 5),
            WithSignal(Can(0x18FEF100, CanFrameFlags.Ext, timeUs: 6), "db.Engine.Speed", 6),
            Can(0x50, timeUs: 7));
        Assert.Equal([3ul, 4, 5, 6], logged);
    }

    [Fact]
    public async Task Start_triggers_joined_by_AND_all_have_to_match_one_frame()
    {
        var settings = new MessageLoggerSettings
        {
            StartTriggersOperator = TriggerOperator.And,
            StartTriggerSettings =
            {
                new TriggerSettings { FrameReceivedTrigger = new FrameReceivedTrigger { FrameId = "0x100" } },
                new TriggerSettings
                {
                    SignalValueTrigger = new SignalValueTrigger { FrameId = "0x100", SignalQualifiedName = "db.Engine.Speed", Operator = SignalValueTriggerOperator.Gt, SignalValue = 5 },
                },
            },
        };

        // Frame 1 matches the id but not speed above 5. Only frame 2 meets both AND-ed triggers,
        // so logging starts there.
        var logged = await LogAsync(settings,
            WithSignal(Can(0x100, timeUs: 1), "db.Engine.Speed", 5),
            WithSignal(Can(0x100, timeUs: 2), "db.Engine.Speed", 6));
        Assert.Equal([2ul], logged);
    }

    [Fact]
    public async Task A_trigger_timer_started_under_the_lock_waits_for_it_once_the_lock_has_changed_hands()
    {
        var triggerTimerLock = new AsyncLock();
        using var go = new ManualResetEventSlim();
        using var entered = new ManualResetEventSlim();
        Task timer;
        // The task is created while the first hold is active, so it inherits that context, but it
        // only asks for the lock after `go` is set.
        using (triggerTimerLock.Lock())
            timer = Task.Run(() => { go.Wait(); using (triggerTimerLock.Lock()) entered.Set(); });
        using (triggerTimerLock.Lock())
        {
            go.Set();
            // During the second hold the task must stay blocked; 200 ms passing without `entered`
            // shows it did not get in.
            Assert.False(entered.Wait(200));
        }
        await timer;
        Assert.True(entered.IsSet);
    }

    /// <summary>
    /// Runs the frames through a KME50 message logger with these triggers and gives the times of
    /// the frames it logged.
    /// </summary>
    private static async Task<ulong[]> LogAsync(MessageLoggerSettings settings, params Frame[] frames)
    {
        using var services = ServiceHost.Create();
        var folder = Directory.CreateTempSubdirectory();
        FileSystemHelper.CurrentCaller = FileAccessCaller.ServiceProcess;
        settings.FileName = Path.Combine(folder.FullName, "log.kme50");
        settings.FileFormat = LogFileFormat.Kme50;
        await using var node = new MessageLoggerNode(services.GetRequiredService<ILoggerFactory>(), services.GetRequiredService<MeasurementManager>(),
            new TargetNodeProperties { BaseNode = new BaseNodeProperties { Identifier = "log", Name = "log" }, MessageLoggerSettings = settings },
            services.GetRequiredService<ITimestampService>());
        try
        {
            node.PreStart();
            // The result is taken from what `OnFrames` returns, which is the frames the logger
            // kept.
            var logged = node.OnFrames(frames).Select(f => f.TimeUs).ToArray();
            node.PostStop();
            // The file is written in the background.
            await EndToEnd.LogTests.WaitForFileAsync(settings.FileName);
            Assert.True(new FileInfo(settings.FileName).Length > 0);
            return logged;
        }
        finally
        {
            folder.Delete(true);
        }
    }
}
