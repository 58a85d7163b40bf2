using System;
using FastTranslation.Core.Account;

namespace FastTranslation.Core.Speech;

/// <summary>
/// Pre-flight quota check for the speech tab: requiring 30 seconds of recognition to be
/// chargeable before start (never start unable to pay the first bill), while actual billing is
/// measured server-side, so a short speech costs only what it used.
///
/// Chars is the canonical unit; seconds→chars uses a fixed 50 chars/second (this is only the
/// pre-flight estimate).
/// </summary>
public static class SpeechQuotaGate
{
  /// <summary>Canonical 16kHz×16bit mono PCM: 50 chars per second of speech.</summary>
  public const int CharsPerSecond = 50;

  /// <summary>Every audio-holding session bills at least this much.</summary>
  public const int MinBilledSeconds = 5;

  /// <summary>One minute of recognition, in chars.</summary>
  public const int OneMinuteChars = CharsPerSecond * 60;

  /// <summary>The pre-flight bar to start: 30 seconds of recognition must be chargeable.</summary>
  public const int MinStartChars = 1500;

  /// <summary>Refusal text shown on the empty speech tab when the daily or monthly pool is
  /// too low, or null when the account has room to start.</summary>
  public static string? Refusal(AccountUsage usage, int minChars = MinStartChars)
  {
    ArgumentNullException.ThrowIfNull(usage);
    // The monthly pool decides before the daily one.
    if (usage.RemainingMonthlyChars < minChars) return "语音额度不足,本月剩余不够 30 秒,下月恢复";
    // A null daily remainder means no daily limit applies and only the monthly pool is checked.
    if (usage.RemainingDailyChars is { } daily && daily < minChars) return "语音额度不足,今天剩余不够 30 秒,明天恢复";
    return null;
  }

  /// <summary>Human label for a char budget used as a duration: 1500→"30 秒", 6000→"2 分钟".</summary>
  public static string DescribeDuration(int chars)
  {
    // Integer division floors: 6000 gives 120 seconds and "2 分钟", 89 chars give "1 秒", and
    // negatives clamp to "0 秒".
    var seconds = Math.Max(0, chars) / CharsPerSecond;
    // Minutes also floor, so 5999 chars (119 seconds) show as "1 分钟".
    return seconds < 60 ? $"{seconds} 秒" : $"{seconds / 60} 分钟";
  }

  /// <summary>Copy for the error code the gateway announces when a running session hits the quota
  /// ceiling.</summary>
  public static string DescribeQuotaReason(string reason) => reason switch
  {
    "monthly_quota_exhausted" => "本月语音额度已用完,下月恢复或升级套餐",
    "daily_quota_exhausted" => "今日语音额度已用完,明天恢复或升级套餐",
    _ => "语音额度已用完,请升级套餐",
  };
}
