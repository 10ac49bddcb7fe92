using System;
using System.Runtime.InteropServices;
using Kvaser.CanLib;

namespace Kvaser.Sdk.Can
{
    /// <summary>
    /// Hand-written P/Invoke bindings for the CANlib CAN XL event API, with a native buffer wrapper
    /// that is used to send and poll events.
    /// </summary>
    public static class CanlibXL
    {
        /// <summary>
        /// Channel capable of receiving/sending CAN XL frames.
        /// </summary>
        public const int canOPEN_CAN_XL = 0x00002000;

        /// <summary>
        /// Max total set_bus_params message size
        /// </summary>
        public const int canSET_BUS_PARAMS_MSG_CAPACITY = 256;

        /// <summary>
        /// Alignment for ::kvEventMsg
        /// </summary>
        public const int kvEVENT_ALIGNMENT = 8;

        /// <summary>
        /// Alignment of the data following ::kvEventMsg
        /// </summary>
        private const int kvEVENT_DATA_ALIGNMENT = 4;

        /// <summary>
        /// Owns a zero-filled native block. The SafeHandle frees it once, when released.
        /// </summary>
        private sealed class EventMsgSafeHandle : SafeHandle
        {
            private readonly nuint _size;

            /// <summary>
            /// ownsHandle is true, so disposing the handle runs ReleaseHandle and frees the block.
            /// </summary>
            public unsafe EventMsgSafeHandle(nuint size) : base(nint.Zero, true)
            {
                _size = size;

                void* ptr = NativeMemory.AllocZeroed(_size);
                SetHandle((nint)ptr);
            }

            public override bool IsInvalid
            {
                get { return handle == nint.Zero; }
            }
            protected override unsafe bool ReleaseHandle()
            {
                if (handle != nint.Zero)
                    NativeMemory.Free((void*)handle);
                handle = nint.Zero;
                return true;
            }
            public unsafe void Clear()
            {
                if (!IsInvalid)
                    NativeMemory.Clear((void*)handle, _size);
            }

            public unsafe void* DangerousGetPointer()
            {
                return (void*)handle;
            }
        }
        /// <summary>
        /// One native kvEventMsg header followed by its data bytes. Accessors throw
        /// ObjectDisposedException after Dispose.
        /// </summary>
        public sealed class EventMsg : IDisposable
        {
            private readonly EventMsgSafeHandle _handle;
            private readonly nuint _size;

            /// <summary>
            /// The default of 2048 bytes of data is enough room for an incoming event of any size
            /// when polling.
            /// </summary>
            public unsafe EventMsg(int dataLength = 2048)
            {
                // Calculate the size of a single kvEventMsg rounded up to four-byte boundary
                int hdrSize = sizeof(kvEventMsg);
                // Rounds up to a multiple of 4. For example, a header size of 29 gives (29 + 3) &
                // -4 = 32.
                hdrSize = (hdrSize + kvEVENT_DATA_ALIGNMENT - 1) & (-kvEVENT_DATA_ALIGNMENT);

                _size = (nuint)(hdrSize + dataLength);
                _handle = new EventMsgSafeHandle(_size);
            }

            private unsafe kvEventMsg* EventMsgPtr
            {
                get
                {
                    ObjectDisposedException.ThrowIf(_handle.IsInvalid, this);
                    return (kvEventMsg*)_handle.DangerousGetPointer();
                }
            }

            public bool IsTxEvent
            {
                get
                {
                    ObjectDisposedException.ThrowIf(_handle.IsInvalid, this);
                    return Header.flags.HasFlag(kvEventHdrFlags.kvEVENT_FLAG_TXACK) ||
                        Header.flags.HasFlag(kvEventHdrFlags.kvEVENT_FLAG_LOCAL_TXACK);
                }
            }

            public bool IsValidEvent
            {
                get
                {
                    ObjectDisposedException.ThrowIf(_handle.IsInvalid, this);
                    return Header.tag == kvEventTag.kvEVENT_RECEIVE_XL_MSG ||
                        Header.tag == kvEventTag.kvEVENT_TRANSMIT_XL_MSG ||
                        Header.tag == kvEventTag.kvEVENT_RECEIVE_EFRAME;
                }
            }

