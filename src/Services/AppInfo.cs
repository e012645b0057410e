/*
 * Holds the product name, tagline and version as constants that callers share.
 */
using System;

namespace ElsaNex.Services
{
    public static class AppInfo
    {
        public const string ProductName    = "飞讯网络工具箱";
        public const string ProductTagline = "VALNETOR NET OPS KIT";
        public const string Version        = "3.2.5";
    }
}
