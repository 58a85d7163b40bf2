using System;

namespace FastTranslation.Core.Speech;

/// <summary>
/// One sentence of the speech tab, rendered as `原: X` / `译: Y`.
/// Lines are keyed by the recognizer's sentence id: a nonfinal may arrive first as its own line
/// and be updated in place; when the final arrives the same sentence becomes one finished pair.
/// </summary>
public sealed record SpeechTranscriptLine(
  int SentenceId,
  string Source,
  string Target,
  bool IsFinal,
  DateTimeOffset StartedAt
)
{
  /// <summary>
  /// True when a finished sentence has no translation text, so the view only shows its `原:` line.
  /// </summary>
  public bool IsUntranslated => IsFinal && string.IsNullOrWhiteSpace(Target);
}