            public unsafe bool IsErrorEvent
            {
                get
                {
                    ObjectDisposedException.ThrowIf(_handle.IsInvalid, this);
                    // Reads only the first byte of the buffer, which is the header tag byte.
                    return *(byte*)_handle.DangerousGetPointer() == '#';
                }
            }

            public unsafe kvEventHdr Header
            {
                get
                {
                    return (*EventMsgPtr).hdr;
                }
                set
                {
                    (*EventMsgPtr).hdr = value;
                }
            }

            public unsafe uint Id
            {
                get
                {
                    return (*EventMsgPtr).id;
                }
                set
                {
                    (*EventMsgPtr).id = value;
                }
            }

            public uint CleanId
            {
                get
                {
                    ObjectDisposedException.ThrowIf(_handle.IsInvalid, this);
                    // Removes the EFF, SEC and VCID bits and keeps the raw identifier.
                    return Id & ~(uint)(kvEventIdFlags.kvEVENT_EFF | kvEventIdFlags.kvEVENT_SEC | kvEventIdFlags.kvEVENT_VCID);
                }
            }

            public bool IdHasExtendedFlag
            {
                get
                {
                    ObjectDisposedException.ThrowIf(_handle.IsInvalid, this);
                    return (Id & (uint)kvEventIdFlags.kvEVENT_EFF) == (uint)kvEventIdFlags.kvEVENT_EFF;
                }
            }

            public bool IdHasSecFlag
            {
                get
                {
                    ObjectDisposedException.ThrowIf(_handle.IsInvalid, this);
                    return (Id & (uint)kvEventIdFlags.kvEVENT_SEC) == (uint)kvEventIdFlags.kvEVENT_SEC;
                }
            }

            public bool IdHasVcidFlag
            {
                get
                {
                    ObjectDisposedException.ThrowIf(_handle.IsInvalid, this);
                    // VCID is a multi-bit mask, so this is true only when all of its bits are set.
                    return (Id & (uint)kvEventIdFlags.kvEVENT_VCID) == (uint)kvEventIdFlags.kvEVENT_VCID;
                }
            }

            public unsafe ushort Length
            {
                get
                {
                    return (*EventMsgPtr).len;
                }
                set
                {
                    (*EventMsgPtr).len = value;
                }
            }

            public unsafe byte Sdt
            {
                get
                {
                    return (*EventMsgPtr).sdt;
                }
                set
                {
                    (*EventMsgPtr).sdt = value;
                }
            }

            public unsafe uint Af
            {
                get
                {
                    return (*EventMsgPtr).af;
                }
                set
                {
                    (*EventMsgPtr).af = value;
                }
            }

            public unsafe ulong Reserved0
            {
                get
                {
                    return (*EventMsgPtr).reserved0;
                }
            }

            public void Dispose()
            {
                _handle?.Dispose();
            }

            private void Clear()
            {
                ObjectDisposedException.ThrowIf(_handle.IsInvalid, this);
                _handle.Clear();
            }

            /// <summary>
            /// The buffer is cleared first, so no leftover bytes from an earlier event remain. The
            /// size is passed by pointer because the native call may write the required size back.
            /// </summary>
            public unsafe Canlib.canStatus PollEvent(int hnd)
            {
                ObjectDisposedException.ThrowIf(_handle.IsInvalid, this);
                Clear();

                var bufSize = _size;
                return canPollEvent(hnd, &bufSize, _handle.DangerousGetPointer());
            }

            public unsafe Canlib.canStatus WriteXL(int hnd)
            {
                ObjectDisposedException.ThrowIf(_handle.IsInvalid, this);
                // Sends whatever header and data are currently in the buffer. Header, Id, Length
                // and data must be set before this call.
                return canWriteXL(hnd, _handle.DangerousGetPointer());
            }

            public unsafe byte* GetDataPointer()
            {
                ObjectDisposedException.ThrowIf(_handle.IsInvalid, this);

                var ptr = (byte*)_handle.DangerousGetPointer();

                // Calculate the size of a single kvEventMsg rounded up to four-byte boundary to get offset of data
                int dataOffset = sizeof(kvEventMsg);
                // Must use the same rounding as the constructor, or the data would be read or
                // written at the wrong offset.
                dataOffset = (dataOffset + kvEVENT_DATA_ALIGNMENT - 1) & (-kvEVENT_DATA_ALIGNMENT);

                return ptr + dataOffset;
            }

