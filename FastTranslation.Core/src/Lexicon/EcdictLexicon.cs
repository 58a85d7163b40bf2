/*
 * Builds a case-insensitive word index over a tab-separated dictionary file, then decodes single
 * rows on demand into DictionaryEntry records. TryLoad scans the file once and keeps only each
 * row's byte offset and length. TryLookup reopens the file, reads that slice, and hands its fields
 * to EcdictText, which splits definitions, groups them by part of speech, and formats phonetics,
 * inflected forms and tags. DictionaryEntry then renders capped display text. Lookups assume the
 * file still holds the bytes it was indexed from.
 */
using System.Text;

namespace FastTranslation.Core.Lexicon;

public sealed record DictionarySense(string PartOfSpeech, IReadOnlyList<string> Definitions);

public sealed record DictionaryEntry(
    string Headword,
    string? Phonetic,
    IReadOnlyList<DictionarySense> Senses,
    IReadOnlyList<string> Forms,
    IReadOnlyList<string> Tags)
{
    public const string SourceName = "ECDICT";
    /// <summary>
    /// Falls back to an empty string instead of indexing into an empty list.
    /// </summary>
    public string Summary => Senses.Count == 0 || Senses[0].Definitions.Count == 0
        ? string.Empty : Senses[0].Definitions[0];

    /// <summary>
    /// Lines are the phonetic if present, up to four senses with up to six definitions each joined
    /// by a full-width semicolon, up to four forms, then every tag; a sense with no part of speech
    /// gets a dot bullet. E.g. senses n.[cat, pet] and v.[x] give "n. cat；pet" and "v. x".
    /// </summary>
    public string ToDisplayText()
    {
        var lines = new List<string>();
        if (!string.IsNullOrWhiteSpace(Phonetic))
            lines.Add(Phonetic!);
        foreach (var s in Senses.Take(4))
            lines.Add((s.PartOfSpeech.Length == 0 ? "· " : s.PartOfSpeech + " ") + string.Join("；", s.Definitions.Take(6)));
        if (Forms.Count > 0) lines.Add("变形 " + string.Join(" · ", Forms.Take(4)));
        if (Tags.Count > 0) lines.Add("词表 " + string.Join(" · ", Tags));
        return string.Join('\n', lines);
    }
}

/// <summary>Local-only vocabulary source.</summary>
public sealed class EcdictLexicon : ILexicon
{
    /// <summary>
    /// Caps how many distinct words are indexed; once reached, scanning stops and later rows are
    /// ignored.
    /// </summary>
    private const int MaxEntries = 500_000;
    /// <summary>
    /// Measured in UTF-8 bytes of the word field, not characters.
    /// </summary>
    private const int MaxWordBytes = 120;
    /// <summary>
    /// Rows longer than this many bytes, after dropping a trailing CR, are never indexed, which
    /// also bounds the buffer TryLookup allocates.
    /// </summary>
    private const int MaxPayloadBytes = 8_192;
    private readonly string _path;
    /// <summary>
    /// Keys compare ignoring case, so one entry serves both "Apple" and "apple".
    /// </summary>
    private readonly Dictionary<string, EntryRef> _index;

    private EcdictLexicon(string path, Dictionary<string, EntryRef> index)
    {
        _path = path;
        _index = index;
    }

