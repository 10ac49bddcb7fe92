/*
 * Drives extensions through the running service: installing components and .ckext bundles with the
 * App service, and running them as measurement data processors, as targets, and as a step in a
 * data-analysis session. Each test instance gets its own temporary folder and a random extension
 * name, plus a second name with a "b" suffix; Dispose uninstalls both and deletes their installed
 * and data folders. The helpers build a component file from the Section text, an info JSON, and a
 * gzip tar bundle around the two. InMeasurement installs the component and wraps the body with
 * sources xcan0 and xcan1. Running wraps it with a started measurement, and Received sends a frame
 * on xcan1 and polls the frame history for its copy from a given source.
 */
using System.Formats.Tar;
using System.IO.Compression;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Kvaser.CanKing.Protos.App;
using Kvaser.CanKing.Protos.DataAnalysis;
using Kvaser.CanKing.Protos.Measurement;
using Kvaser.KvlcLib;
using Kvaser.Sdk.LogFile;
using SdkFlags = Kvaser.Sdk.Can.CanFrameFlags;
using SdkFrame = Kvaser.Sdk.Can.CanFrame;

namespace CanKingService.Tests.EndToEnd;

/// <summary>
/// Extensions through the running service: installed from components and bundles made here, run as
/// measurement nodes and analysis steps on the stand-in extension host.
/// </summary>
[Collection(ServiceCollection.Name)]
public sealed class ExtensionTests(ServiceFixture service) : IDisposable
{
    /// <summary>
    /// Key-value text handed to WriteComponent to describe the component. The tests read it back as
    /// display name Counter, version 1.0.0, configuration {"gain":2}, frame property seq, frame
    /// 0x100 named Speed, and a signal kmh whose 0.5 scale turns raw 0x10 (16) into 8.
    /// </summary>
    private const string Section = """
        name=Counter
        description=Counts frames
        version=1.0.0
        config={"gain":2}
        prop=seq
        frame=0x100,Speed
        signal=Speed,kmh,0,16,0.5,0,km/h
        filter=0,0,0,0,0
        """;
    /// <summary>
    /// The service keeps its data in this folder under the cleanup root. Installed extensions land
    /// in its extensions subfolder, which the tests check and Dispose cleans.
    /// </summary>
    private static readonly string DataFolder = Path.Combine(DataFolderCleanup.Root, "CanKing");
    private static readonly string Installed = Path.Combine(DataFolder, "extensions");
    private readonly AppService.AppServiceClient _app = new(service.Channel);
    private readonly MeasurementService.MeasurementServiceClient _measurement = new(service.Channel);
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// Eight hex characters of a fresh GUID keep this instance's extension names apart from any
    /// other test's installs.
    /// </summary>
    private readonly string _name = "ext" + Guid.NewGuid().ToString("N")[..8];

    public void Dispose()
    {
        foreach (var name in new[] { _name, _name + "b" })
        {
            // Uninstalling a name that is not installed only reports Success false, so both names
            // can be tried unconditionally.
            _app.UninstallExtension(new UninstallExtensionRequest { Name = name });
            // Folders are deleted as well, because the licence test writes an installed folder by
            // hand without installing it.
            foreach (var folder in new[] { Path.Combine(Installed, name), Path.Combine(DataFolder, "extension-data", name) })
            {
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
            }
        }
        Directory.Delete(_dir, true);
    }

    [Fact]
    public async Task A_component_installs_is_listed_and_uninstalls()
    {
        // Data carries the configuration string from the component's section.
        var info = await _app.InstallExtensionAsync(new InstallExtensionRequest { Path = Component(_name, Section) });
        Assert.Equal((_name, "Counter", "1.0.0", "{\"gain\":2}"), (info.Name, info.DisplayName, info.Version, info.Data));

        var listed = (await _app.GetExtensionsAsync(new Empty())).Extensions.Single(e => e.Name == _name);
        // A bare component is listed but not verified.
        Assert.Equal(("Counts frames", false), (listed.Description, listed.IsVerified));
        Assert.True(Directory.Exists(Path.Combine(Installed, _name)));

        Assert.True((await _app.UninstallExtensionAsync(new UninstallExtensionRequest { Name = _name })).Success);
        Assert.DoesNotContain((await _app.GetExtensionsAsync(new Empty())).Extensions, e => e.Name == _name);
        Assert.False(Directory.Exists(Path.Combine(Installed, _name)));
        // A second uninstall reports failure rather than throwing.
        Assert.False((await _app.UninstallExtensionAsync(new UninstallExtensionRequest { Name = _name })).Success);
    }