            public unsafe Span<byte> GetDataSpan()
            {
                ObjectDisposedException.ThrowIf(_handle.IsInvalid, this);

                var dataPtr = GetDataPointer();

                // The span length comes from the len field in the header, not from the size of the
                // buffer. The caller must keep len within the allocated space.
                return new Span<byte>(dataPtr, EventMsgPtr->len);
            }

            public unsafe ReadOnlySpan<byte> GetDataReadOnlySpan()
            {
                ObjectDisposedException.ThrowIf(_handle.IsInvalid, this);

                var dataPtr = GetDataPointer();

                return new ReadOnlySpan<byte>(dataPtr, EventMsgPtr->len);
            }

            public unsafe byte[] GetDataArray()
            {
                ObjectDisposedException.ThrowIf(_handle.IsInvalid, this);

                var length = EventMsgPtr->len;
                byte[] outArr = new byte[length];
                var dataPtr = GetDataPointer();

                for (int i = 0; i < length; ++i)
                {
                    outArr[i] = dataPtr[i];
                }

                return outArr;
            }

            /// <summary>
            /// Writes data.Length bytes with no check against the buffer size, so data must not be
            /// longer than the dataLength given at construction.
            /// </summary>
            public unsafe void SetData(ReadOnlySpan<byte> data)
            {
                ObjectDisposedException.ThrowIf(_handle.IsInvalid, this);

                var dataPtr = GetDataPointer();
                data.CopyTo(new Span<byte>(dataPtr, data.Length));
            }

            public void SetData(byte[] data)
            {
                ObjectDisposedException.ThrowIf(_handle.IsInvalid, this);
                SetData(new ReadOnlySpan<byte>(data));
            }
        }

        /// <summary>
        /// Applies CAN parameters to the specified circuit.
        /// </summary>
        /// <param name="hnd">A CAN channel handle, as returned by <see cref="Canlib.canOpenChannel(int, int)"/>.</param>
        /// <param name="busParams">
        /// Pointer to a structure holding the bus parameters, see <see cref="kvBusParamsExt"/>.
        /// To maintain forward compatibility, all fields in this structure must be initialized. The
        /// canSetBusParamsExt() function will keep track of which version of the ::kvBusParamsExt
        /// struct that is being used. Older versions will be accepted but any parameters contained in
        /// newer versions will be ignored.
        /// </param>
        /// <returns>A status code, <see cref="Canlib.canStatus"/>.</returns>
        [DllImport("canlib32", EntryPoint = "canSetBusParamsExt")]
        public static extern Canlib.canStatus canSetBusParamsExt(int hnd, ref kvBusParamsExt busParams);

        /// <summary>
        /// Reads an event from the event queue.
        /// </summary>
        /// <remarks>Note that <paramref name="size"/> serves as both an input parameter and an output parameter.
        /// It is first of all tells how large a buffer is provided and secondly it will be filled out by the function
        /// with how large the buffer has to be to contain the entire event.</remarks>
        /// <param name="hnd">A CAN channel handle, <see cref="Canlib.canOpenChannel(int, int)"/>.</param>
        /// <param name="size">Pointer to a variable which holds the size of data pointed to by <paramref name="e"/></param>
        /// <param name="e">Pointer to a structure which is filled up with the contents of the event read.</param>
        /// <returns>A status code. If no event was available, canERR_NOMSG is returned.
        /// The last result can also be returned if the supplied buffer is too small to contain the event.</returns>
        [DllImport("canlib32", EntryPoint = "canPollEvent")]
        public static unsafe extern Canlib.canStatus canPollEvent(int hnd, nuint* size, void* e);

        /// <summary>
        /// Writes the specified CAN message.
        /// The size of the received buffer must be a multiple of <see cref="kvEVENT_ALIGNMENT"/>.
        /// </summary>
        /// <remarks>Response <see cref="kvEventHdr"/> flags include <see cref="kvEventHdrFlags.kvEVENT_FLAG_LOCAL_TXACK"/>
        /// and <see cref="kvEventHdrFlags.kvEVENT_FLAG_TXACK"/>. If the latter is set it indicates that the frame was
        /// received by a node on the bus.</remarks>
        /// <param name="hnd">
        /// A CAN channel handle, as returned by <see cref="Canlib.canOpenChannel(int, int)"/>.
        /// </param>
        /// <param name="e">Pointer to structure containing the contents of the CAN event message.</param>
        /// <returns>A status code, <see cref="Canlib.canStatus"/>.</returns>
        [DllImport("canlib32", EntryPoint = "canWriteXL")]
        public static unsafe extern Canlib.canStatus canWriteXL(int hnd, void* e);

