/*
 * Exposes a fixed, read-only set of two base64-encoded pin strings for extension signers.
 */
namespace CanKingService.Services;

using System.Collections.Generic;

internal static class ExtensionSignerPins {
    public static readonly IReadOnlyCollection<string> Pins = [
        "ZEdAxzQltqVs8L0WJEoBmaz17mv3HDKyGkRycOJ00wo=",
        "SyD8mctGOn6BJXG16qI5m8oANKpleeaU1e5XltKDUK8="
    ];
}
