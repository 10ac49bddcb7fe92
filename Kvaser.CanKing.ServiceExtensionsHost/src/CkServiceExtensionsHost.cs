/*
 * Declares the managed side of a native extension host: enums, flag constants, P/Invoke entry
 * points into the ck_service_extensions_host library, and structs whose field order mirrors the
 * native layouts. setup takes an extension type, two path strings and a ServiceCallbacks table and
 * returns an int handle. The get_ query calls, the on_ calls and destroy all take that handle.
 * Each query takes three steps: a get_ call writes an opaque handle through a void** argument, the
 * matching _data call turns that handle into a struct pointer, and the matching free_ call
 * releases it. Events go in through the on_ calls, and the native side calls back through the
 * function pointers in ServiceCallbacks.
 */
using System.Runtime.InteropServices;

namespace Kvaser.CanKing.ServiceExtensionsHost;

/// <summary>
/// Status codes returned by most entry points. The int backing matches the native int return, and
/// Success is 0.
/// </summary>
public enum HostResult : int
{
    Success = 0,
    InvalidHandle = 1,
    BufferTooSmall = 2,
    NullPointer = 3,
    InvalidUtf8 = 4,
    IncompatibleStruct = 5,
    InternalError = 255
}

/// <summary>
/// The byte backing lets a value be cast to and from the byte protocol fields. Unknown and None
/// share 0, and Can and Sae share 1, so those pairs compare equal and ToString may print either
/// name.
/// </summary>
public enum FrameProtocol : byte
{
    Unknown = 0,
    None = 0,
    Can = 1,
    Sae = 1,
    Canfd = 2,
    Lin = 3
}

/// <summary>
/// Byte-backed so a value casts directly into the byte direction fields of ServiceFrame and
/// FrameIdFilter.
/// </summary>
public enum FrameDirection : byte
{
    Rx = 0,
    Tx = 1
}

/// <summary>
/// Status that a callback returns to the native side, int-backed to match the Cdecl int return of
/// the function pointers in ServiceCallbacks.
/// </summary>
public enum CallbackResult : int
{
    Success = 0,
    Unsupported = 1,
    Fatal = 2
}

/// <summary>
/// Passed to setup by value as a 32-bit unsigned value.
/// </summary>
public enum ExtensionType : uint
{
    DataProcessor = 0,
    Node = 1,
    Analysis = 2,
    Automatic = 3
}