    [Fact]
    public async Task An_unsigned_bundle_installs_as_Free_but_not_as_Licensed_nor_with_a_licence_manifest_that_disagrees()
    {
        // An unsigned bundle that declares the Free tier is accepted and stays unverified.
        var free = await _app.InstallExtensionAsync(new InstallExtensionRequest { Path = Bundle(_name, "Free", Component(_name, Section)) });
        Assert.Equal((_name, "Free", false), (free.Name, free.DistributionTier, free.IsVerified));

        // Two bundles under the b name must both be refused: one declares Licensed without a
        // signature, and one declares Free while its component carries a licence manifest that
        // claims Licensed.
        var licensed = Bundle(_name + "b", "Licensed", Component(_name + "b", Section));
        var tampered = Bundle(_name + "b", "Free", Component(_name + "b", Section, """{"ean":"7330000000002","distributionTier":"Licensed"}"""));
        foreach (var bundle in new[] { licensed, tampered })
        {
            var refused = await Assert.ThrowsAsync<RpcException>(() => _app.InstallExtensionAsync(new InstallExtensionRequest { Path = bundle }).ResponseAsync);
            Assert.Equal(StatusCode.FailedPrecondition, refused.StatusCode);
        }
        // Only the Free install remains, so neither refused bundle left an extension behind.
        Assert.Equal([_name], (await _app.GetExtensionsAsync(new Empty())).Extensions.Select(e => e.Name).Where(n => n.StartsWith(_name)));
    }

    [Fact]
    public async Task A_data_processor_extension_passes_frames_with_its_properties_and_definitions_and_answers_commands()
    {
        await InMeasurement(async () =>
        {
            // Placed after xcan0, so the processor sees what that source receives.
            await _measurement.AddDataProcessorAsync(new AddOrUpdateDataProcessorRequest
            {
                DataProcessor = new DataProcessorNodeProperties { BaseNode = Node("xproc"), ExtensionSettings = Settings() },
                PreviousNode = "xcan0",
            });
            try
            {
                var names = await _measurement.GetAvailableFramePropertyNamesAsync(new Empty());
                // Property names are grouped by the extension's display name.
                Assert.Equal(["seq"], names.FramePropertyNamesByNodeType["Counter"].Names);
                var definition = (await _measurement.GetFrameDefinitionsAsync(new IdentifierRequest { Identifier = "xproc" })).Items.Single();
                Assert.Equal((0x100, "Speed", "kmh"), (definition.Id, definition.MessageName, definition.Signals.Single().Name));
                // Commands are already answered before the measurement starts.
                Assert.Equal("hello", await Command("xproc", "echo", "hello"));

                await Running(async () =>
                {
                    // With no configuration in the node settings, the component's own {"gain":2}
                    // applies.
                    Assert.Equal("{\"gain\":2}", await Command("xproc", "get-config"));
                    // The frame is sent on xcan1 and looked up as received on xcan0, the other
                    // channel on the same bus.
                    var frame = await Received("xcan0", 0x100, [0x10, 0x00]);
                    // seq is 1 for the first frame passed, and kmh decodes raw 16 at scale 0.5 to
                    // 8.
                    Assert.Equal(1, frame.Properties["seq"].DoubleValue);
                    Assert.Equal(8, frame.SignalValues.Single(v => v.Name == "kmh").DoubleValue);
                });
            }
            finally
            {
                await _measurement.DeleteDataProcessorAsync(new IdentifierRequest { Identifier = "xproc" });
            }
        });
    }

