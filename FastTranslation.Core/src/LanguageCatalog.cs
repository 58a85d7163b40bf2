/*
 * Maps configuration language codes to the English names sent to the API and to Chinese display
 * names. One list of LanguageInfo entries feeds two case-insensitive lookup tables, built once
 * when the type initializes, one keyed by code and one by API name. TryGet, ToApiName and
 * DisplayNameForApiName read those tables, and the last two return their input unchanged when the
 * key is unknown.
 */
namespace FastTranslation.Core;

/// <summary>语言目录：配置侧是 BCP-47 语言码（zh/en/ja），API 侧英文名（Chinese/English/Japanese）。</summary>
public sealed record LanguageInfo(string Code, string ApiName, string DisplayName);

public static class LanguageCatalog
{
    /// <summary>
    /// These constants let callers name the two codes without literals, and they match the first
    /// two entries of Languages.
    /// </summary>
    public const string ChineseCode = "zh";
    public const string EnglishCode = "en";

    /// <summary>
    /// Callers see the entries in this order. Each Code and each ApiName must be unique ignoring
    /// case, because ToDictionary below throws on a duplicate key and the type would then fail to
    /// initialize.
    /// </summary>
    public static readonly IReadOnlyList<LanguageInfo> Languages = new[]
    {
        new LanguageInfo(ChineseCode, "Chinese", "中文(简体)"),
        new LanguageInfo(EnglishCode, "English", "英语"),
        new LanguageInfo("ja", "Japanese", "日语"),
        new LanguageInfo("ko", "Korean", "韩语"),
        new LanguageInfo("de", "German", "德语"),
        new LanguageInfo("fr", "French", "法语"),
        new LanguageInfo("es", "Spanish", "西班牙语"),
        new LanguageInfo("pt", "Portuguese", "葡萄牙语"),
        new LanguageInfo("ru", "Russian", "俄语"),
        new LanguageInfo("it", "Italian", "意大利语"),
        new LanguageInfo("ar", "Arabic", "阿拉伯语"),
        new LanguageInfo("hi", "Hindi", "印地语"),
        new LanguageInfo("th", "Thai", "泰语"),
        new LanguageInfo("vi", "Vietnamese", "越南语"),
        new LanguageInfo("id", "Indonesian", "印尼语"),
        new LanguageInfo("ms", "Malay", "马来语"),
        new LanguageInfo("tr", "Turkish", "土耳其语"),
        new LanguageInfo("nl", "Dutch", "荷兰语"),
        new LanguageInfo("pl", "Polish", "波兰语"),
        new LanguageInfo("sv", "Swedish", "瑞典语"),
        new LanguageInfo("da", "Danish", "丹麦语"),
        new LanguageInfo("fi", "Finnish", "芬兰语"),
        new LanguageInfo("no", "Norwegian", "挪威语"),
        new LanguageInfo("cs", "Czech", "捷克语"),
        new LanguageInfo("sk", "Slovak", "斯洛伐克语"),
        new LanguageInfo("hu", "Hungarian", "匈牙利语"),
        new LanguageInfo("ro", "Romanian", "罗马尼亚语"),
        new LanguageInfo("bg", "Bulgarian", "保加利亚语"),
        new LanguageInfo("el", "Greek", "希腊语"),
        new LanguageInfo("he", "Hebrew", "希伯来语"),
        new LanguageInfo("uk", "Ukrainian", "乌克兰语"),
        new LanguageInfo("fa", "Persian", "波斯语"),
        new LanguageInfo("ur", "Urdu", "乌尔都语"),
        new LanguageInfo("bn", "Bengali", "孟加拉语"),
        new LanguageInfo("ta", "Tamil", "泰米尔语"),
        new LanguageInfo("te", "Telugu", "泰卢固语"),
        new LanguageInfo("ml", "Malayalam", "马拉雅拉姆语"),
        new LanguageInfo("kn", "Kannada", "卡纳达语"),
        new LanguageInfo("mr", "Marathi", "马拉地语"),
        new LanguageInfo("gu", "Gujarati", "古吉拉特语"),
        new LanguageInfo("pa", "Punjabi", "旁遮普语"),
        new LanguageInfo("my", "Burmese", "缅甸语"),
        new LanguageInfo("km", "Khmer", "高棉语"),
        new LanguageInfo("lo", "Lao", "老挝语"),
        new LanguageInfo("si", "Sinhala", "僧伽罗语"),
        new LanguageInfo("ne", "Nepali", "尼泊尔语"),
        new LanguageInfo("mn", "Mongolian", "蒙古语"),
        new LanguageInfo("kk", "Kazakh", "哈萨克语"),
        new LanguageInfo("uz", "Uzbek", "乌兹别克语"),
        new LanguageInfo("az", "Azerbaijani", "阿塞拜疆语"),
        new LanguageInfo("ka", "Georgian", "格鲁吉亚语"),
        new LanguageInfo("hy", "Armenian", "亚美尼亚语"),
        new LanguageInfo("sr", "Serbian", "塞尔维亚语"),
        new LanguageInfo("hr", "Croatian", "克罗地亚语"),
        new LanguageInfo("bs", "Bosnian", "波斯尼亚语"),
        new LanguageInfo("sl", "Slovenian", "斯洛文尼亚语"),
        new LanguageInfo("lt", "Lithuanian", "立陶宛语"),
        new LanguageInfo("lv", "Latvian", "拉脱维亚语"),
        new LanguageInfo("et", "Estonian", "爱沙尼亚语"),
        new LanguageInfo("sq", "Albanian", "阿尔巴尼亚语"),
        new LanguageInfo("mk", "Macedonian", "马其顿语"),
        new LanguageInfo("sw", "Swahili", "斯瓦希里语"),
        new LanguageInfo("am", "Amharic", "阿姆哈拉语"),
        new LanguageInfo("ha", "Hausa", "豪萨语"),
        new LanguageInfo("yo", "Yoruba", "约鲁巴语"),
        new LanguageInfo("zu", "Zulu", "祖鲁语"),
        new LanguageInfo("af", "Afrikaans", "南非荷兰语"),
        new LanguageInfo("ca", "Catalan", "加泰罗尼亚语"),
        new LanguageInfo("gl", "Galician", "加利西亚语"),
        new LanguageInfo("eu", "Basque", "巴斯克语"),
        new LanguageInfo("is", "Icelandic", "冰岛语"),
        new LanguageInfo("ga", "Irish", "爱尔兰语"),
        new LanguageInfo("cy", "Welsh", "威尔士语"),
        new LanguageInfo("be", "Belarusian", "白俄罗斯语"),
    };

