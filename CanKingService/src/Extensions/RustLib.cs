using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace CanKingService.Extensions
{
    public static unsafe class RustLib
    {
        /// <summary>
        /// Resolved by the platform loader with its usual prefix and extension rules, so the native
        /// file must be named for the target OS.
        /// </summary>
        const string __DllName = "rust_lib";

        /// <summary>
        /// Register a CAN Frame type
        /// </summary>
        public const uint CAN_MSG_RTR = 0x0001;

        /// <summary>
        /// Register a CAN Frame type (11-bit identifier)
        /// </summary>
        public const uint CAN_MSG_STD = 0x0002;

        /// <summary>
        /// Register a CAN Frame type (29-bit identifier)
        /// </summary>
        public const uint CAN_MSG_EXT = 0x0004;

        /// <summary>
        /// Register a CAN FD Frame type (without Bit Rate Switch)
        /// </summary>
        public const uint CAN_FDMSG_FDF = 0x10000;

        /// <summary>
        /// Register a CAN FD Frame type (with Bit Rate Switch)
        /// </summary>
        public const uint CAN_FDMSG_BRS = 0x20000;

        /// <summary>
        /// Register a CAN FD Frame type (with Error State Indicator)
        /// </summary>
        public const uint CAN_FDMSG_ESI = 0x40000;

        /// <summary>
        /// Register a CAN Error Frame
        /// </summary>
        public const uint CAN_MSG_ERROR_FRAME = 0x0020;

        /// <summary>
        /// Register a CAN error (stuff)
        /// </summary>
        public const uint CAN_MSGERR_STUFF = 0x00000800;

        /// <summary>
        /// Register a CAN error (form)
        /// </summary>
        public const uint CAN_MSGERR_FORM = 0x00001000;

        /// <summary>
        /// Register a CAN error (crc)
        /// </summary>
        public const uint CAN_MSGERR_CRC = 0x00002000;

        /// <summary>
        /// Register a CAN error (overrun)
        /// </summary>
        public const uint CAN_MSGERR_OVERRUN = 0x00000600;

        /// <summary>
        /// Register a CAN error (bit)
        /// </summary>
        public const uint CAN_MSGERR_BIT = 0x0000C000;

        /// <summary>
        /// This is a Wakeup frame, don't trust the data payload.
        /// </summary>
        public const uint LIN_WAKEUP_FRAME = 0x0004;

        /// <summary>
        /// No data received by a response to a read.
        /// </summary>
        public const uint LIN_NODATA = 0x0008;

        /// <summary>
        /// Checksum error.
        /// </summary>
        public const uint LIN_CSUM_ERROR = 0x0010;

        /// <summary>
        /// Parity error.
        /// </summary>
        public const uint LIN_PARITY_ERROR = 0x0020;

        /// <summary>
        /// Synch error for slave or break char error for master.
        /// </summary>
        public const uint LIN_SYNCH_ERROR = 0x0040;

        /// <summary>
        /// Single bit error.
        /// </summary>
        public const uint LIN_BIT_ERROR = 0x0080;

        /// <summary>
        /// This message is read from the headers automatically send by the LIN master or is a response to a LIN read with automatic header extraction.
        /// </summary>
        public const uint LIN_UPDATE_FRAME = 0x10000000;

        /// <summary>
        /// Internal flag for invalidating a LIN frame in the CANKing buffer.
        /// </summary>
        public const uint LIN_CLEAR_FRAME = 0x20000000;

        /// <summary>
        /// Version of the struct.
        /// </summary>
        public const ushort SERVICE_FRAME_VERSION = 1;
        /// <summary>
        /// Each version must match what the native library expects for that struct; raise it
        /// whenever that struct's layout changes.
        /// </summary>
        public const ushort SERVICE_FRAMEBATCH_VERSION = 1;
        public const ushort SERVICE_CALLBACKS_VERSION = 1;
        public const ushort CANKING_SETUPINFO_VERSION = 1;

        /// <summary>
        /// Returns a handle for later calls. Every string argument is a null-terminated UTF-8 byte
        /// pointer, and ServiceCallbacks is passed by value, so the native side keeps its own copy
        /// of the function pointers.
        /// </summary>
        [DllImport(__DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "setup", ExactSpelling = true)]
        public static extern int setup(ExtensionType extension_type, byte* wasm_component_path, byte* wasm_temp_folder, ServiceCallbacks service_callbacks);

        [DllImport(__DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "destroy", ExactSpelling = true)]
        public static extern HostResult destroy(int handle);

        /// <summary>
        /// Two-step ownership: this call allocates and hands back an opaque handle,
        /// get_extension_info_data reads through it, and free_extension_info must be called exactly
        /// once; the data pointer is invalid after that free.
        /// </summary>
        [DllImport(__DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "get_extension_info", ExactSpelling = true)]
        public static extern HostResult get_extension_info(int handle, void** out_info_handle);

        [DllImport(__DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "get_extension_info_data", ExactSpelling = true)]
        public static extern ExtensionInfo* get_extension_info_data(void* info_handle);

        [DllImport(__DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "free_extension_info", ExactSpelling = true)]
        public static extern void free_extension_info(void* info_handle);

        /// <summary>
        /// Same handle pattern as extension info: read through get_frame_property_names_data and
        /// release with free_frame_property_names once only.
        /// </summary>
        [DllImport(__DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "get_frame_property_names", ExactSpelling = true)]
        public static extern HostResult get_frame_property_names(int handle, void** out_names_handle);

        [DllImport(__DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "get_frame_property_names_data", ExactSpelling = true)]
        public static extern StringList* get_frame_property_names_data(void* names_handle);

        [DllImport(__DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "free_frame_property_names", ExactSpelling = true)]
        public static extern void free_frame_property_names(void* names_handle);

        /// <summary>
        /// config is a null-terminated UTF-8 string; ExtensionInfo.default_config is JSON, so it is
        /// the natural starting value.
        /// </summary>
        [DllImport(__DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "on_config_change", ExactSpelling = true)]
        public static extern HostResult on_config_change(int handle, byte* config);

        /// <summary>
        /// Passed by value, but channels_ptr and signals_ptr still reference host memory, which
        /// must stay valid for the whole call.
        /// </summary>
        [DllImport(__DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "on_setup_change", ExactSpelling = true)]
        public static extern HostResult on_setup_change(int handle, CankingSetupInfo setup);

        [DllImport(__DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "on_start_measurement", ExactSpelling = true)]
        public static extern HostResult on_start_measurement(int handle);

        [DllImport(__DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "on_stop_measurement", ExactSpelling = true)]
        public static extern HostResult on_stop_measurement(int handle);

        /// <summary>
        /// Same handle pattern: the DataSubscription and everything it points to stay owned by the
        /// native handle until free_subscription is called.
        /// </summary>
        [DllImport(__DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "get_subscription", ExactSpelling = true)]
        public static extern HostResult get_subscription(int handle, void** out_subscription_handle);

        [DllImport(__DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "get_subscription_data", ExactSpelling = true)]
        public static extern DataSubscription* get_subscription_data(void* subscription_handle);

        [DllImport(__DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "free_subscription", ExactSpelling = true)]
        public static extern void free_subscription(void* subscription_handle);

        /// <summary>
        /// The batch holds pointers into host memory that must stay pinned until the call returns.
        /// </summary>
        [DllImport(__DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "on_frames", ExactSpelling = true)]
        public static extern HostResult on_frames(int handle, ServiceFrameBatch frames);

        /// <summary>
        /// signals must point to signal_count consecutive SignalValue entries; the count is passed
        /// separately instead of inside a struct.
        /// </summary>
        [DllImport(__DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "on_signals", ExactSpelling = true)]
        public static extern HostResult on_signals(int handle, SignalValue* signals, uint signal_count);

        /// <summary>
        /// Mark a frame as blocked from further processing.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public unsafe delegate CallbackResult BlockFrameDelegate(
            int frameHandle
        );

    #nullable enable
        /// <summary>
        /// messagePtr is a null-terminated UTF-8 string that is only valid during the call, so copy
        /// it before returning.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public unsafe delegate void LogDelegate(
            byte* messagePtr,
            int severity
        );
    #nullable restore

        /// <summary>
        /// Send a frame to a channel.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public unsafe delegate CallbackResult SendFrameDelegate(
            int channelHandle,
            ServiceFrame* framePtr
        );

        /// <summary>
        /// Set an error message that the service host should display to the user.
        /// 
        /// The pointer is valid for the duration of the callback, the service host must copy any data it wants to keep.
        /// </summary>
     #nullable enable
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public unsafe delegate void SetErrorDelegate(
            byte* messagePtr
        );
    #nullable restore

        /// <summary>
        /// Set a property on a frame, writing a numeric value.
        /// </summary>
     #nullable enable
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public unsafe delegate CallbackResult SetFrameNumPropertyDelegate(
            int frameHandle,
            byte* propertyNamePtr,
            double propertyValue
        );
    #nullable restore

    #nullable enable
        /// <summary>
        /// Both strings are null-terminated UTF-8 and only valid during the callback.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public unsafe delegate CallbackResult SetFrameTxtPropertyDelegate(
            int frameHandle,
            byte* propertyNamePtr,
            byte* propertyValuePtr
        );
    #nullable restore
    }

    /// <summary>
    /// Returned by host callbacks to the native side; the int backing keeps it the same size as a C
    /// int.
    /// </summary>
    public enum CallbackResult : int
    {
        /// <summary>
        /// The operation was successful.
        /// </summary>
        Ok = 0,

        /// <summary>
        /// The operation is not supported.
        /// </summary>
        Unsupported = 1,

        /// <summary>
        /// The operation failed.
        /// </summary>
        Failed = 2,
    }

    /// <summary>
    /// Struct containing information about the CANking setup.
    /// </summary>
    /// <param name="StructSize">Size of this exact struct in bytes, always sizeof(CankingSetupInfo).</param>
    /// <param name="Channels">Span containing information about each individual channel.</param>
    /// <param name="Signals">Span containing information about each individual signal that can be transmitted on any connected channel.</param>
    public unsafe struct CankingSetupInfo
    {
        public ushort struct_version;
        /// <summary>
        /// Set to sizeof(CankingSetupInfo) so the native side can detect a mismatched layout; a
        /// wrong size or version can surface as HostResult.IncompatibleStruct.
        /// </summary>
        public ushort struct_size;
        /// <summary>
        /// Padding keeps channels_ptr on an 8-byte boundary, so the field offsets match the native
        /// struct on 64-bit targets; removing it shifts every later field.
        /// </summary>
        public uint _reserved0;
        public ChannelInfo* channels_ptr;
        public uint channels_count;
        /// <summary>
        /// Keeps signals_ptr 8-byte aligned after the 4-byte count; the reserved fields are part of
        /// the layout and must stay even if unused.
        /// </summary>
        public uint _reserved1;
        public SignalInfo* signals_ptr;
        public uint signals_count;
        public uint _reserved2;
    }

    /// <summary>
    /// Information about a channel.
    /// </summary>
    public unsafe struct ChannelInfo
    {
        /// <summary>
        /// Display name of the channel.
        /// </summary>
        public byte* name;

        /// <summary>
        /// Stable identifier of the channel.
        /// </summary>
        public byte* id;

        /// <summary>
        /// Channel number for the channel.
        /// </summary>
        public int channel_number;

        /// <summary>
        /// True if the channel is silent, and should not transmit any frames.
        /// </summary>
        public byte is_silent;

        /// <summary>
        /// Holds a FrameProtocol value as a byte; _reserved pads the struct to a 4-byte multiple.
        /// </summary>
        public byte protocol;
        public ushort _reserved;
    }

    public unsafe struct DataSubscription
    {
        /// <summary>
        /// A single FramesSubscription, not an array; null presumably means no frame subscription.
        /// </summary>
        public FramesSubscription* frames_ptr;
        /// <summary>
        /// Array of signals_count signal handles, matching SignalInfo.signal_handle values from the
        /// setup.
        /// </summary>
        public int* signals_ptr;
        public uint signals_count;
        public uint _reserved;
    }

    /// <summary>
    /// Signalings relevant to the service.
    /// </summary>
    public enum ExtensionType : uint
    {
        /// <summary>
        /// Extension processes CAN frames.
        /// </summary>
        DataProcessor = 0,

        /// <summary>
        /// Extension writes signals to some external source.
        /// </summary>
        DataTarget = 1,
    }

    /// <summary>
    /// Direction of a frame.
    /// </summary>
    public enum FrameDirection : byte
    {
        /// <summary>
        /// Received from the bus
        /// </summary>
        Rx = 0,

        /// <summary>
        /// A message to be transmitted on the bus
        /// </summary>
        Tx = 1,
    }

    /// <summary>
    /// Filter to control which frames that should be subscribed to.
    /// 
    /// (Frame.id &amp; filter.mask) == filter.code must be true for the frame to be subscribed
    /// </summary>
    /// <param name="Code">Match what bits in the ID of the frame must match exactly</param>
    /// <param name="Mask">Mask of what bits the code applies to</param>
    public struct FrameIdFilter
    {
        /// <summary>
        /// Holds a FrameProtocol value kept as a byte so the layout stays fixed-size.
        /// </summary>
        public byte protocol;
        public byte is_extended_id;
        /// <summary>
        /// Holds a FrameDirection value as a byte.
        /// </summary>
        public byte direction;
        public byte _reserved;
        /// <summary>
        /// A frame matches when (id &amp; mask) == code; mask 0 with code 0 matches every id, and
        /// code bits outside mask can never match.
        /// </summary>
        public uint code;
        public uint mask;
    }

    /// <summary>
    /// The values must match the native enum; Unknown is zero so zeroed memory reads as no
    /// protocol.
    /// </summary>
    public enum FrameProtocol : byte
    {
        /// <summary>
        /// Default for a zeroed struct.
        /// </summary>
        Unknown = 0,
        Can = 1,
        CanFd = 2,
        Lin = 3,
    }

    /// <summary>
    /// Filters used to tell the Service host which frames to forward to the wasm module.
    /// </summary>
    public unsafe struct FramesSubscription
    {
        public byte include_error_frames;
        /// <summary>
        /// Seven bytes of padding after the flag byte put id_filters_ptr at offset 8 for pointer
        /// alignment.
        /// </summary>
        public fixed byte _reserved[7];
        public FrameIdFilter* id_filters_ptr;
        public uint id_filters_count;
        public uint _reserved2;
    }

    /// <summary>
    /// Status returned by the native entry points; any value other than Ok means the output handle
    /// must not be used. InternalError is 255, away from the small codes, so new codes can be added
    /// below it.
    /// </summary>
    public enum HostResult : int
    {
        Ok = 0,
        InvalidHandle = 1,
        BufferTooSmall = 2,
        NullPointer = 3,
        InvalidUtf8 = 4,
        IncompatibleStruct = 5,
        InternalError = 255,
    }

    public unsafe struct ServiceCallbacks
    {
        /// <summary>
        /// struct_version should be SERVICE_CALLBACKS_VERSION and struct_size
        /// sizeof(ServiceCallbacks), so the native side only reads the callback slots it knows
        /// exist.
        /// </summary>
        public ushort struct_version;
        public ushort struct_size;
        /// <summary>
        /// Each slot is a raw unmanaged function pointer, so the target must be an
        /// UnmanagedCallersOnly Cdecl method, or a delegate kept alive for as long as the handle
        /// from setup exists; a collected delegate leaves a dangling pointer.
        /// </summary>
        public delegate* unmanaged[Cdecl]<byte*, void> set_error;
        public delegate* unmanaged[Cdecl]<byte*, int, void> log;
        public delegate* unmanaged[Cdecl]<int, CallbackResult> block_frame;
        public delegate* unmanaged[Cdecl]<int, byte*, byte*, CallbackResult> set_frame_txt_property;
        public delegate* unmanaged[Cdecl]<int, byte*, double, CallbackResult> set_frame_num_property;
        public delegate* unmanaged[Cdecl]<int, ServiceFrame*, CallbackResult> send_frame;
    }

    /// <summary>
    /// Describes a single CAN, CAN_FD or LIN frame
    /// </summary>
    /// <param name="Protocol">L3 protocol of the frame, see CAN / LIN specifications.</param>
    /// <param name="Direction">Direction of the frame.</param>
    /// <param name="Flags">Message flags, vendor-specific.</param>
    /// <param name="FrameHandle">Unique identifier of the frame + the associated metadata.</param>
    /// <param name="TimeUs">Time that has passed between starting the measurement and when this frame happened.</param>
    /// <param name="Id">ID of the frame, 'masked' = bool(Flags &amp; FrameFlags.ExtendedId) ? Id : Id &amp; ((1 &lt;&lt; 11) - 1).</param>
    /// <param name="ChannelNumber">Channel number, as reported by canlibCLSDK.</param>
    /// <param name="DataPtr">Pointer to the payload, Lin frames can contain up to 8 bytes and are therefore are not dependent on the device driver itself.</param>
    /// <param name="DataLen">Length of the data in <see cref="DataPtr"/>.</param>
    /// <param name="DataCap">Capacity of the memory allocated by the service host to store the data. Useful in the context of bridge extension to save on allocations.</param>
    public unsafe struct ServiceFrame
    {
        /// <summary>
        /// struct_version should be SERVICE_FRAME_VERSION and struct_size sizeof(ServiceFrame);
        /// both are checked against the native layout, so any field change here needs a version
        /// bump on both sides.
        /// </summary>
        public ushort struct_version;
        public ushort struct_size;
        public byte protocol;
        public byte direction;
        /// <summary>
        /// Pads protocol and direction up to the 4-byte flags field; the field order fixes the
        /// binary layout and must not be reordered.
        /// </summary>
        public ushort _reserved0;
        public uint flags;
        public int frame_handle;
        public ulong time_us;
        public uint id;
        public int channel_number;
        /// <summary>
        /// Points at data_len valid bytes inside a buffer of data_cap bytes; data_len must never
        /// exceed data_cap.
        /// </summary>
        public byte* data_ptr;
        public ushort data_len;
        public ushort data_cap;
        /// <summary>
        /// Trailing padding rounds the struct to a multiple of 8 so arrays of frames in a batch
        /// keep the same stride as the native array.
        /// </summary>
        public uint _reserved1;
    }

    /// <summary>
    /// A batch of Frames
    /// </summary>
    /// <param name="StructSize">Size of this exact struct in bytes, always sizeof(ServiceFrameBatch).</param>
    /// <param name="Frames">CAN frames in the batch.</param>
    public unsafe struct ServiceFrameBatch
    {
        public ushort struct_version;
        public ushort struct_size;
        /// <summary>
        /// Points at frames_count consecutive ServiceFrame entries; with a count of zero the
        /// pointer is not meant to be read.
        /// </summary>
        public ServiceFrame* frames_ptr;
        public uint frames_count;
        public uint _reserved;
    }

    /// <summary>
    /// Holds information about a single signal on a CAN frame.
    /// </summary>
    /// <param name="SignalHandle">Handle of the signal. Unique across all channels/frames.</param>
    /// <param name="ChannelNumber">Channel number, as reported by canlibCLSDK.</param>
    /// <param name="QualifiedName">Fully qualified signal name, format {ChannelName}.{FrameName}.{SignalName} (always dot separated).</param>
    /// <param name="Name">Name of signal.</param>
    /// <param name="Unit">Unit of signal e.g. Volt, Ampere, Hertz, if any.</param>
    /// <param name="EnumDefinitions">Array containing possible values for signal, if any.</param>
    public unsafe struct SignalInfo
    {
        public int signal_handle;
        public int channel_number;
        public byte* qualified_name;
        public byte* name;
        public byte* unit;
        public EnumEntry* enum_definitions_ptr;
        /// <summary>
        /// Number of EnumEntry items at enum_definitions_ptr; zero when the signal has no enum
        /// values.
        /// </summary>
        public uint enum_definitions_count;
        public uint _reserved;
    }

    /// <summary>
    /// Holds value of a signal found in a frame.
    /// </summary>
    /// <param name="TimeUs">Time that has passed between starting the measurement and when the signal happened.</param>
    /// <param name="Value">Value of the signal.</param>
    /// <param name="SignalHandle">Handle of the signal. Unique across all channels/frames.</param>
    public struct SignalValue
    {
        public ulong time_us;
        public double value;
        public int signal_handle;
        /// <summary>
        /// Pads the struct to 24 bytes so arrays passed to on_signals keep the native stride.
        /// </summary>
        public uint _reserved;
    }

    public unsafe struct ExtensionInfo
    {
        /// <summary>
        /// Null-terminated string.
        /// </summary>
        public byte* display_name;

        /// <summary>
        /// Null-terminated string.
        /// </summary>
        public byte* description;

        /// <summary>
        /// Null-terminated string.
        /// </summary>
        public byte* version;

        /// <summary>
        /// Null-terminated string.
        /// </summary>
        public byte* author;

        /// <summary>
        /// Null-terminated JSON string.
        /// </summary>
        public byte* default_config;
    }

    public unsafe struct EnumEntry
    {
        public byte* name;
        public double value;
    }

    public unsafe struct StringList
    {
        /// <summary>
        /// items_count pointers to null-terminated strings, owned by the names handle until it is
        /// freed.
        /// </summary>
        public byte** items_ptr;
        public uint items_count;
        public uint _reserved;
    }
}