    [Fact]
    public async Task A_target_extension_gets_its_configuration_and_the_frames_and_answers_commands()
    {
        await InMeasurement(async () =>
        {
            // The node's configuration {"gain":5} replaces the component's default, as get-config
            // shows once the measurement is running.
            await _measurement.AddTargetAsync(new AddOrUpdateTargetRequest
            {
                Target = new TargetNodeProperties { BaseNode = Node("xtarget"), ExtensionSettings = Settings("{\"gain\":5}") },
            });
            try
            {
                var names = await _measurement.GetAvailableFramePropertyNamesAsync(new Empty());
                Assert.Equal(["seq"], names.FramePropertyNamesByNodeType["Counter"].Names);

                await Running(async () =>
                {
                    Assert.Equal("{\"gain\":5}", await Command("xtarget", "get-config"));
                    await Received("xcan0", 0x100, [0x10, 0x00]);
                    // The target takes frames asynchronously, so its seen command is polled until
                    // it answers 1.
                    await Until(async () => await Command("xtarget", "seen") == "1");
                });
            }
            finally
            {
                await _measurement.DeleteTargetAsync(new IdentifierRequest { Identifier = "xtarget" });
            }
        });
    }

    [Fact]
    public async Task An_extension_step_in_an_analysis_session_names_decodes_and_passes_the_logged_frames()
    {
        // The analysis step refers to the extension by name, so the extension is installed first;
        // Dispose removes it afterwards.
        await _app.InstallExtensionAsync(new InstallExtensionRequest { Path = Component(_name, Section) });
        var analysis = new DataAnalysisService.DataAnalysisServiceClient(service.Channel);
        var sessionId = (await analysis.OpenAnalysisSessionAsync(new OpenAnalysisSessionRequest { LogFile = LogFile() })).SessionId;
        try
        {
            var processing = await analysis.SetAnalysisProcessingAsync(new SetAnalysisProcessingRequest
            {
                SessionId = sessionId,
                Steps = { new AnalysisProcessingStep { ExtensionSettings = Settings() } },
            });
            Assert.Empty(processing.StepErrors);
            Assert.Equal("Speed", processing.FrameDefinitions.Single().MessageName);
            // Property names are keyed by display name here too.
            Assert.Equal(["seq"], processing.FramePropertyNamesByExtension["Counter"].Names);

            // MaxCount 10 is enough to cover the three logged frames.
            using var call = analysis.GetAnalysisFramesAfterTimestamp(new GetAnalysisFramesAfterTimestampRequest { SessionId = sessionId, MaxCount = 10 });
            var frames = (await call.ResponseStream.ReadAllAsync().ToListAsync()).SelectMany(f => f.Items).ToList();
            // seq counts 1, 2, 3 in log order, and each first data byte i scales by 0.5 to 0, 0.5
            // and 1.0.
            Assert.Equal([1.0, 2.0, 3.0], frames.Select(f => f.Properties["seq"].DoubleValue));
            Assert.Equal([0.0, 0.5, 1.0], frames.Select(f => f.SignalValues.Single().DoubleValue));
        }
        finally
        {
            await analysis.CloseAnalysisSessionAsync(new CloseAnalysisSessionRequest { SessionId = sessionId });
        }
    }

