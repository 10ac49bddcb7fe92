namespace Kvaser.KvadbLib;

public static partial class Kvadblib
{
    private static string? ReadDbc(Hnd dh, string text) => "DBC files are not read yet";

    private static string? ReadLdf(Hnd dh, string text) => "LDF files are not read yet";

    private static string WriteDbc(Hnd dh) => "";
}