    /// <summary>
    /// This must stay after Languages. Static initializers run in textual order, so placing these
    /// first would call ToDictionary on a null source and fail type initialization.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, LanguageInfo> ByCode = Languages.ToDictionary(l => l.Code, StringComparer.OrdinalIgnoreCase);
    private static readonly IReadOnlyDictionary<string, LanguageInfo> ByApiName = Languages.ToDictionary(l => l.ApiName, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns false with info set to null when code is null or not in the catalog. The lookup
    /// ignores case, so "ZH" finds the Chinese entry.
    /// </summary>
    public static bool TryGet(string? code, out LanguageInfo? info)
    {
        info = code == null ? null : ByCode.GetValueOrDefault(code);
        return info != null;
    }

    /// <summary>
    /// Unknown codes pass through unchanged: "ja" becomes "Japanese", but "xx" stays "xx". A null
    /// code also comes back as null, because TryGet rejects it.
    /// </summary>
    public static string ToApiName(string code) => TryGet(code, out var info) ? info!.ApiName : code;

    /// <summary>
    /// This is the reverse lookup, keyed by API name. "English" gives "英语", while an unlisted name
    /// such as "Latin" is returned as given. A null apiName throws from the dictionary lookup.
    /// </summary>
    public static string DisplayNameForApiName(string apiName) => ByApiName.TryGetValue(apiName, out var info) ? info.DisplayName : apiName;
}