        /// <summary>
        /// Specifies bit rate time parameters for the CAN controller. This structure can hold
        /// one of: Proportion seg1 phase seg2, tseg1 tseg2, bitrate or sample_point, depending on
        /// the set field bits.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct kvBitTime
        {
            public uint prop_seg;
            public uint phase_seg1;
            public uint phase_seg2;
            public uint sjw;
            public uint brp;
            public uint tseg1;
            public uint tseg2;
            public CLong bitrate;
            public uint sample_point;

            /// <summary>
            /// Sets the segment fields and zeros the others. The native side decides which fields
            /// it uses from the flags.
            /// </summary>
            public kvBitTime(uint prop_seg, uint phase_seg1, uint phase_seg2, uint sjw, uint brp)
            {
                this.prop_seg = prop_seg;
                this.phase_seg1 = phase_seg1;
                this.phase_seg2 = phase_seg2;
                this.sjw = sjw;
                this.brp = brp;
                tseg1 = 0;
                tseg2 = 0;
                bitrate = default;
                sample_point = 0;
            }

            public kvBitTime(uint tseg1, uint tseg2, uint sjw, uint brp)
            {
                prop_seg = 0;
                phase_seg1 = 0;
                phase_seg2 = 0;
                this.tseg1 = tseg1;
                this.tseg2 = tseg2;
                this.sjw = sjw;
                this.brp = brp;
                bitrate = default;
                sample_point = 0;
            }

            public kvBitTime(CLong bitrate, uint sample_point)
            {
                prop_seg = 0;
                phase_seg1 = 0;
                phase_seg2 = 0;
                sjw = 0;
                brp = 0;
                tseg1 = 0;
                tseg2 = 0;
                this.bitrate = bitrate;
                this.sample_point = sample_point;
            }
        }

        /// <summary>
        /// CAN controller mode.
        /// </summary>
        [Flags]
        public enum canMODE : uint
        {
            /// <summary>
            /// Normal behavior.
            /// </summary>
            canMODE_NONE = 0,
            /// <summary>
            /// Use 3 samples per bit, instead of one.
            /// </summary>
            canMODE_3_SAMPLES = (1 << 2),
            /// <summary>
            /// Overrides ::canMODE_TDC_OFF and ::canMODE_TDC_MANUAL. Uses the sample point as the
            /// TDC point position.
            /// </summary>
            canMODE_TDC_ABS_SP = (1 << 8),
            /// <summary>
            /// Disable TDC.
            /// </summary>
            canMODE_TDC_OFF = (1 << 9),
            /// <summary>
            /// Enable manual TDC using offset defined by ::kvTdc. If
            /// ::canMODE_TDC_MANUAL is used with kvTdc::offset = 0 the
            /// device will still measure the tdc and use it, this can be
            /// seen in that flag #kvEVENT_FLAG_TDC. If this is not desired
            /// ::canMODE_TDC_OFF should be used instead.
            /// </summary>
            canMODE_TDC_MANUAL = (1 << 10),
            /// <summary>
            /// Restricted mode.
            /// </summary>
            canMODE_RESTRICTED = (1 << 11),
            /// <summary>
            /// Transceiver mode loop 2.
            /// </summary>
            canMODE_XL_TMS = (1 << 12),
            /// <summary>
            /// Restricted error signaling.
            /// </summary>
            canMODE_ERR_SIGNAL_OFF = (1 << 13)
        }

