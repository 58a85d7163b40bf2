/*
 * Stores user preferences as indented JSON in settings.json, under a given directory or
 * LocalApplicationData\FastTranslation by default. AppSettings carries the defaults. Load returns
 * a fresh default instance when the file is missing, unreadable or holds null, and Save writes
 * through a temporary file that is then moved over settings.json.
 */
using System.Text.Json;

namespace FastTranslation.Core;

public sealed class AppSettings
{
    public bool FirstRunCompleted { get; set; }
    public bool SoftwareRendering { get; set; }
    public string TargetLanguage { get; set; } = "auto";
    public string SourceLanguage { get; set; } = "auto";
    public string Model { get; set; } = "qwen-mt-flash";
    public string Hotkey { get; set; } = "Ctrl+Alt+T";
    public string ImageHotkey { get; set; } = "Ctrl+Alt+S";
    public bool ClipboardFallbackEnabled { get; set; } = true;
    public bool WriteBackEnabled { get; set; } = true;
    public List<string> ExcludedProcesses { get; set; } = [];
    public string OverrideBaseUrl { get; set; } = "";
    public string AccountBaseUrl { get; set; } = "";
    /// <summary>主题,默认 system。</summary>
    public string Theme { get; set; } = "system";
    /// <summary>强调色,默认 electro。</summary>
    public string Accent { get; set; } = "electro";

    /// <summary>文档整篇翻译的「译为」。</summary>
    public string DocumentTargetLanguage { get; set; } = "en";
    /// <summary>上次选过的文档文件夹,下次直接沿用。</summary>
    public string DocumentLastFolder { get; set; } = "";
    /// <summary>听说翻译热键。</summary>
    public string SpeechHotkey { get; set; } = "Ctrl+Alt+V";
    /// <summary>听说翻译默认译为。</summary>
    public string SpeechTargetLanguage { get; set; } = "auto";
    /// <summary>是否默认显示识别出的原话。</summary>
    public bool SpeechShowSource { get; set; } = true;
    /// <summary>展示用句子上限。</summary>
    public int SpeechMaxSentences { get; set; } = 200;

    /// <summary>
    /// Same as new(): every property keeps its initializer value.
    /// </summary>
    public static AppSettings Default() => new();
}

public sealed class SettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
    };

    private readonly string _directory;
    private readonly string _filePath;

    public SettingsService(string? directory = null)
    {
        _directory = directory
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FastTranslation");
        _filePath = Path.Combine(_directory, "settings.json");
    }

    public AppSettings Load()
    {
        try
        {
            if (!File.Exists(_filePath))
            {
                return AppSettings.Default();
            }
            // Properties absent from the file keep their initializer values, so older files pick
            // up defaults for newer settings.
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_filePath), JsonOptions)
                   ?? AppSettings.Default();
        }
        catch
        {
            // Any read or parse error, including malformed JSON, falls back to defaults instead of
            // failing.
            return AppSettings.Default();
        }
    }

    public void Save(AppSettings settings)
    {
        // Save catches nothing, so IO or serialization errors reach the caller.
        Directory.CreateDirectory(_directory);
        string json = JsonSerializer.Serialize(settings, JsonOptions);
        string temp = _filePath + ".tmp";
        // Writing a .tmp file first keeps a failed write from leaving a half-written settings.json
        // behind.
        File.WriteAllText(temp, json);
        File.Move(temp, _filePath, overwrite: true);
    }
}