public static unsafe class CkServiceExtensionsHost
{
    /// <summary>
    /// Bit flags for ServiceFrame.flags. The FD bits sit in the upper half: 65536 is 0x10000,
    /// 131072 is 0x20000 and 262144 is 0x40000.
    /// </summary>
    public const uint CAN_MSG_RTR = 1;
    public const uint CAN_MSG_STD = 2;
    public const uint CAN_MSG_EXT = 4;
    public const uint CAN_FDMSG_FDF = 65536;
    public const uint CAN_FDMSG_BRS = 131072;
    public const uint CAN_FDMSG_ESI = 262144;
    public const uint CAN_MSG_ERROR_FRAME = 32;
    public const uint CAN_MSGERR_STUFF = 2048;
    public const uint CAN_MSGERR_FORM = 4096;
    public const uint CAN_MSGERR_CRC = 8192;
    /// <summary>
    /// CAN_MSGERR_OVERRUN (0x600) and CAN_MSGERR_BIT (0xC000) each span two bits. For flags 0x200,
    /// (flags &amp; CAN_MSGERR_OVERRUN) != 0 is true but (flags &amp; CAN_MSGERR_OVERRUN) ==
    /// CAN_MSGERR_OVERRUN is false, so pick the test deliberately.
    /// </summary>
    public const uint CAN_MSGERR_OVERRUN = 1536;
    public const uint CAN_MSGERR_BIT = 49152;
    /// <summary>
    /// The LIN flags reuse low bits that the CAN flags also use: LIN_WAKEUP_FRAME 4 equals
    /// CAN_MSG_EXT, and LIN_PARITY_ERROR 32 equals CAN_MSG_ERROR_FRAME. Read flags only after
    /// checking the frame's protocol byte.
    /// </summary>
    public const uint LIN_WAKEUP_FRAME = 4;
    public const uint LIN_NODATA = 8;
    public const uint LIN_CSUM_ERROR = 16;
    public const uint LIN_PARITY_ERROR = 32;
    public const uint LIN_SYNCH_ERROR = 64;
    public const uint LIN_BIT_ERROR = 128;
    public const uint LIN_UPDATE_FRAME = 268435456;
    public const uint LIN_CLEAR_FRAME = 536870912;
    /// <summary>
    /// Values for the struct_version header fields of ServiceFrame, ServiceFrameBatch,
    /// ServiceCallbacks and CankingSetupInfo. Each of these structs also carries struct_size next
    /// to its version.
    /// </summary>
    public const ushort SERVICE_FRAME_VERSION = 1;
    public const ushort SERVICE_FRAMEBATCH_VERSION = 1;
    public const ushort SERVICE_CALLBACKS_VERSION = 1;
    public const ushort CANKING_SETUPINFO_VERSION = 1;
    /// <summary>
    /// Values for SignalDefinition.conversion_kind, which is a byte field.
    /// </summary>
    public const byte CONVERSION_KIND_NONE = 0;
    public const byte CONVERSION_KIND_LINEAR = 1;
    public const byte CONVERSION_KIND_STATE = 2;
    /// <summary>
    /// Bare library name. The runtime's native library probing adds the platform prefix and
    /// extension when it loads it.
    /// </summary>
    private const string __DllName = "ck_service_extensions_host";
    /// <summary>
    /// The path arguments have no length parameter, so they must be terminated byte strings;
    /// HostResult has an InvalidUtf8 code for bad text. ServiceCallbacks is copied by value, and
    /// setup returns the int handle itself rather than a HostResult.
    /// </summary>
    [DllImport(__DllName, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int setup(ExtensionType extension_type, byte* wasm_component_path, byte* wasm_temp_folder, ServiceCallbacks service_callbacks);

    /// <summary>
    /// Takes the int handle that setup returned.
    /// </summary>
    [DllImport(__DllName, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern HostResult destroy(int handle);

    /// <summary>
    /// The info pointer from get_extension_info_data belongs to the info handle. Copy its strings,
    /// for example into ExtensionInformation, before calling free_extension_info.
    /// </summary>
    [DllImport(__DllName, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern HostResult get_extension_info(int handle, void** out_info_handle);

    [DllImport(__DllName, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern ExtensionInfo* get_extension_info_data(void* info_handle);

    [DllImport(__DllName, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern void free_extension_info(void* info_handle);

    [DllImport(__DllName, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern HostResult get_frame_property_names(int handle, void** out_names_handle);

    [DllImport(__DllName, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern StringList* get_frame_property_names_data(void* names_handle);

    [DllImport(__DllName, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern void free_frame_property_names(void* names_handle);

    [DllImport(__DllName, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern HostResult get_frame_definitions(int handle, void** out_definitions_handle);

    [DllImport(__DllName, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern FrameDefinitionList* get_frame_definitions_data(void* definitions_handle);

    [DllImport(__DllName, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern void free_frame_definitions(void* definitions_handle);

    /// <summary>
    /// command_id and command_args are terminated byte strings. The outcome comes back as a result
    /// handle that is read through get_command_result_data and released with free_command_result.
    /// </summary>
    [DllImport(__DllName, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern HostResult on_command(int handle, byte* command_id, byte* command_args, void** out_result_handle);

    [DllImport(__DllName, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern CommandResult* get_command_result_data(void* result_handle);

    [DllImport(__DllName, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern void free_command_result(void* result_handle);

    [DllImport(__DllName, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern HostResult on_config_change(int handle, byte* config);

    /// <summary>
    /// CankingSetupInfo is passed by value, but its channel and signal arrays are only pointers, so
    /// that memory must stay valid for the whole call.
    /// </summary>
    [DllImport(__DllName, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern HostResult on_setup_change(int handle, CankingSetupInfo setup);

    [DllImport(__DllName, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern HostResult on_start_measurement(int handle);

    [DllImport(__DllName, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern HostResult on_stop_measurement(int handle);

    [DllImport(__DllName, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern HostResult get_subscription(int handle, void** out_subscription_handle);

    [DllImport(__DllName, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern DataSubscription* get_subscription_data(void* subscription_handle);

    [DllImport(__DllName, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern void free_subscription(void* subscription_handle);

    /// <summary>
    /// The batch goes by value, but its frames and each frame's data_ptr point to caller memory
    /// that must stay fixed during the call.
    /// </summary>
    [DllImport(__DllName, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern HostResult on_frames(int handle, ServiceFrameBatch frames);

    /// <summary>
    /// signals points to signal_count consecutive SignalValue entries.
    /// </summary>
    [DllImport(__DllName, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern HostResult on_signals(int handle, SignalValue* signals, uint signal_count);

    /// <summary>
    /// Delegate forms of the ServiceCallbacks function pointers, with the same parameter order. A
    /// delegate turned into a native pointer must stay referenced as long as native code can call
    /// it, or the garbage collector may free it.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public unsafe delegate CallbackResult AcquireEntitlementDelegate(byte* eanPtr, byte* versionPtr, byte* distributionTierPtr);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate CallbackResult BlockFrameDelegate(int frameHandle);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public unsafe delegate CallbackResult IsEntitledDelegate(byte* eanPtr, byte* versionPtr, byte* distributionTierPtr);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public unsafe delegate void LogDelegate(byte* messagePtr, int severity);

    /// <summary>
    /// framesPtr points to framesCount consecutive ServiceFrame values.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public unsafe delegate CallbackResult QueueOutFramesDelegate(int channelNumber, ServiceFrame* framesPtr, uint framesCount, uint separationTimeMs, uint firstFrameTimeMs);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public unsafe delegate CallbackResult SendFrameDelegate(int channelHandle, ServiceFrame* framePtr);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public unsafe delegate void SetErrorDelegate(byte* messagePtr);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public unsafe delegate CallbackResult SetFrameNumPropertyDelegate(int frameHandle, byte* propertyNamePtr, double propertyValue);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public unsafe delegate CallbackResult SetFrameSignalValuesDelegate(int frameHandle, FrameSignalValue* valuesPtr, uint valuesCount);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public unsafe delegate CallbackResult SetFrameTxtPropertyDelegate(int frameHandle, byte* propertyNamePtr, byte* propertyValuePtr);
}

/// <summary>
/// The seven reserved bytes fill out offset 8 so that value_ptr starts on an 8-byte boundary,
/// matching the native padding.
/// </summary>
public unsafe struct CommandResult
{
    public byte is_error;
    public fixed byte _reserved[7];
    public byte* value_ptr;
}

/// <summary>
/// signals_ptr holds signals_count int entries, the same type as signal_handle in SignalInfo and
/// SignalValue.
/// </summary>
public unsafe struct DataSubscription
{
    public FramesSubscription* frames_ptr;
    public int* signals_ptr;
    public uint signals_count;
    public uint _reserved;
}

public unsafe struct EnumEntry
{
    public byte* name;
    public double value;
}

public unsafe struct ExtensionInfo
{
    public byte* display_name;
    public byte* description;
    public byte* version;
    public byte* author;
    public byte* default_config;
}

/// <summary>
/// Boolean-like fields are bytes, because bool is not blittable. On a 64-bit process, id sits at
/// offset 16 and is_extended_id at 20, and the three reserved bytes align signals_ptr to offset 24.
/// </summary>
public unsafe struct FrameDefinition
{
    public byte* name;
    public byte* comment;
    public uint id;
    public byte is_extended_id;
    public fixed byte _reserved0[3];
    public SignalDefinition* signals_ptr;
    public uint signals_count;
    public byte is_can_fd;
    public byte is_can_fd_with_brs;
    public byte has_data_length;
    public byte _reserved1;
    public uint data_length;
}

public unsafe struct FrameDefinitionList
{
    public FrameDefinition* items_ptr;
    public uint items_count;
    public uint _reserved;
}

/// <summary>
/// protocol and direction hold FrameProtocol and FrameDirection values stored as bytes.
/// </summary>
public struct FrameIdFilter
{
    public byte protocol;
    public byte is_extended_id;
    public byte direction;
    public byte _reserved;
    public uint code;
    public uint mask;
}

public unsafe struct FrameSignalValue
{
    public byte* name;
    public double value;
}

public unsafe struct FramesSubscription
{
    public byte include_error_frames;
    public fixed byte _reserved[7];
    public FrameIdFilter* id_filters_ptr;
    public uint id_filters_count;
    public uint _reserved2;
}

/// <summary>
/// Field order is the native table order, so reordering these members breaks every callback. Fill
/// struct_version with SERVICE_CALLBACKS_VERSION and struct_size with sizeof(ServiceCallbacks).
/// </summary>
public unsafe struct ServiceCallbacks
{
    public ushort struct_version;
    public ushort struct_size;
    public delegate* unmanaged[Cdecl]<byte*, void> set_error;
    public delegate* unmanaged[Cdecl]<byte*, int, void> log;
    public delegate* unmanaged[Cdecl]<int, CallbackResult> block_frame;
    public delegate* unmanaged[Cdecl]<int, byte*, byte*, CallbackResult> set_frame_txt_property;
    public delegate* unmanaged[Cdecl]<int, byte*, double, CallbackResult> set_frame_num_property;
    public delegate* unmanaged[Cdecl]<int, FrameSignalValue*, uint, CallbackResult> set_frame_signal_values;
    public delegate* unmanaged[Cdecl]<int, ServiceFrame*, CallbackResult> send_frame;
    public delegate* unmanaged[Cdecl]<int, ServiceFrame*, uint, uint, uint, CallbackResult> queue_out_frames;
    public delegate* unmanaged[Cdecl]<byte*, byte*, byte*, CallbackResult> acquire_entitlement;
    public delegate* unmanaged[Cdecl]<byte*, byte*, byte*, CallbackResult> is_entitled;
}

/// <summary>
/// On a 64-bit process the fields pack with no hidden gaps: the header ends at 12, frame_handle
/// fills up to 16, time_us is at 16, data_ptr is at 32, and the struct is 48 bytes. data_ptr has no
/// length of its own; data_len and data_cap carry its counts.
/// </summary>
public unsafe struct ServiceFrame
{
    public ushort struct_version;
    public ushort struct_size;
    public byte protocol;
    public byte direction;
    public ushort _reserved0;
    public uint flags;
    public int frame_handle;
    public ulong time_us;
    public uint id;
    public int channel_number;
    public byte* data_ptr;
    public ushort data_len;
    public ushort data_cap;
    public uint _reserved1;
}

/// <summary>
/// frames_ptr points to frames_count consecutive ServiceFrame values, each with its own version and
/// size header.
/// </summary>
public unsafe struct ServiceFrameBatch
{
    public ushort struct_version;
    public ushort struct_size;
    public ServiceFrame* frames_ptr;
    public uint frames_count;
    public uint _reserved;
}

public unsafe struct SignalDefinition
{
    public byte* name;
    public byte* comment;
    public byte* multiplexor;
    public byte* unit;
    public EnumEntry* enum_definitions_ptr;
    public uint enum_definitions_count;
    public uint start_bit;
    public uint length;
    public byte has_layout;
    public byte byte_order;
    public byte data_type;
    public byte is_multiplexor;
    public byte has_multiplex_value;
    public byte conversion_kind;
    public byte has_min_value;
    public byte has_max_value;
    public double min_value;
    public double max_value;
    public float factor;
    public float offset;
    public int multiplex_value;
    public uint _reserved;
}

public unsafe struct SignalInfo
{
    public int signal_handle;
    public int channel_number;
    public byte* qualified_name;
    public byte* name;
    public byte* unit;
    public EnumEntry* enum_definitions_ptr;
    public uint enum_definitions_count;
    public uint _reserved;
}

/// <summary>
/// 8 + 8 + 4 + 4 = 24 bytes; the trailing reserved field keeps the size a multiple of 8 for arrays.
/// </summary>
public struct SignalValue
{
    public ulong time_us;
    public double value;
    public int signal_handle;
    public uint _reserved;
}

/// <summary>
/// items_ptr is an array of items_count pointers, one per terminated string.
/// </summary>
public unsafe struct StringList
{
    public byte** items_ptr;
    public uint items_count;
    public uint _reserved;
}

/// <summary>
/// _reserved0 pads the 4-byte header so that channels_ptr lands at offset 8. Each array pointer is
/// paired with its count.
/// </summary>
public unsafe struct CankingSetupInfo
{
    public ushort struct_version;
    public ushort struct_size;
    public uint _reserved0;
    public ChannelInfo* channels_ptr;
    public uint channels_count;
    public uint _reserved1;
    public SignalInfo* signals_ptr;
    public uint signals_count;
    public uint _reserved2;
}

/// <summary>
/// name and id are terminated byte strings, is_silent is a byte flag, and protocol holds a
/// FrameProtocol value.
/// </summary>
public unsafe struct ChannelInfo
{
    public byte* name;
    public byte* id;
    public int channel_number;
    public byte is_silent;
    public byte protocol;
    public ushort _reserved;
}
