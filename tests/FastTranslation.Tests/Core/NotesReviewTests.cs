using FastTranslation.Core.Notes;

namespace FastTranslation.Tests.Core;

public sealed class NotesReviewTests
{
    /// <summary>
    /// Stage and due time are the last two positional fields; 0 and 0 make a never-reviewed note.
    /// </summary>
    private static Note NewNote(string text, int stage = 0, long dueAt = 0) =>
        new(Guid.NewGuid(), NoteKind.Word, text, "译", "English", "Chinese", "m", "", "", 0, 0, stage, dueAt);

    [Fact]
    public void SessionWalksDueCardsThenFreshOnesAndGradesScheduleEach()
    {
        const long now = 1_750_000_000;
        // One due card and one fresh card, with the counts matching.
        var queue = new ReviewQueue([NewNote("due", stage: 4, dueAt: now - 60)], [NewNote("fresh")], 1, 1);
        var session = new ReviewSession(queue.All);
        var graded = new List<(string, int, long, bool)>();

        foreach (var grade in new[] { ReviewGrade.Known, ReviewGrade.Forgot })
        {
            var card = session.Current!;
            var (stage, dueAt) = ReviewSchedule.Schedule(card.Stage, grade, now);
            // Advance returns true while another card remains.
            graded.Add((card.SourceText, stage, dueAt - now, session.Advance()));
        }

        // Known at stage 4 goes to stage 5, due in 14 days. Forgot goes to stage 1, due in 600
        // seconds.
        Assert.Equal([("due", 5, 14 * 86400L, true), ("fresh", 1, 600L, false)], graded);
        Assert.True(session.IsFinished);
        Assert.Null(session.Current);
    }

    [Theory]
    [InlineData(0, ReviewGrade.Known, 4)]
    [InlineData(4, ReviewGrade.Known, 5)]
    [InlineData(7, ReviewGrade.Known, 7)]
    [InlineData(12, ReviewGrade.Known, 7)]
    [InlineData(6, ReviewGrade.Fuzzy, 2)]
    [InlineData(-3, ReviewGrade.Familiar, 3)]
    [InlineData(5, ReviewGrade.Forgot, 1)]
    public void NextStageFollowsTheGrade(int stage, ReviewGrade grade, int expected) =>
        Assert.Equal(expected, ReviewSchedule.NextStage(stage, grade));

    [Fact]
    public void GradesAndKindsReadBackTheirWireWords()
    {
        foreach (var grade in ReviewSchedule.AllGrades)
            Assert.True(ReviewSchedule.TryParseGrade(ReviewSchedule.ToWire(grade), out var read) && read == grade);
        foreach (var kind in Enum.GetValues<NoteKind>())
            Assert.True(NoteKinds.TryParse(NoteKinds.ToWire(kind), out var read) && read == kind);

        // Parsing trims and ignores case.
        Assert.True(ReviewSchedule.TryParseGrade(" KNOWN ", out var known) && known == ReviewGrade.Known);
        Assert.False(ReviewSchedule.TryParseGrade("meh", out _));
        Assert.False(NoteKinds.TryParse(null, out _));
    }

    [Theory]
    [InlineData("apple", NoteKind.Word)]
    [InlineData("“don't,”", NoteKind.Word)]
    [InlineData("look up to", NoteKind.Phrase)]
    [InlineData("你好世界", NoteKind.Phrase)]
    [InlineData("Stop it!", NoteKind.Sentence)]
    [InlineData("one two three four five six", NoteKind.Sentence)]
    [InlineData("这是一段没有句号但是很长的中文", NoteKind.Sentence)]
    [InlineData("   ", null)]
    public void ClassifierPicksWordPhraseOrSentence(string text, NoteKind? expected) =>
        Assert.Equal(expected, NoteClassifier.Classify(text));
}