    [Fact]
    public async Task A_Licensed_extension_without_a_valid_licence_neither_loads_nor_starts()
    {
        // Guards the premise: no licence for this ean is present.
        const string ean = "7330000000003";
        Assert.DoesNotContain((await _app.GetLicensesAsync(new Empty())).Licenses, l => l.ProductEan == ean);
        // Laid out as an install of a signed Licensed bundle leaves it; this one's signature does not verify.
        var licensed = Path.Combine(Installed, _name + "b");
        Directory.CreateDirectory(licensed);
        // Copies the component and its info straight into the installed layout, bypassing
        // InstallExtension.
        File.Copy(Component(_name + "b", Section), Path.Combine(licensed, _name + "b.wasm"));
        File.Copy(Info(_name + "b", "Licensed", ean), Path.Combine(licensed, "ck-ext-info.json"));

        // Installed as Free, its component asks for a Licensed entitlement when it starts.
        await InMeasurement(async () =>
        {
            await _measurement.AddDataProcessorAsync(new AddOrUpdateDataProcessorRequest
            {
                DataProcessor = new DataProcessorNodeProperties { BaseNode = Node("xlic"), ExtensionSettings = new ServiceExtensionSettings { ExtensionName = _name + "b" } },
                PreviousNode = "xcan0",
            });
            // xproc uses the main name, which InMeasurement installs from a section that adds a
            // Licensed tier and the same ean. It follows xlic in the chain.
            await _measurement.AddDataProcessorAsync(new AddOrUpdateDataProcessorRequest
            {
                DataProcessor = new DataProcessorNodeProperties { BaseNode = Node("xproc"), ExtensionSettings = Settings() },
                PreviousNode = "xlic",
            });
            try
            {
                // A node whose extension fails to load still answers, but with Success false and a
                // message naming the extension, instead of an RPC error.
                var notLoaded = await _measurement.RunExtensionCommandAsync(new RunExtensionCommandRequest { ExtensionNodeId = "xlic", CommandId = "echo" });
                Assert.Equal((false, $"Could not load the extension {_name}b."), (notLoaded.Success, notLoaded.Value));
                // Before the start, the Licensed-tier xproc still loads and answers.
                Assert.Equal("hello", await Command("xproc", "echo", "hello"));

                await Running(async () =>
                {
                    var frame = await Received("xcan0", 0x100, [0x10, 0x00]);
                    // The frame arrives without any properties from either extension.
                    Assert.Empty(frame.Properties);
                    // Starting made xproc ask for its entitlement; with no licence, its commands
                    // now fail.
                    var refused = await _measurement.RunExtensionCommandAsync(new RunExtensionCommandRequest { ExtensionNodeId = "xproc", CommandId = "echo" });
                    Assert.False(refused.Success);
                });
            }
            finally
            {
                // The nodes are deleted in reverse order of adding, so the later node in the chain
                // goes first.
                await _measurement.DeleteDataProcessorAsync(new IdentifierRequest { Identifier = "xproc" });
                await _measurement.DeleteDataProcessorAsync(new IdentifierRequest { Identifier = "xlic" });
            }
        }, Section + $"\nean={ean}\ntier=Licensed");
    }

    /// <summary>Three frames 0x100 with speeds 0, 1 and 2 in a KME50 file.</summary>
    private string LogFile()
    {
        var path = Path.Combine(_dir, "speed.kme50");
        // Writes through kvlclib's KME50 writer; a null writer fails the test with the library's
        // error text.
        using var writer = LogFileWriter.TryCreate(path, Kvlclib.FileFormat.KME50, out var error);
        Assert.True(writer is not null, error);
        for (byte i = 0; i < 3; i++)
        {
            // Each frame has id 0x100 and data [i, 0], so the decoded signal is i times 0.5.
            Assert.True(writer.FeedAndConvert(new SdkFrame(0, 0x100, [i, 0], 2, 2, SdkFlags.Std, (i + 1) * 0.1).ToLogMsg(0), out error), error);
        }
        return path;
    }

    private ServiceExtensionSettings Settings(string? configuration = null)
    {
        // Configuration stays unset when null, so the component's own configuration applies.
        var settings = new ServiceExtensionSettings { ExtensionName = _name };
        if (configuration is not null)
        {
            settings.Configuration = configuration;
        }
        return settings;
    }

    /// <summary>Installs the component and adds two channel sources on one bus around <paramref name="body"/>.</summary>
    private async Task InMeasurement(Func<Task> body, string section = Section)
    {
        // The component is installed under this instance's name for every measurement test;
        // Dispose uninstalls it.
        await _app.InstallExtensionAsync(new InstallExtensionRequest { Path = Component(_name, section) });
        await _measurement.AddSourceAsync(new AddOrUpdateSourceRequest { Source = Service.ServiceHost.CanChannel("xcan0", 0) });
        await _measurement.AddSourceAsync(new AddOrUpdateSourceRequest { Source = Service.ServiceHost.CanChannel("xcan1", 1) });
        try
        {
            await body();
        }
        finally
        {
            // The sources are removed even when the body fails, so the next test can add xcan0 and
            // xcan1 again.
            await _measurement.DeleteSourceAsync(new IdentifierRequest { Identifier = "xcan0" });
            await _measurement.DeleteSourceAsync(new IdentifierRequest { Identifier = "xcan1" });
        }
    }

