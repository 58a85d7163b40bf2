/*
 * Fetches a signed version manifest from several URLs at once and reports whether a newer release
 * exists, is already installed, or could not be determined. UpdateChannel supplies the default
 * owner, repository and manifest URLs. UpdateChecker starts one FetchAsync per URL under a shared
 * linked token, and CheckAsync consumes the results through NextAsync in the order they arrive.
 * The outcome is an UpdateCheckResult, and UpdateCheckNotice turns the up-to-date and failed cases
 * into text for the user.
 */
namespace FastTranslation.Core;

/// <summary>
/// 更新检查这次到底问到了什么。
///
/// 状态分三档而不是两档:「答案就有更新 / 答案已经是最新 / 两边都没问到」。两边都没问到完全不等于「已经是最新」。
/// </summary>
public sealed record UpdateCheckResult(
    UpdateCheckStatus Status,
    UpdateManifest? Manifest,
    string Detail,
    string? SourceUrl = null)
{
    /// <summary>
    /// Both conditions are needed, so a result built with UpdateAvailable but no manifest does not
    /// count as an update.
    /// </summary>
    public bool HasUpdate => Status == UpdateCheckStatus.UpdateAvailable && Manifest is not null;
}

public static class UpdateChannel
{
    /// <summary>更新仓库在 GitHub 上的归属,拼下载页和回退清单地址用。</summary>
    public const string Owner = "example-owner";

    public const string Repository = "FTranslation-Updates";

    public const string ManifestFile = "version.json";

    /// <summary>下载页:域名和 Pages 都不通时把这个地址给用户,告诉他去哪拿包。</summary>
    public static string ReleasesPageUrl =>
        $"https://github.com/{Owner}/{Repository}/releases/latest";

    /// <summary>
    /// 清单按顺序回退。第一个用自有域名,防的是 GitHub 仓库 / 标签 / Release 被删或改名。
    /// 这个候选挂在承运商手里,域名欠费或被劫持它同样挂,所以必须带上 GitHub Pages 这条独立通道。
    /// </summary>
    public static IReadOnlyList<string> ManifestUrls { get; } = new[]
    {
        "https://updates.example/updates/version.json",
        $"https://{Owner.ToLowerInvariant()}.github.io/{Repository}/version.json"
    };
}

/// <summary>
/// 更新检查,**赛跑式**问清单。
///
/// 候选源之间不能是一个接一个地等,那样主源挂着时本来 GitHub 能秒回的结果会被一个完整超时顶住。
/// 两个源并发发起,**第一个读到新版的结果立刻返回**,另一个就地取消。也不能是简单的「后到的覆盖先到的」,
/// 那样慢的那个会把正确的答案踢掉。
/// </summary>
public sealed class UpdateChecker
{
    /// <summary>
    /// 并发赛跑,但第一个「已是最新」答案出现后**不立刻返回**。
    ///
    /// · 先收到的是「最新」而别的源还没回来 → **再等一小会儿**,让行为不一致的清单有机会亮出来。
    /// · 别的源随后报出「有新版」 → 整体改报这个源的。
    /// · 等完一小会儿仍没别的答案 → 收下「已是最新」,因为没有源给出相反结论。
    /// </summary>
    private static readonly TimeSpan StaleConfirmWindow = TimeSpan.FromMilliseconds(1500);

    private readonly HttpClient _http;
    /// <summary>
    /// All URLs are requested at once; their order only affects how failures are listed in a Failed
    /// detail.
    /// </summary>
    private readonly IReadOnlyList<string> _manifestUrls;
    private readonly ReleaseVersion _currentVersion;
    private readonly string? _publisherKey;

    /// <summary>
    /// 只收用 <paramref name="publisherKey"/> 签过名的清单;别的源(域名被劫持)端出来的清单按失败算,赛跑照常往下走。
    /// </summary>
    public UpdateChecker(HttpClient http, IReadOnlyList<string> manifestUrls, ReleaseVersion currentVersion, string? publisherKey)
    {
        _http = http;
        _manifestUrls = manifestUrls;
        _currentVersion = currentVersion;
        _publisherKey = publisherKey;
    }

