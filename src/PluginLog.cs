/*
 * Holds fixed values as static members: several system-name strings, a folder name, a resource-key
 * prefix that ends in a dot, a numeric release constant and a fixed date; SystemName and
 * SystemName3 return the same string.
 */
using System;

namespace MelveVo.Plugin.Misc.ReviewsIo
{
    public static class PluginLog
    {
        public const int ReleaseVersion = 100;

        public static string SystemName => "MelveVo.ReviewsIoPlugin";
        public static string SystemName2 => "ZENDATRA_Plugin.ReviewsIo";
        public static string SystemName2All => "ZENDATRAAll_Plugin.ReviewsIo";
        public static string SystemName3 => "MelveVo.ReviewsIoPlugin";
        public static string Folder => "MelveVo.Plugin.Misc.ReviewsIo";
        public static string ResourceNameUninstall => "Admin.MelveVo.Plugin.Misc.ReviewsIo.";
        public static DateTime NopCommerceReleaseDate => new DateTime(2025, 10, 20);
    }
}