    private async Task Running(Func<Task> body)
    {
        await _measurement.StartMeasurementAsync(new Empty());
        try
        {
            await body();
        }
        finally
        {
            // Stopped in finally, so a failed assertion cannot leave the measurement running for
            // later tests.
            await _measurement.StopMeasurementAsync(new Empty());
        }
    }

    private async Task<string> Command(string node, string command, string args = "")
    {
        var response = await _measurement.RunExtensionCommandAsync(new RunExtensionCommandRequest { ExtensionNodeId = node, CommandId = command, CommandArgs = args });
        // A failed command fails the test with the returned value as the message, because an
        // unsuccessful command puts its text there.
        Assert.True(response.Success, response.Value);
        return response.Value;
    }

    private static async Task Until(Func<Task<bool>> condition)
    {
        // Polls every 50 ms for up to about 5 s. The deadline is checked only after a false
        // result, so a late true still passes.
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (!await condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "Timed out.");
            await Task.Delay(50);
        }
    }

    private async Task<Kvaser.CanKing.Protos.Frame.Frame> Received(string sourceId, int id, uint[] data)
    {
        await _measurement.SendMessageAsync(new SendMessageRequest
        {
            ChannelIdentifier = "xcan1",
            Frame = RunTests.CanFrame(id, data),
        });
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (true)
        {
            // TimestampUs ulong.MaxValue asks for the newest history, up to 100 frames, read again
            // from scratch on each poll.
            using var call = _measurement.GetDataFramesBeforeTimestamp(new GetDataFramesBeforeTimestampRequest { TimestampUs = ulong.MaxValue, MaxCount = 100 });
            await foreach (var frames in call.ResponseStream.ReadAllAsync())
            {
                // Matches on source and id only, not on data.
                if (frames.Items.FirstOrDefault(f => f.SourceId == sourceId && f.Id == id) is { } frame)
                {
                    return frame;
                }
            }
            // After 5 s without a match, fails with the id in hex and the source.
            Assert.True(DateTime.UtcNow < deadline, $"No frame {id:x} from {sourceId}.");
            await Task.Delay(50);
        }
    }

    private static BaseNodeProperties Node(string id) => new() { Identifier = id, Name = id };

    private string Component(string name, string section, string? licence = null)
    {
        var path = Path.Combine(_dir, name + ".wasm");
        // ExtensionHostTests writes the component file from the section, with an optional licence
        // manifest JSON.
        Extensions.ExtensionHostTests.WriteComponent(path, section, licence);
        return path;
    }

    private string Info(string name, string tier, string ean = "")
    {
        // Every call writes the same ck-ext-info.json in the temp folder, so callers must use it
        // before the next call overwrites it.
        var info = Path.Combine(_dir, "ck-ext-info.json");
        // The $$ raw string keeps single braces as literal JSON and interpolates only the
        // doubled-brace name, ean and tier.
        File.WriteAllText(info, $$"""{"name":"{{name}}","displayName":"Counter","description":"","version":"1.0.0","author":"","extensionType":"DataProcessor","data":"{}","ean":"{{ean}}","distributionTier":"{{tier}}"}""");
        return info;
    }

    private string Bundle(string name, string tier, string component)
    {
        var info = Info(name, tier);
        // The name includes the tier, so bundles built for the same name with different tiers do
        // not overwrite each other.
        var path = Path.Combine(_dir, name + "-" + tier + ".ckext");
        // A .ckext bundle is a gzip-compressed tar holding the component under its file name and
        // the info as ck-ext-info.json. The nested using blocks close the tar before the gzip
        // stream and the file, so the archive is complete before it is installed.
        using (var file = File.Create(path))
        using (var gzip = new GZipStream(file, CompressionMode.Compress))
        using (var tar = new TarWriter(gzip))
        {
            tar.WriteEntry(component, Path.GetFileName(component));
            tar.WriteEntry(info, "ck-ext-info.json");
        }
        return path;
    }
}