    public async Task<UpdateCheckResult> CheckAsync(CancellationToken cancellationToken)
    {
        // With no URLs nothing would be started and the loop would end at once, so an explicit
        // reason is returned instead.
        if (_manifestUrls.Count == 0)
        {
            return new UpdateCheckResult(UpdateCheckStatus.Failed, null, "no manifest source configured");
        }

        // 赢了就把另一个取消。外层的取消要一路传进去,不传出去就成了「网断开也要等满超时」。
        using var race = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Every fetch is started before any is awaited, so the sources run concurrently, and one
        // race.Cancel stops all of them.
        var pending = new List<Task<SourceResult>>(_manifestUrls.Count);
        foreach (var url in _manifestUrls)
        {
            pending.Add(FetchAsync(url, race.Token));
        }

        // Failure reasons keyed by URL; they are reported only if no source produced a valid
        // manifest.
        var failures = new Dictionary<string, string>(StringComparer.Ordinal);
        // Holds the highest version among up-to-date answers, e.g. if A reports 1.2.0 and B later
        // reports 1.1.0, A is kept.
        UpdateManifest? newest = null;
        string? newestUrl = null;
        // 领先者的宽限窗口:读到「没有更新」才给别的源留时间;读到更新直接返回,不用等。
        DateTime? graceEnds = null;

        while (true)
        {
            // Worked case: the current version is 1.2.0 and A answers 1.2.0 at 100 ms, which opens
            // a window until 1600 ms. If B answers 1.3.0 at 900 ms, UpdateAvailable from B is
            // returned. If B fails instead, its reason is recorded, nothing is left pending, and
            // A's UpToDate result is returned.
            var won = await NextAsync(pending, graceEnds).ConfigureAwait(false);

            // 没有候选了,或者宽限已经到期
            if (won is null)
            {
                break;
            }

            // race.Cancel is only called right before returning, so a cancelled fetch seen here
            // comes from the caller's token, and that cancellation is rethrown.
            if (won.Value.IsCancelled)
            {
                cancellationToken.ThrowIfCancellationRequested();
                continue;
            }

            var manifest = won.Value.Manifest;
            if (manifest is null)
            {
                // A failing source does not end the race; answers still pending from other URLs
                // can succeed.
                failures[won.Value.Url] = won.Value.Error;
                continue;
            }

            // Any verified manifest newer than the running version wins immediately, without
            // waiting for the grace window.
            if (manifest.Version.IsNewerThan(_currentVersion))
            {
                // 答案定了,另一条路白跑就停掉
                race.Cancel();
                return new UpdateCheckResult(UpdateCheckStatus.UpdateAvailable, manifest, $"{_currentVersion} -> {manifest.Version}", won.Value.Url);
            }

            // Only a strictly newer version replaces the kept one, so on a tie the earlier answer
            // stays.
            if (newest is null || manifest.Version.IsNewerThan(newest.Version))
            {
                newest = manifest;
                newestUrl = won.Value.Url;
            }

            // 已经是最新。只是先不着急返回:别的源如果晚一步报出更高的版本,就改报那个。
            graceEnds ??= DateTime.UtcNow + StaleConfirmWindow;
        }

        // Recorded failures are dropped once any source produced a valid manifest; with none, they
        // are joined, or the generic detail is used if nothing was recorded.
        return newest is not null
            ? new UpdateCheckResult(
                UpdateCheckStatus.UpToDate,
                newest,
                $"latest is {newest.Version}, current is {_currentVersion}",
                newestUrl)
            : new UpdateCheckResult(
                UpdateCheckStatus.Failed,
                null,
                failures.Count == 0 ? "no manifest source answered" : JoinFailures(failures));
    }

