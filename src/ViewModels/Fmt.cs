/*
 * Turns raw values into short Chinese display text for the views: durations, dates, byte sizes
 * through the Java service's formatter, and relative times. Null dates show a dash.
 */
using System;
using Avalonia.Media.Imaging;
using JalveLia.Models;
using JalveLia.Services;

namespace JalveLia.ViewModels;

/// <summary>格式化工具。</summary>
public static class Fmt
{
    /// <summary>
    /// Shows the two largest units, with the larger one truncated. For example, 90061 s gives "1 天
    /// 1 小时", 3700 s gives "1 小时 1 分", and 30 s has 0 whole minutes, which Math.Max raises to "1
    /// 分钟". Zero or negative input gives "0 分钟".
    /// </summary>
    public static string Duration(long seconds)
    {
        if (seconds <= 0) return "0 分钟";
        var ts = TimeSpan.FromSeconds(seconds);
        if (ts.TotalDays >= 1) return $"{(int)ts.TotalDays} 天 {ts.Hours} 小时";
        if (ts.TotalHours >= 1) return $"{(int)ts.TotalHours} 小时 {ts.Minutes} 分";
        return $"{Math.Max(1, ts.Minutes)} 分钟";
    }

    public static string ShortDate(DateTime? time) => time == null ? "—" : time.Value.ToString("yyyy.MM.dd");
    public static string DateTimeText(DateTime? time) => time == null ? "—" : time.Value.ToString("yyyy.MM.dd HH:mm");
    public static string Size(long bytes) => JavaService.FormatSize(bytes);

    /// <summary>
    /// Compares against local DateTime.Now, so the argument should be local time. A time in the
    /// future gives a negative difference, which is under one minute and shows "刚刚". From 30 days
    /// on, the plain date is shown.
    /// </summary>
    public static string Relative(DateTime time)
    {
        var now = DateTime.Now;
        var diff = now - time;
        if (diff.TotalMinutes < 1) return "刚刚";
        if (diff.TotalHours < 1) return $"{(int)diff.TotalMinutes} 分钟前";
        if (diff.TotalDays < 1) return $"{(int)diff.TotalHours} 小时前";
        if (diff.TotalDays < 30) return $"{(int)diff.TotalDays} 天前";
        return time.ToString("yyyy.MM.dd");
    }
}