        /// <summary>
        /// Extended bus parameters passed from application to CAN circuit.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct kvBusParamsExt
        {
            public uint size;
            public uint flags;
            public nint msg;
            public kvBitTime nominal;
            public kvBitTime fd;
            public kvBitTime xl;
            public kvTdc fd_tdc;
            public kvTdc xl_tdc;
            public uint pwms;
            public uint pwml;
            public uint pwmo;

            public kvBusParamsExt(uint flags, nint msg, kvBitTime nominal, kvBitTime fd, kvBitTime xl, kvTdc fd_tdc, kvTdc xl_tdc, uint pwms, uint pwml, uint pwmo)
            {
                // The native side reads this size to tell which version of the struct it was
                // given, so it must be the marshalled size.
                this.size = (uint)Marshal.SizeOf<kvBusParamsExt>();
                this.flags = flags;
                this.msg = msg;
                this.nominal = nominal;
                this.fd = fd;
                this.xl = xl;
                this.fd_tdc = fd_tdc;
                this.xl_tdc = xl_tdc;
                this.pwms = pwms;
                this.pwml = pwml;
                this.pwmo = pwmo;
            }
        }

        /// <summary>
        /// Common CAN event header.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = kvEVENT_ALIGNMENT)]
        public struct kvEventHdr
        {
            public kvEventTag tag;
            public kvEventHdrFlags flags;
            public ulong timestamp;
        }

        /// <summary>
        /// CAN event header flags.
        /// </summary>
        [Flags]
        public enum kvEventHdrFlags : ushort
        {
            kvEVENT_FLAG_NONE = 0,

            /// <summary>
            /// Frame is a remote transmission request.
            /// </summary>
            kvEVENT_FLAG_RTR = (1 << 4),

            /// <summary>
            /// Frame is a CAN FD frame.
            /// </summary>
            kvEVENT_FLAG_FDF = (1 << 5),

            /// <summary>
            /// Indicates that the message is a Tx event.
            /// </summary>
            kvEVENT_FLAG_TXACK = (1 << 6),

            /// <summary>
            /// Indicates that the message was sent by the application.
            /// </summary>
            kvEVENT_FLAG_TXRQ = (1 << 7),

            /// <summary>
            /// CAN FD: set if resending in brs mode.
            /// </summary>
            kvEVENT_FLAG_BRS = (1 << 8),

            /// <summary>
            /// CAN FD: set if node with local_txack in error passive mode.
            /// </summary>
            kvEVENT_FLAG_ESI = (1 << 9),

            /// <summary>
            /// Single shot transmission.
            /// </summary>
            kvEVENT_FLAG_SINGLE_SHOT = (1 << 10),

            /// <summary>
            /// Indicates that the message is local Tx event.
            /// </summary>
            kvEVENT_FLAG_LOCAL_TXACK = (1 << 13),

            /// <summary>
            /// Indicates that the message is a CAN XL frame.
            /// </summary>
            kvEVENT_FLAG_XLF = (1 << 14)
        }

        /// <summary>
        /// CAN event identifier bitmask.
        /// </summary>
        [Flags]
        public enum kvEventIdFlags : uint
        {
            /// <summary>
            /// The bit indicating extended id.
            /// </summary>
            kvEVENT_EFF = 0x80000000,

            /// <summary>
            /// SEC flag.
            /// </summary>
            kvEVENT_SEC = 0x40000000,

            /// <summary>
            /// VCID flag.
            /// </summary>
            kvEVENT_VCID = 0xFF0000,
        }

        /// <summary>
        /// Event structure to be used with new EAN API.
        /// Note: Must be aligned to ::kvEVENT_ALIGNMENT bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct kvEventMsg
        {
            /// <summary>
            /// Field order and types must match the native layout exactly, because the pointer
            /// accessors read the memory in place.
            /// </summary>
            public kvEventHdr hdr;   // possibly unaligned
            public uint id;          // Identifier, strip flags from here
            public ushort len;        // Data length in bytes
            public byte sdt;         // sdt
            public uint af;          // Arbitration bit count
            public ulong reserved0;  // reserved0 for future, zero out
        }

        /// <summary>
        /// Event tags.
        /// </summary>
        public enum kvEventTag : byte
        {
            /// <summary>
            /// Indicates that the event is a received CAN XL message.
            /// </summary>
            kvEVENT_RECEIVE_XL_MSG = 32,

            /// <summary>
            /// Indicates that the event is a CAN error message.
            /// </summary>
            kvEVENT_RECEIVE_EFRAME = 35,

            /// <summary>
            /// Indicates that the event is a transmitted CAN XL message.
            /// </summary>
            kvEVENT_TRANSMIT_XL_MSG = 38,
        }

        /// <summary>
        /// Transmitter delay compensation.
        /// </summary>
        public struct kvTdc
        {
            public int offset;
        }
    }
}
