/*
 * Decides locally whether an account has enough speech quota to start a session, and turns
 * character counts and server quota reasons into user-facing text, billing speech at 50 characters
 * per second.
 */
using FastTranslation.Core.Account;

namespace FastTranslation.Core.Speech;

/// <summary>语音额度的本地判断与面向用户的文案。</summary>
public static class SpeechQuotaGate
{
    /// <summary>计费速率:一秒按 50 字计。</summary>
    public const int CharsPerSecond = 50;

    /// <summary>最短计费时长:5 秒 = 250 字。</summary>
    public const int MinBilledSeconds = 5;

    /// <summary>1 分钟 = 3000 字。</summary>
    public const int OneMinuteChars = 3000;

    /// <summary>开始会话前的最低门槛:本月或今日剩余要够 30 秒(1500 字)语音额度。</summary>
    public const int MinStartChars = 1500;

    /// <summary>开始会话前的额度判断:返回原因文案;null 才放行。纯函数,好测。</summary>
    public static string? Refusal(AccountUsage usage, int minChars = MinStartChars)
    {
        ArgumentNullException.ThrowIfNull(usage);
        if (usage.RemainingMonthlyChars < minChars) return "语音额度不足,本月剩余不够 30 秒,下月恢复";
        // The daily limit is optional: when RemainingDailyChars is null only the monthly check
        // applies, and the monthly refusal wins when both fall short.
        if (usage.RemainingDailyChars is { } daily && daily < minChars) return "语音额度不足,今天剩余不够 30 秒,明天恢复";
        return null;
    }

    /// <summary>把字数换成应用里用的时间词(50 字/秒)。</summary>
    public static string DescribeDuration(int chars)
    {
        // Negative counts clamp to zero, and integer division truncates. For example, 1500 chars
        // gives 30 seconds ("30 秒"), and 3100 chars gives 62 seconds, which shows as "1 分钟".
        var seconds = Math.Max(0, chars) / CharsPerSecond;
        return seconds < 60 ? $"{seconds} 秒" : $"{seconds / 60} 分钟";
    }

    /// <summary>把服务端 SPEECH_QUOTA_EXCEEDED 的 reason 码换成面向用户的说明。</summary>
    public static string DescribeQuotaReason(string? reason) => reason switch
    {
        "monthly_quota_exhausted" => "本月语音额度已用完,下月恢复或升级套餐",
        "daily_quota_exhausted" => "今日语音额度已用完,明天恢复或升级套餐",
        _ => "语音额度已用完,请升级套餐",
    };
}