    /// <summary>
    /// 取下一个回来的结果;开了宽限窗口时只等到窗口结束。
    /// 没有候选或窗口到期,将结果收成 null。
    /// </summary>
    private static async Task<SourceResult?> NextAsync(List<Task<SourceResult>> pending, DateTime? graceEnds)
    {
        // Task.WhenAny throws on an empty list, so an exhausted list is reported as null here.
        if (pending.Count == 0)
        {
            return null;
        }

        // 还没开宽限窗口,就直接等下一个回来的
        if (graceEnds is null)
        {
            var finished = await Task.WhenAny(pending).ConfigureAwait(false);
            pending.Remove(finished);
            return await finished.ConfigureAwait(false);
        }

        // The remaining time is recomputed on each call from a fixed end time set by the first
        // up-to-date answer, so later answers never extend the window.
        var remaining = graceEnds.Value - DateTime.UtcNow;
        if (remaining <= TimeSpan.Zero)
        {
            return null;
        }

        var timer = Task.Delay(remaining);
        // The timer joins the wait so that a source that never answers cannot hold the result past
        // the window.
        var first = await Task.WhenAny(pending.Cast<Task>().Append(timer)).ConfigureAwait(false);
        if (ReferenceEquals(first, timer))
        {
            return null;
        }

        // Anything other than the timer must be one of the pending fetch tasks, so this cast
        // holds.
        var result = (Task<SourceResult>)first;
        pending.Remove(result);
        return await result.ConfigureAwait(false);
    }

    private string JoinFailures(Dictionary<string, string> failures)
    {
        // Reasons follow the configured URL order rather than arrival order, e.g. "urlA -> HTTP
        // 404 | urlB -> timeout".
        return string.Join(" | ", _manifestUrls.Where(failures.ContainsKey).Select(url => $"{url} -> {failures[url]}"));
    }

    /// <summary>
    /// 拉取结果三态:清单(null 表示「没有清单」)、失败原因、被调用方取消。
    /// 取消必须和失败区分开,否则正常结算别的源时这个源会报一行噪音。
    /// </summary>
    private readonly record struct SourceResult(string Url, UpdateManifest? Manifest, string Error, bool IsCancelled)
    {
        public static SourceResult Ok(string url, UpdateManifest manifest) => new(url, manifest, string.Empty, false);

        public static SourceResult Failed(string url, string error) => new(url, null, error, false);

        /// <summary>
        /// Error stays empty both here and on success, so only IsCancelled separates a lost race
        /// from a failure.
        /// </summary>
        public static SourceResult Cancelled(string url) => new(url, null, string.Empty, true);
    }

    private async Task<SourceResult> FetchAsync(string url, CancellationToken token)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            using var response = await _http.SendAsync(request, token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return SourceResult.Failed(url, $"HTTP {(int)response.StatusCode}");
            }

            // The same token covers reading the body, so a lost race also stops a slow download.
            var json = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
            if (!UpdateManifest.TryParse(json, out var manifest, out var error))
            {
                return SourceResult.Failed(url, error);
            }

            // Only a manifest passing VerifySignature is accepted; otherwise this source counts as
            // failed and the other sources keep racing.
            return manifest.VerifySignature(_publisherKey ?? string.Empty)
                ? SourceResult.Ok(url, manifest)
                : SourceResult.Failed(url, "signature does not match the publisher key");
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // 这条源输了赛跑,被取消了,不是它出了问题
            return SourceResult.Cancelled(url);
        }
        catch (OperationCanceledException)
        {
            // A cancellation while the race token is not set, such as the HttpClient's own
            // timeout, is reported as a timeout.
            return SourceResult.Failed(url, "timeout");
        }
        catch (Exception ex)
        {
            // Only the exception type name is kept as the reason, for example
            // HttpRequestException.
            return SourceResult.Failed(url, ex.GetType().Name);
        }
    }
}

/// <summary>
/// 「这次查询也许出了故障,但下面一句话是确定的」这种提示。
///
/// 决定**说什么文案**的是一个纯函数,做到可测、无外部依赖。
/// </summary>
public readonly record struct UpdateCheckNotice(string Title, string Body, string? LinkUrl = null)
{
    /// <summary>已经是最新。用户主动点的,答案本身就是这句话。</summary>
    public static UpdateCheckNotice UpToDate(ReleaseVersion current) => new(
        Title: "已经是最新版本",
        Body: $"当前版本 {current} 已经是最新的,不需要更新。");

    /// <summary>连接失败。这种情况单用「已经是最新」会误导用户。</summary>
    public static UpdateCheckNotice Failed(string releasesPageUrl) => new(
        Title: "检查更新失败",
        Body: "连不上更新服务器,可能是网络不通。你可以到下载页手动获取最新版本。" + Environment.NewLine + Environment.NewLine
            + "失败原因已记录到 update.log。",
        LinkUrl: releasesPageUrl);
}
