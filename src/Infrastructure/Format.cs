using System;
using System.Globalization;

namespace ElsaNex.Infrastructure
{
    public static class Format
    {
        private static readonly string[] Units = { "B", "KB", "MB", "GB", "TB" };

        /// <summary>
        /// 1536 gives "1.5 KB"; values under 1024 stay whole bytes.
        /// </summary>
        public static string Bytes(long bytes)
        {
            double value = bytes;
            int unit = 0;
            while (Math.Abs(value) >= 1024 && unit < Units.Length - 1)
            {
                value /= 1024;
                unit++;
            }
            return value.ToString(unit == 0 ? "0" : "0.0", CultureInfo.InvariantCulture) + " " + Units[unit];
        }

        /// <summary>
        /// How long ago a UTC moment was, for labels such as "5 分钟前同步".
        /// </summary>
        public static string Relative(DateTime utc)
        {
            TimeSpan age = DateTime.UtcNow - utc;
            if (age.TotalMinutes < 1) return "刚刚";
            if (age.TotalHours < 1) return ((int)age.TotalMinutes).ToString(CultureInfo.InvariantCulture) + " 分钟前";
            if (age.TotalDays < 1) return ((int)age.TotalHours).ToString(CultureInfo.InvariantCulture) + " 小时前";
            return ((int)age.TotalDays).ToString(CultureInfo.InvariantCulture) + " 天前";
        }

        /// <summary>
        /// A remaining time such as "1 分 05 秒".
        /// </summary>
        public static string Duration(TimeSpan span)
        {
            if (span.TotalMinutes < 1) return Math.Ceiling(span.TotalSeconds).ToString(CultureInfo.InvariantCulture) + " 秒";
            return string.Format(CultureInfo.InvariantCulture, "{0} 分 {1:00} 秒", (int)span.TotalMinutes, span.Seconds);
        }
    }
}
