using FastTranslation.Core.Lexicon;
using FastTranslation.Core.Notes;

namespace FastTranslation.Stubs.Gateway;

/// <summary>
/// STAND-IN for the cloud notebook, the REST shape Core's NotesApiClient speaks: notes kept per
/// user in memory, review stages and due dates by Core's ReviewSchedule.
/// </summary>
public static class NotesEndpoints
{
    private sealed record NoteBody(
        NoteKind? Kind = null, string? SourceText = null, string? TargetText = null, string? SourceLang = null,
        string? TargetLang = null, string? Model = null, string? OriginApp = null, DictionaryEntry? Dictionary = null,
        string? Annotation = null, string? Grade = null);

    private static async Task<NoteBody> ReadAsync(HttpRequest request) =>
        await request.ReadFromJsonAsync<NoteBody>(AccountEndpoints.Json) ?? new NoteBody();

    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    private static int Query(HttpRequest request, string name, int fallback) =>
        int.TryParse(request.Query[name], out var value) ? value : fallback;

    public static void Map(WebApplication app)
    {
        app.MapPost("/notes", AccountEndpoints.Authed(async (request, _, user) =>
        {
            var body = await ReadAsync(request);
            if (string.IsNullOrWhiteSpace(body.SourceText)) return AccountEndpoints.Refuse(400, "note_empty");
            var now = Now;
            var note = new Note(Guid.NewGuid(),
                body.Kind ?? NoteClassifier.Classify(body.SourceText) ?? NoteKind.Sentence,
                body.SourceText.Trim(), body.TargetText ?? string.Empty, body.SourceLang ?? "auto", body.TargetLang ?? "auto",
                body.Model ?? string.Empty, body.OriginApp ?? string.Empty, string.Empty, now, now, Dictionary: body.Dictionary);
            lock (user.Sync) user.Notes.Add(note);
            return AccountEndpoints.Ok(note);
        }));

        // Newest first; the search covers source, translation and annotation.
        app.MapGet("/notes", AccountEndpoints.Authed((request, _, user) =>
        {
            var kindWire = request.Query["kind"].ToString();
            var kind = NoteKinds.TryParse(kindWire, out var k) ? k : (NoteKind?)null;
            var q = request.Query["q"].ToString().Trim();
            lock (user.Sync)
            {
                var matches = user.Notes
                    .Where(n => kind is null || n.Kind == kind)
                    .Where(n => q.Length == 0 || n.SourceText.Contains(q, StringComparison.OrdinalIgnoreCase)
                                || n.TargetText.Contains(q, StringComparison.OrdinalIgnoreCase)
                                || n.Annotation.Contains(q, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(n => n.CreatedAt)
                    .ToList();
                var page = matches.Skip(Query(request, "offset", 0)).Take(Query(request, "limit", 50)).ToList();
                return Task.FromResult(AccountEndpoints.Ok(new NotePage(page, matches.Count)));
            }
        }));

        app.MapPatch("/notes/{id:guid}", AccountEndpoints.Authed(async (request, _, user) =>
        {
            var body = await ReadAsync(request);
            return Change(request, user, n => n with
            {
                Kind = body.Kind ?? n.Kind,
                Annotation = body.Annotation ?? n.Annotation,
                UpdatedAt = Now,
            });
        }));

        app.MapDelete("/notes/{id:guid}", AccountEndpoints.Authed((request, _, user) =>
        {
            var id = AccountEndpoints.RouteId(request);
            lock (user.Sync)
                return Task.FromResult(AccountEndpoints.Ok(new NoteDeleted(user.Notes.RemoveAll(n => n.Id == id) > 0)));
        }));

        // Due: scheduled notes due before the end of the asker's day, earliest first. Then never-reviewed
        // notes, oldest first, up to new_limit and the room left under limit.
        app.MapGet("/notes/review", AccountEndpoints.Authed((request, _, user) =>
        {
            var dayEnd = (long.TryParse(request.Query["day_start"], out var start) ? start : Now) + 86400;
            var limit = Query(request, "limit", 50);
            lock (user.Sync)
            {
                var due = user.Notes.Where(n => n.Stage > 0 && n.DueAt < dayEnd).OrderBy(n => n.DueAt).ToList();
                var taken = due.Take(limit).ToList();
                var fresh = user.Notes.Where(n => n.Stage == 0).OrderBy(n => n.CreatedAt)
                    .Take(Math.Max(0, Math.Min(Query(request, "new_limit", 20), limit - taken.Count))).ToList();
                return Task.FromResult(AccountEndpoints.Ok(new ReviewQueue(taken, fresh, due.Count, fresh.Count)));
            }
        }));

        app.MapPost("/notes/{id:guid}/grade", AccountEndpoints.Authed(async (request, _, user) =>
        {
            if (!ReviewSchedule.TryParseGrade((await ReadAsync(request)).Grade, out var grade))
                return AccountEndpoints.Refuse(400, "grade_invalid");
            var now = Now;
            return Change(request, user, n =>
            {
                var (stage, dueAt) = ReviewSchedule.Schedule(n.Stage, grade, now);
                return n with
                {
                    Stage = stage,
                    DueAt = dueAt,
                    LastGrade = ReviewSchedule.ToWire(grade),
                    ReviewCount = n.ReviewCount + 1,
                    // A lapse is a scheduled note that was forgotten.
                    Lapses = n.Lapses + (grade == ReviewGrade.Forgot && n.Stage > 0 ? 1 : 0),
                    ReviewedAt = now,
                    UpdatedAt = now,
                };
            });
        }));
    }

    private static IResult Change(HttpRequest request, GatewayUser user, Func<Note, Note> change)
    {
        var id = AccountEndpoints.RouteId(request);
        lock (user.Sync)
        {
            var index = user.Notes.FindIndex(n => n.Id == id);
            if (index < 0) return AccountEndpoints.Refuse(404, "note_missing");
            user.Notes[index] = change(user.Notes[index]);
            return AccountEndpoints.Ok(user.Notes[index]);
        }
    }
}
