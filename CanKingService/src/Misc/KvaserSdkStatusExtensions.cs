using Kvaser.CanLib;
using Kvaser.KvlcLib;
using Kvaser.KvadbLib;

namespace CanKingService.Misc;

/// <summary>
/// Extensions methods to simplify for working with SDK status.
/// </summary>
public static class KvaserSdkStatusExtensions
{
    /// <summary>
    /// Checks if the status has an error.
    /// </summary>
    /// <param name="status">The status value to check.</param>
    /// <param name="channelNumber">An optional channel number.</param>
    /// <param name="cmd">The command was called with.</param>
    /// <param name="args">The optional nameof(function arguments).</param>
    /// <param name="error">A formated error string if status has an error otherwise empty.</param>
    /// <returns>True if there was a error, otherwise false.</returns>
    public static bool HasError(this Canlib.canStatus status, int? channelNumber, string cmd, string args, out string error)
    {
        // Any status other than canOK counts as a failure, including ones the driver treats as
        // informational, so callers get true and a message for them too.
        if (status != Canlib.canStatus.canOK)
        {
            // The driver's text only describes the status; the format below adds the command, the
            // arguments and the channel so the log line shows where it came from.
            Canlib.canGetErrorText(status, out error);
            if (string.IsNullOrWhiteSpace(args))
            {
                // The channel part is added only when a number is given. For example cmd
                // "canBusOn", channel 2 gives "[canBusOn] <text>: failed, status=..., channel=2".
                error = $"[{cmd}] {error}: failed, status={status}{(channelNumber.HasValue ? $", channel={channelNumber}" : string.Empty)}";
            }
            else
            {
                error = $"[{cmd}({args})] {error}: failed, status={status}{(channelNumber.HasValue ? $", channel={channelNumber}" : string.Empty)}";
            }
            return true;
        }

        // On success the error is always the empty string, never null, so callers can pass it on
        // without a null check.
        error = string.Empty;
        return false;
    }

    /// <summary>
    /// Checks if the status has an error.
    /// </summary>
    /// <param name="status">The status value to check.</param>
    /// <param name="cmd">The command was called with.</param>
    /// <param name="args">The optional nameof(function arguments).</param>
    /// <param name="error">A formated error string if status has an error otherwise empty.</param>
    /// <returns>True if there was a error, otherwise false.</returns>
    public static bool HasError(this Kvlclib.Status status, string cmd, string args, out string error)
    {
        if (status != Kvlclib.Status.OK)
        {
            // Same format as the CANlib overload but without a channel, because these statuses are
            // not tied to one channel.
            Kvlclib.GetErrorText(status, out error);
            if (string.IsNullOrWhiteSpace(args))
            {
                error = $"[{cmd}] {error}: failed, status={status}";
            }
            else
            {
                error = $"[{cmd}({args})] {error}: failed, status={status}";
            }
            return true;
        }

        error = string.Empty;
        return false;
    }

    /// <summary>
    /// Checks if the status has an error.
    /// </summary>
    /// <param name="status">The status value to check.</param>
    /// <param name="cmd">The command was called with.</param>
    /// <param name="args">The optional nameof(function arguments).</param>
    /// <param name="error">A formated error string if status has an error otherwise empty.</param>
    /// <returns>True if there was a error, otherwise false.</returns>
    public static bool HasError(this Kvadblib.Status status, string cmd, string args, out string error)
    {
        if (status != Kvadblib.Status.OK)
        {
            // Same pattern for the database library: "[cmd]" or "[cmd(args)]", then the driver
            // text and the status.
            Kvadblib.GetErrorText(status, out error);
            if (string.IsNullOrWhiteSpace(args))
            {
                error = $"[{cmd}] {error}: failed, status={status}";
            }
            else
            {
                error = $"[{cmd}({args})] {error}: failed, status={status}";
            }
            return true;
        }

        error = string.Empty;
        return false;
    }
}