    /// <summary>
    /// Indexes dictionary/ecdict.ftd: UTF-8 rows "word\tphonetic\ttranslation\texchange\ttag", one a
    /// line. Only each row's offset and length are kept; a row is decoded when it is looked up.
    /// Null when the file is missing or unreadable or holds no usable row.
    /// </summary>
    public static ILexicon? TryLoad(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var bytes = File.ReadAllBytes(path);
            var index = new Dictionary<string, EntryRef>(StringComparer.OrdinalIgnoreCase);
            var start = 0;
            while (start < bytes.Length && index.Count < MaxEntries)
            {
                // A row ends at the next LF or at end of file, so a last row without a newline is
                // still read.
                var end = Array.IndexOf(bytes, (byte)'\n', start);
                if (end < 0) end = bytes.Length;
                var length = end - start;
                // A CRLF row drops its CR so the stored length covers only the row's content.
                if (length > 0 && bytes[end - 1] == (byte)'\r') length--;
                // Searching only within this row keeps a tab in the next row from being taken as
                // this row's separator. E.g. a row "cat\t…" at offset 0 gives tab 3 and word
                // "cat".
                var tab = Array.IndexOf(bytes, (byte)'\t', start, length);
                // Rows with no word, an over-long word or an over-long payload are skipped.
                if (tab > start && tab - start <= MaxWordBytes && length <= MaxPayloadBytes)
                {
                    // Trimming can leave an empty word for a whitespace-only first field, which is
                    // then skipped.
                    var word = Encoding.UTF8.GetString(bytes, start, tab - start).Trim();
                    // The first row of a word wins.
                    if (word.Length > 0) index.TryAdd(word, new EntryRef(start, length));
                }
                // Steps past the LF; when end was the file length, the loop condition ends the
                // scan.
                start = end + 1;
            }
            return index.Count == 0 ? null : new EcdictLexicon(path, index);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Decodes exactly one indexed row. The file stream is local and disposed immediately.</summary>
    public bool TryLookup(string word, out DictionaryEntry? entry)
    {
        entry = null;
        if (!_index.TryGetValue(word, out var entryRef)) return false;
        try
        {
            // A fresh read-only stream per lookup lets other readers share the file and holds no
            // handle between calls.
            using var fs = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.Read);
            var buffer = new byte[entryRef.Length];
            fs.Position = entryRef.Offset;
            // If the file has shrunk since indexing, ReadExactly throws EndOfStreamException, an
            // IOException, and the lookup returns false.
            fs.ReadExactly(buffer);
            var parts = Encoding.UTF8.GetString(buffer).Split('\t');
            // Fields beyond the fifth are ignored; fewer than five means the row is not a full
            // record.
            if (parts.Length < 5) return false;
            var senses = EcdictText.ParseSenses(parts[2]);
            // A word that was indexed but whose translation yields no definition is reported as
            // not found.
            if (senses.Count == 0) return false;
            var headword = parts[0].Length == 0 ? word : parts[0];
            entry = new DictionaryEntry(headword,
                EcdictText.FormatPhonetic(parts[1]), senses,
                EcdictText.ParseForms(headword, parts[3]), EcdictText.ParseTags(parts[4]));
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Offset is the row's first byte in the file and Length its byte count without the line
    /// ending.
    /// </summary>
    private readonly record struct EntryRef(int Offset, int Length);
}

internal static class EcdictText
{
    /// <summary>
    /// ASCII and full-width commas and semicolons all separate definitions.
    /// </summary>
    private static readonly char[] DefinitionSeparators = { ',', '，', ';', '；' };

    /// <summary>
    /// Known tag codes map to display labels; ParseTags keeps any other code as written.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> TagNames = new Dictionary<string, string>(
        StringComparer.OrdinalIgnoreCase)
    {
        ["zk"] = "中考", ["gk"] = "高考", ["cet4"] = "四级", ["cet6"] = "六级",
        ["ky"] = "考研", ["toefl"] = "托福", ["ielts"] = "雅思", ["gre"] = "GRE"
    };

    /// <summary>
    /// The field writes line breaks as a literal backslash and n, turned into real newlines first.
    /// Groups keep their order of first appearance; a line with no recognised part of speech
    /// extends the previous group, or opens an unnamed group if it comes first. E.g. "vt. eat\nvi.
    /// eat, dine" gives one sense v. with [eat, dine].
    /// </summary>
    public static IReadOnlyList<DictionarySense> ParseSenses(string translation)
    {
        var groups = new List<SenseGroup>();
        foreach (var raw in translation.Replace("\\n", "\n").Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0) continue;
            var (pos, body) = SplitPartOfSpeech(line);
            var definitions = SplitDefinitions(body);
            if (definitions.Count == 0) continue;
            if (pos.Length == 0)
            {
                if (groups.Count > 0) AddDistinct(groups[^1].Definitions, definitions);
                else groups.Add(new SenseGroup(string.Empty, definitions));
                continue;
            }
            // Lines whose prefixes fold to the same canonical part of speech merge into one group,
            // with repeated definitions dropped.
            var existing = groups.Find(g => g.Pos == pos);
            if (existing is null) groups.Add(new SenseGroup(pos, definitions));
            else AddDistinct(existing.Definitions, definitions);
        }
        return groups.Select(g => new DictionarySense(g.Pos, g.Definitions)).ToArray();
    }

