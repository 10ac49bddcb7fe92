using System;

using Kvaser.KvadbLib;
using Kvaser.Sdk.Can;

namespace Kvaser.Sdk.Database
{
    /// <summary>
    /// Represents a CAN, LIN, or J1939 message.
    /// </summary>
    public sealed class Message
    {
        public int Id { get; set; }
        public string? Name { get; set; }
        public string? QualifiedName { get; set; }
        public int DataLength { get; set; }
        public Kvadblib.MESSAGE DbFlags { get; set; }
        public int CanFlags { get; set; }

        /// <summary>
        /// True if the message is J1939.
        /// </summary>
        public bool IsJ1939 => DbFlags.HasFlag(Kvadblib.MESSAGE.J1939);

        /// <summary>
        /// True if the message is extended CAN.
        /// </summary>
        public bool IsExtended => (CanFlags & (int)CanFrameFlags.Ext) != 0;

        /// <summary>
        /// True if the message is CAN FD.
        /// </summary>
        public bool IsCanFd => (CanFlags & (int)CanFrameFlags.FdFdf) != 0;

        /// <summary>
        /// True if the message uses a BRS (Bit Rate Switch).
        /// </summary>
        public bool IsBitrateSwitch => (CanFlags & (int)CanFrameFlags.FdBrs) != 0;

        public SignalCollection Signals { get; }

        /// <summary>
        /// The database type of the message.
        /// </summary>
        public DatabaseType DatabaseType { get; set; }

        public Message(int id, string? name, string? qualifiedName, int dataLength,
                       Kvadblib.MESSAGE dbFlags, int canFlags, DatabaseType databaseType)
        {
            Id = id;
            Name = name;
            QualifiedName = qualifiedName;
            DataLength = dataLength;
            DbFlags = dbFlags;
            CanFlags = canFlags;
            DatabaseType = databaseType;
            Signals = new SignalCollection();
        }

        /// <summary>
        /// Returns null if any property cannot be read, so a message is never built with partial
        /// fields.
        /// </summary>
        internal static Message? CreateFromHandle(Kvadblib.MessageHnd messageHnd, DatabaseType databaseType)
        {
            Kvadblib.Status status;

            status = Kvadblib.GetMsgIdEx(messageHnd, out int id);
            if (status != Kvadblib.Status.OK)
            {
                return null;
            }

            status = Kvadblib.GetMsgFlags(messageHnd, out Kvadblib.MESSAGE dbFlags);
            if (status != Kvadblib.Status.OK)
            {
                return null;
            }

            status = Kvadblib.GetCanMsgFlags(messageHnd, out int canFlags);
            if (status != Kvadblib.Status.OK)
            {
                return null;
            }

            status = Kvadblib.GetMsgDlc(messageHnd, out int dataLength);
            if (status != Kvadblib.Status.OK)
            {
                return null;
            }

            status = Kvadblib.GetMsgName(messageHnd, out string name);
            if (status != Kvadblib.Status.OK)
            {
                return null;
            }

            status = Kvadblib.GetMsgQualifiedName(messageHnd, out string qualifiedName);
            if (status != Kvadblib.Status.OK)
            {
                return null;
            }

            Message message = new(id, name, qualifiedName, dataLength, dbFlags, canFlags, databaseType);

            // Retrieve signals.
            status = Kvadblib.GetFirstSignal(messageHnd, out Kvadblib.SignalHnd signalHnd);
            // Signals that fail to load are skipped; the first non-OK status from the iterator
            // ends the signal list.
            while (status == Kvadblib.Status.OK)
            {
                Signal? signal = Signal.CreateFromHandle(signalHnd);
                if (signal is not null)
                {
                    message.Signals.Add(signal);
                }
                status = Kvadblib.GetNextSignal(messageHnd, out signalHnd);
            }

            return message;
        }


        /// <summary>
        /// Gets the database name from a qualified message name.
        /// </summary>
        /// <param name="qualifiedMessageName">
        /// A database qualified message name.
        /// </param>
        /// <returns>
        /// The database name.
        /// Empty string if it could not be determined.
        /// </returns>
        public static string GetDatabaseName(string qualifiedMessageName)
        {
            // Only the last dot separates the message name, so "a.b.Msg" gives "a.b", and a name
            // without a dot gives an empty string.
            string[] parts = qualifiedMessageName.Split('.');

            if (parts.Length < 2)
            {
                return string.Empty;
            }

            return string.Join('.', parts[..^1]);
        }
    }
}
