/*
 * Formats the version value from Canlib.canGetVersionEx as major.minor with an optional letter
 * suffix.
 */
using Kvaser.CanLib;

namespace Kvaser.Sdk;

public static class Versions
{
    public static string CanlibVersion()
    {
        int canlibVer = Canlib.canGetVersionEx(Canlib.canVERSION_CANLIB32_PRODVER32);
        int major = (canlibVer >> 16) & 0xff;
        int minor = (canlibVer >> 8) & 0xff;
        int suffix = canlibVer & 0xff;

        // A nonzero low byte becomes a character; for example, 0x00051A61 gives 5, 26 and 0x61, so
        // "5.26a".
        if (suffix != 0)
        {
            char ch = Convert.ToChar(suffix);
            return $"{major}.{minor}{ch}";
        }
        return $"{major}.{minor}";
    }
}
