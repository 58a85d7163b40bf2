using FastTranslation.Core.Lexicon;

namespace FastTranslation.Tests.Core;

/// <summary>Writes a small dictionary/ecdict.ftd of the given rows and loads it as the App does.</summary>
internal static class EcdictFile
{
    public static string Write(string text)
    {
        // A unique name per call, so parallel tests never share a file.
        string path = Path.Combine(Path.GetTempPath(), $"ecdict-{Guid.NewGuid():N}.ftd");
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// TryLoad returns null for a missing or unusable file; these rows are always usable.
    /// </summary>
    public static ILexicon Load(params string[] rows) => EcdictLexicon.TryLoad(Write(string.Join("\n", rows)))!;
}

public sealed class LexiconTests
{
    private static string[] Senses(DictionaryEntry entry) =>
        entry.Senses.Select(s => s.PartOfSpeech + string.Join("|", s.Definitions)).ToArray();

    [Fact]
    public void LookupDecodesTheIndexedRow()
    {
        // Rows are tab-separated: headword, phonetic, definitions, forms, tags. Definitions are
        // split on a literal backslash-n.
        var lexicon = EcdictFile.Load(
            "sky\t\tn. 天空\t\t",
            "abandon\tә'bændәn\tvt. 放弃, 抛弃\\nn. 放任\\nvt. 遗弃\\n(口)丢下\tp:abandoned/d:abandoned/0:abandon/3:abandons\tcet4 ky xyz");

        Assert.True(lexicon.TryLookup("ABANDON", out var entry));

        Assert.Equal("abandon", entry.Headword);
        Assert.Equal("/ə'bændən/", entry.Phonetic);
        // Senses group by part of speech: vt. reads as v., and a line with no part of speech joins
        // the preceding one.
        Assert.Equal(["v.放弃|抛弃|遗弃", "n.放任|(口)丢下"], Senses(entry));
        // Duplicate forms collapse, and the 0: entry, the lemma, is left out.
        Assert.Equal(["abandoned", "abandons"], entry.Forms);
        Assert.Equal(["四级", "考研", "xyz"], entry.Tags);
    }

    [Fact]
    public void InterjectionIsAPartOfSpeech()
    {
        var lexicon = EcdictFile.Load("hello\t\tinterj. 喂；你好\t\t");

        Assert.True(lexicon.TryLookup("hello", out var entry));

        Assert.Equal(["int.喂|你好"], Senses(entry));
    }

    [Fact]
    public void CrlfRowsReadCleanAndTheFirstRowOfAWordWins()
    {
        // The row with no headword is skipped, and "Run" repeats "run" without regard to case, so
        // the first row is kept.
        var lexicon = EcdictLexicon.TryLoad(EcdictFile.Write("run\t\tv. 跑\t\t\r\n\tno word\r\nRun\t\tn. 第二行\t\t\r\nsky\t\tn. 天空\t\tgk\r\n"))!;

        Assert.True(lexicon.TryLookup("run", out var run));
        Assert.True(lexicon.TryLookup("sky", out var sky));

        Assert.Equal(["v.跑"], Senses(run));
        Assert.Equal(["高考"], sky.Tags);
    }

    [Fact]
    public void MissingOrUnusableFileLoadsNothing()
    {
        Assert.Null(EcdictLexicon.TryLoad(Path.Combine(Path.GetTempPath(), $"absent-{Guid.NewGuid():N}.ftd")));
        // A file whose only rows lack a headword or carry a 200-character one has no usable row,
        // so it gives null.
        Assert.Null(EcdictLexicon.TryLoad(EcdictFile.Write("\n\tno word\n" + new string('x', 200) + "\tlong word\n")));
    }
}
