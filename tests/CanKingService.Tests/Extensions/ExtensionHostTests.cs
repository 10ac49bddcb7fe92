/*
 * The native extension host is called directly through unsafe bindings. It is fed a component file
 * written byte by byte: the wasm header followed by a custom section of key=value text. Setup
 * hands the host function pointers to static callbacks. Each callback appends a line to the shared
 * _calls list, which the tests compare with the expected calls in order, and _grant decides
 * whether the entitlement callbacks succeed. Each test gets its own temporary folder, removed on
 * Dispose.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using Kvaser.CanKing.ServiceExtensionsHost;
using Host = Kvaser.CanKing.ServiceExtensionsHost.CkServiceExtensionsHost;

namespace CanKingService.Tests.Extensions;

/// <summary>
/// The native extension host called directly through its bindings, on a component file made here
/// (the wasm magic and one custom section describing the extension).
/// </summary>
public sealed unsafe class ExtensionHostTests : IDisposable
{
    /// <summary>
    /// One key=value entry per line, read by the host as the extension's description,
    /// configuration, entitlement details, frames, signals, filter and blocked id.
    /// </summary>
    private const string Section = """
        name=Demo
        description=Counts frames
        version=1.2.3
        config={"gain":2}
        ean=7330000000001
        tier=Licensed
        prop=seq
        frame=0x100,Speed
        signal=Speed,kmh,0,16,0.5,0,km/h
        filter=0,0,0,0,0
        block=0x200
        """;
    private const HostResult Ok = HostResult.Success;
    /// <summary>
    /// Static, because UnmanagedCallersOnly callbacks must be static methods and cannot reach
    /// instance state.
    /// </summary>
    private static bool _grant;
    private static readonly List<string> _calls = [];
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// The static list survives between tests, so each new instance empties it.
    /// </summary>
    public ExtensionHostTests() => _calls.Clear();

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void Setup_reads_the_custom_section_and_refuses_a_file_that_is_no_component()
    {
        var handle = Setup(Component(Section));
        // A non-negative handle means setup succeeded; a negative one means it was refused.
        Assert.True(handle >= 0);
        void* info = null;
        Assert.Equal(Ok, Host.get_extension_info(handle, &info));
        var data = Host.get_extension_info_data(info);
        Assert.Equal(("Demo", "Counts frames", "1.2.3", "{\"gain\":2}"),
            (Text(data->display_name), Text(data->description), Text(data->version), Text(data->default_config)));
        // The info must be freed through the host once its strings have been read.
        Host.free_extension_info(info);

        void* definitions = null;
        Assert.Equal(Ok, Host.get_frame_definitions(handle, &definitions));
        var list = Host.get_frame_definitions_data(definitions);
        // One frame definition, id 0x100, with one signal.
        Assert.Equal((1u, 0x100u, 1u), (list->items_count, list->items_ptr[0].id, list->items_ptr[0].signals_count));
        Host.free_frame_definitions(definitions);
        Assert.Equal(Ok, Host.destroy(handle));

        var notWasm = Path.Combine(_dir, "text.wasm");
        File.WriteAllText(notWasm, "name=Demo");
        // Without the wasm header, the text file is not a component and setup fails.
        Assert.True(Setup(notWasm) < 0);
    }

    [Fact]
    public void Start_asks_for_the_named_entitlement_and_is_refused_when_it_is_denied()
    {
        var handle = Setup(Component(Section));
        _grant = false;
        Assert.NotEqual(Ok, Host.on_start_measurement(handle));
        // A denied acquire makes the host report an error and refuse the start. The acquire gets
        // the EAN, version and tier from the section.
        Assert.Equal(["acquire 7330000000001 1.2.3 Licensed", "error"], _calls);

        _grant = true;
        _calls.Clear();
        Assert.Equal(Ok, Host.on_start_measurement(handle));
        // Once granted, the host goes on to check the entitlement with the same three values.
        Assert.Equal(["acquire 7330000000001 1.2.3 Licensed", "entitled 7330000000001 1.2.3 Licensed"], _calls);
        Host.destroy(handle);
    }

    [Fact]
    public void Frames_pass_through_with_their_properties_and_signals_and_a_blocked_id_is_blocked()
    {
        var handle = Setup(Component(Section));
        void* subscription = null;
        Assert.Equal(Ok, Host.get_subscription(handle, &subscription));
        // One id filter, matching the single filter entry in the section.
        Assert.Equal(1u, Host.get_subscription_data(subscription)->frames_ptr->id_filters_count);
        Host.free_subscription(subscription);

        var payload = stackalloc byte[] { 0x10, 0x00 };
        var frames = stackalloc ServiceFrame[2];
        for (var i = 0; i < 2; i++)
        {
            frames[i] = new ServiceFrame
            {
                struct_version = Host.SERVICE_FRAME_VERSION, struct_size = 48, protocol = (byte)FrameProtocol.Can, flags = Host.CAN_MSG_STD,
                frame_handle = i, id = i == 0 ? 0x100u : 0x200u, data_ptr = payload, data_len = 2, data_cap = 2,
            };
        }
        var batch = new ServiceFrameBatch { struct_version = Host.SERVICE_FRAMEBATCH_VERSION, struct_size = 24, frames_ptr = frames, frames_count = 2 };
        Assert.Equal(Ok, Host.on_frames(handle, batch));
        // Frame 0, id 0x100, gets property seq set to 1 and signal kmh set to 8. Frame 1, id
        // 0x200, is blocked.
        Assert.Equal(["seq 0 1", "kmh 0 8", "block 1"], _calls);
        Host.destroy(handle);
    }

    private string Component(string section)
    {
        var path = Path.Combine(_dir, "demo.wasm");
        WriteComponent(path, section);
        return path;
    }

    /// <summary>
    /// Writes a component file for the stand-in host: the wasm magic, the <c>ck-standin</c> section and, when
    /// given, a <c>ck-license</c> section.
    /// </summary>
    internal static void WriteComponent(string path, string section, string? licence = null) =>
        File.WriteAllBytes(path, [0, (byte)'a', (byte)'s', (byte)'m', 1, 0, 0, 0,
            .. CustomSection("ck-standin", section), .. licence is null ? [] : CustomSection("ck-license", licence)]);

    private static byte[] CustomSection(string name, string text)
    {
        // A custom section body is the LEB128 length of the name, the name, then the payload as
        // raw UTF-8.
        byte[] body = [.. Leb(name.Length), .. Encoding.UTF8.GetBytes(name), .. Encoding.UTF8.GetBytes(text)];
        // Section id 0 marks a custom section, followed by the body size in LEB128.
        return [0, .. Leb(body.Length), .. body];
    }

    private static IEnumerable<byte> Leb(int value)
    {
        // Unsigned LEB128 puts seven bits in each byte, low bits first, and sets the top bit while
        // more bytes follow. For example, 300 gives 0xAC then 0x02. The do-while writes a single 0
        // for zero.
        do
        {
            var low = (byte)(value & 0x7f);
            value >>= 7;
            yield return value == 0 ? low : (byte)(low | 0x80);
        }
        while (value != 0);
    }

    private int Setup(string path)
    {
        // struct_size tells the host the layout size. The function pointers refer to the static
        // callbacks below.
        var callbacks = new ServiceCallbacks
        {
            struct_version = Host.SERVICE_CALLBACKS_VERSION,
            struct_size = (ushort)sizeof(ServiceCallbacks),
            set_error = &SetError,
            block_frame = &BlockFrame,
            set_frame_num_property = &SetNumProperty,
            set_frame_signal_values = &SetSignalValues,
            acquire_entitlement = &Acquire,
            is_entitled = &IsEntitled,
        };
        // The paths are passed as null-terminated UTF-8. The pointers stay valid only inside the
        // fixed block.
        fixed (byte* file = Encoding.UTF8.GetBytes(path + "\0"))
        fixed (byte* folder = Encoding.UTF8.GetBytes(_dir + "\0"))
        {
            return Host.setup(ExtensionType.DataProcessor, file, folder, callbacks);
        }
    }

    /// <summary>
    /// A null pointer becomes an empty string.
    /// </summary>
    private static string Text(byte* text) => Marshal.PtrToStringUTF8((nint)text) ?? string.Empty;

    private static CallbackResult Record(string call, bool ok = true)
    {
        _calls.Add(call);
        // A refused call reports Fatal to the host.
        return ok ? CallbackResult.Success : CallbackResult.Fatal;
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void SetError(byte* message) => _calls.Add("error");

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static CallbackResult BlockFrame(int frame) => Record($"block {frame}");

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static CallbackResult SetNumProperty(int frame, byte* name, double value) => Record($"{Text(name)} {frame} {value}");

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static CallbackResult SetSignalValues(int frame, FrameSignalValue* values, uint count) =>
        Record($"{Text(values[0].name)} {frame} {values[0].value}");

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static CallbackResult Acquire(byte* ean, byte* version, byte* tier) =>
        Record($"acquire {Text(ean)} {Text(version)} {Text(tier)}", _grant);

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static CallbackResult IsEntitled(byte* ean, byte* version, byte* tier) =>
        Record($"entitled {Text(ean)} {Text(version)} {Text(tier)}", _grant);
}