    /// <summary>
    /// The exchange field is slash-separated type:form pairs. A pair needs a non-empty type and
    /// form, types 0 and 1 are skipped, and forms equal to the headword or already seen are
    /// dropped, ignoring case. E.g. headword run with "p:ran/d:run/0:run" gives [ran].
    /// </summary>
    public static IReadOnlyList<string> ParseForms(string headword, string exchange)
    {
        if (string.IsNullOrWhiteSpace(exchange)) return Array.Empty<string>();
        var forms = new List<string>();
        foreach (var pair in exchange.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var i = pair.IndexOf(':');
            if (i <= 0 || i == pair.Length - 1) continue;
            var type = pair[..i];
            if (type is "0" or "1") continue;
            var form = pair[(i + 1)..].Trim();
            if (form.Length == 0 || string.Equals(form, headword, StringComparison.OrdinalIgnoreCase)) continue;
            if (!forms.Contains(form, StringComparer.OrdinalIgnoreCase)) forms.Add(form);
        }
        return forms;
    }

    /// <summary>
    /// Tags are space-separated; duplicates are removed after mapping, so two codes with the same
    /// label appear once.
    /// </summary>
    public static IReadOnlyList<string> ParseTags(string tag)
    {
        if (string.IsNullOrWhiteSpace(tag)) return Array.Empty<string>();
        var tags = new List<string>();
        foreach (var raw in tag.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var value = TagNames.TryGetValue(raw, out var mapped) ? mapped : raw;
            if (!tags.Contains(value, StringComparer.Ordinal)) tags.Add(value);
        }
        return tags;
    }

    /// <summary>
    /// Two lookalike schwa characters are unified to ə. Blank input yields an empty string, not
    /// null, which ToDisplayText skips. A value already starting with / or [ is kept; otherwise kæt
    /// becomes /kæt/.
    /// </summary>
    public static string? FormatPhonetic(string phonetic)
    {
        var value = phonetic.Trim().Replace('ә', 'ə').Replace('ǝ', 'ə');
        if (value.Length == 0) return string.Empty;
        return value.StartsWith('/') || value.StartsWith('[') ? value : $"/{value}/";
    }

    /// <summary>
    /// The prefix must be all ASCII letters and a known abbreviation; otherwise the whole line is
    /// body. E.g. "adj. red" gives (adj., red), while "e.g. red" finds prefix e, which has no
    /// mapping, so the line stays whole.
    /// </summary>
    private static (string Pos, string Body) SplitPartOfSpeech(string line)
    {
        var i = line.IndexOf('.');
        // A prefix counts only when the dot is at index 1 to 6, so "n." and "interj." match but a
        // longer word followed by a full stop does not.
        if (i <= 0 || i > 6) return (string.Empty, line);
        var prefix = line[..i];
        if (!prefix.All(char.IsAsciiLetter)) return (string.Empty, line);
        var canonical = MapPartOfSpeech(prefix);
        return canonical is null ? (string.Empty, line) : (canonical, line[(i + 1)..].Trim());
    }

    /// <summary>
    /// Folds variants to one label ignoring case, e.g. vt, vi and aux all become v.; unknown
    /// prefixes give null.
    /// </summary>
    private static string? MapPartOfSpeech(string prefix) => prefix.ToLowerInvariant() switch
    {
        "n" or "pl" => "n.", "v" or "vi" or "vt" or "aux" => "v.", "a" or "adj" => "adj.",
        "ad" or "adv" => "adv.", "prep" => "prep.", "conj" => "conj.", "pron" => "pron.",
        "num" => "num.", "art" => "art.", "int" or "interj" => "int.", _ => null
    };

    /// <summary>
    /// Empty pieces are dropped and exact repeats removed, keeping first-seen order.
    /// </summary>
    private static List<string> SplitDefinitions(string body)
    {
        var definitions = new List<string>();
        foreach (var item in body.Split(DefinitionSeparators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            if (!definitions.Contains(item, StringComparer.Ordinal)) definitions.Add(item);
        return definitions;
    }

    private static void AddDistinct(List<string> target, IEnumerable<string> additions)
    {
        foreach (var item in additions)
            if (!target.Contains(item, StringComparer.Ordinal)) target.Add(item);
    }

    /// <summary>
    /// Holds a mutable list so later lines can be merged in before the result is frozen into a
    /// DictionarySense.
    /// </summary>
    private sealed class SenseGroup
    {
        public SenseGroup(string pos, List<string> definitions) { Pos = pos; Definitions = definitions; }
        public string Pos { get; }
        public List<string> Definitions { get; }
    }
}
