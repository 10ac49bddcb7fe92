/*
 * Turns the status codes of four native libraries into a bool that is true on failure, plus a
 * one-line message. The message names the command, with its arguments in parentheses when they are
 * not blank, and includes the library's error text and the status value. The CAN and LIN versions
 * add the channel number when one is given. The LIN version has no error text lookup. On success
 * the message is an empty string.
 */
using Kvaser.CanLib;
using Kvaser.KvadbLib;
using Kvaser.KvlcLib;
using Kvaser.LinLib;

namespace Kvaser.Sdk;

public static class StatusExtensions
{
    public static bool HasError(this Canlib.canStatus status, int? channelNumber, string cmd, string args, out string error)
    {
        if (status == Canlib.canStatus.canOK)
        {
            error = string.Empty;
            return false;
        }

        // The error text is looked up before formatting; for example, cmd "canBusOn" with empty
        // args and channel 2 gives "[canBusOn] text: failed, status=..., channel=2".
        Canlib.canGetErrorText(status, out string errorStr);
        if (string.IsNullOrWhiteSpace(args))
            error = $"[{cmd}] {errorStr}: failed, status={status}{(channelNumber.HasValue ? $", channel={channelNumber}" : string.Empty)}";
        else
            error = $"[{cmd}({args})] {errorStr}: failed, status={status}{(channelNumber.HasValue ? $", channel={channelNumber}" : string.Empty)}";

        return true;
    }

    public static bool HasError(this Linlib.LinStatus status, int? channelNumber, string cmd, string args, out string error)
    {
        if (status == Linlib.LinStatus.linOK)
        {
            error = string.Empty;
            return false;
        }

        // No error text is looked up here, so the message holds only the command, the status and
        // the optional channel.
        if (string.IsNullOrWhiteSpace(args))
            error = $"[{cmd}]: failed, status={status}{(channelNumber.HasValue ? $", channel={channelNumber}" : string.Empty)}";
        else
            error = $"[{cmd}({args})]: failed, status={status}{(channelNumber.HasValue ? $", channel={channelNumber}" : string.Empty)}";

        return true;
    }

    public static bool HasError(this Kvlclib.Status status, string? cmd, string? args, out string error)
    {
        if (status == Kvlclib.Status.OK)
        {
            error = string.Empty;
            return false;
        }

        // Callers in this code pass null args, which IsNullOrWhiteSpace treats as blank, so they
        // get the short "[cmd] text" form.
        Kvlclib.GetErrorText(status, out string errorStr);
        if (string.IsNullOrWhiteSpace(args))
            error = $"[{cmd}] {errorStr}: failed, status={status}";
        else
            error = $"[{cmd}({args})] {errorStr}: failed, status={status}";

        return true;
    }

    public static bool HasError(this Kvadblib.Status status, string? cmd, string? args, out string error)
    {
        if (status == Kvadblib.Status.OK)
        {
            error = string.Empty;
            return false;
        }

        Kvadblib.GetErrorText(status, out string errorStr);
        if (string.IsNullOrWhiteSpace(args))
            error = $"[{cmd}] {errorStr}: failed, status={status}";
        else
            error = $"[{cmd}({args})] {errorStr}: failed, status={status}";

        return true;
    }
}
