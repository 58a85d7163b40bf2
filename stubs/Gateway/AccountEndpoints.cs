using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using FastTranslation.Core.Account;

namespace FastTranslation.Stubs.Gateway;

/// <summary>
/// STAND-IN for the account server, the REST shape Core's AccountApiClient speaks: sign-up (no
/// mail code), sign-in, rotating refresh tokens, devices from <c>X-FT-Device</c>, profile,
/// password, usage from the account's counters. Billing answers unpaid: redeem codes are
/// refused and orders stay pending.
/// </summary>
public static class AccountEndpoints
{
    /// <summary>snake_case JSON; computed (get-only) members of Core's records stay off the wire.</summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        IgnoreReadOnlyProperties = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower) },
    };

    private static readonly Dictionary<(string Plan, string Cycle), decimal> Prices = new()
    {
        [("light", "monthly")] = 6.9m, [("light", "quarterly")] = 20.7m,
        [("standard", "monthly")] = 11.9m, [("standard", "quarterly")] = 35.7m,
        [("max", "monthly")] = 19.9m, [("max", "quarterly")] = 59.7m,
    };

    /// <summary>Every field any account call sends; each call reads its own.</summary>
    internal sealed record Body(
        string? Email = null, string? Password = null, string? Code = null, string? DeviceName = null,
        string? RefreshToken = null, string? CurrentPassword = null, string? NewPassword = null,
        string? DisplayName = null, string? Confirmation = null, string? Plan = null, string? Cycle = null,
        string? PaymentMethod = null, string? PaymentRef = null);

    internal static IResult Ok(object value) => Results.Json(value, Json);

    private sealed record Refusal(string Error, string? Message);

    internal static IResult Refuse(int status, string code, string? message = null) =>
        Results.Json(new Refusal(code, message), Json, statusCode: status);

    private static async Task<Body> ReadAsync(HttpRequest request) => await request.ReadFromJsonAsync<Body>(Json) ?? new Body();

    private static string Device(HttpRequest request) => request.Headers["X-FT-Device"].ToString();

    internal static Guid RouteId(HttpRequest request) => Guid.Parse((string)request.RouteValues["id"]!);

    private static IResult Signed(AccountSignIn? signIn) =>
        signIn is null ? Refuse(403, "device_limit") : Ok(signIn);

    /// <summary>Runs <paramref name="handler"/> for the Bearer token's user; a refused token answers 401.</summary>
    internal static Func<HttpRequest, GatewayState, Task<IResult>> Authed(
        Func<HttpRequest, GatewayState, GatewayUser, Task<IResult>> handler) =>
        (request, state) => state.UserFor(request) is { } user
            ? handler(request, state, user)
            : Task.FromResult(Refuse(401, "unauthorized"));

    public static void Map(WebApplication app)
    {
        app.MapPost("/account/register", async (HttpRequest request, GatewayState state) =>
        {
            var body = await ReadAsync(request);
            var email = body.Email?.Trim() ?? string.Empty;
            if (!EmailFormat.IsValid(email)) return Refuse(400, "email_invalid");
            if ((body.Password ?? string.Empty).Length < 8) return Refuse(400, "password_too_short");
            if (state.Users.ContainsKey(email)) return Refuse(409, "email_taken");
            return Signed(state.SignIn(state.CreateUser(email, body.Password!), Device(request), body.DeviceName));
        });

        app.MapPost("/account/login", async (HttpRequest request, GatewayState state) =>
        {
            var body = await ReadAsync(request);
            return state.Users.TryGetValue(body.Email?.Trim() ?? string.Empty, out var user) && user.Password == body.Password
                ? Signed(state.SignIn(user, Device(request), body.DeviceName))
                : Refuse(401, "invalid_credentials");
        });

        app.MapPost("/account/refresh", async (HttpRequest request, GatewayState state) =>
        {
            var body = await ReadAsync(request);
            // Rotating: the presented token is spent whether or not the account still exists.
            return state.RefreshTokens.TryRemove(body.RefreshToken ?? string.Empty, out var entry)
                   && state.Users.TryGetValue(entry.User.Email, out var user) && user == entry.User
                ? Signed(state.SignIn(user, entry.Device, null))
                : Refuse(401, "unauthorized");
        });

        app.MapPost("/account/logout", Authed((request, state, user) =>
        {
            state.Revoke(user, state.TokenDevices.GetValueOrDefault(request.Headers.Authorization.ToString()["Bearer ".Length..].Trim()));
            return Task.FromResult(Ok(new { }));
        }));

        app.MapGet("/account/profile", Authed((_, _, user) => Task.FromResult(Ok(user.Profile()))));

        app.MapPatch("/account/profile", Authed(async (request, _, user) =>
        {
            var name = (await ReadAsync(request)).DisplayName?.Trim() ?? string.Empty;
            if (name.Length > 24 || name.Any(char.IsControl)) return Refuse(400, "invalid_profile");
            user.DisplayName = name;
            return Ok(user.Profile());
        }));

        app.MapPost("/account/password", Authed(async (request, state, user) =>
        {
            var body = await ReadAsync(request);
            if (body.CurrentPassword != user.Password) return Refuse(400, "password_mismatch");
            if ((body.NewPassword ?? string.Empty).Length < 8) return Refuse(400, "password_too_short");
            if (body.NewPassword == user.Password) return Refuse(400, "password_unchanged");
            user.Password = body.NewPassword!;
            // Every other session ends; this device gets a new pair.
            state.Revoke(user);
            return Signed(state.SignIn(user, Device(request), body.DeviceName));
        }));

        // Sign-up needs no mail code here.
        app.MapPost("/account/verification-code", () => Ok(new CodeRequestResult(false)));

        app.MapPost("/account/password-reset/code", async (HttpRequest request, GatewayState state, ILogger<GatewayState> log) =>
        {
            var email = (await ReadAsync(request)).Email?.Trim() ?? string.Empty;
            if (state.Users.TryGetValue(email, out var user))
            {
                user.ResetCode = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
                // No mail goes out from the stand-in: the code is in its log.
                log.LogInformation("password reset code for {Email}: {Code}", user.Email, user.ResetCode);
            }
            // The same answer whether or not the address is registered.
            return Ok(new { });
        });

        app.MapPost("/account/password-reset", async (HttpRequest request, GatewayState state) =>
        {
            var body = await ReadAsync(request);
            if (!state.Users.TryGetValue(body.Email?.Trim() ?? string.Empty, out var user) || user.ResetCode is null)
                return Refuse(400, "reset_invalid");
            if (body.Code?.Trim() != user.ResetCode) return Refuse(400, "verification");
            if ((body.NewPassword ?? string.Empty).Length < 8) return Refuse(400, "password_too_short");
            user.Password = body.NewPassword!;
            user.ResetCode = null;
            state.Revoke(user);
            return Ok(new { });
        });

        app.MapPost("/account/delete", Authed(async (request, state, user) =>
        {
            var body = await ReadAsync(request);
            if (body.Password != user.Password) return Refuse(400, "password_mismatch");
            if (!string.Equals(body.Confirmation?.Trim(), user.Email, StringComparison.OrdinalIgnoreCase))
                return Refuse(400, "confirmation_mismatch");
            state.Users.TryRemove(user.Email, out _);
            state.Revoke(user);
            return Ok(new { });
        }));

        app.MapGet("/account/usage", Authed((_, _, user) => Task.FromResult(Ok(user.Usage()))));

        app.MapGet("/account/devices", Authed((request, _, user) =>
        {
            var device = Device(request);
            lock (user.Sync)
            {
                var rows = user.Devices.Select(d => new AccountDevice(d.Id, d.Name, d.CreatedAt, d.LastSeenAt, d.Fingerprint == device));
                return Task.FromResult(Ok(new AccountDeviceList(rows.ToList(), GatewayUser.MaxDevices)));
            }
        }));

        app.MapDelete("/account/devices/{id:guid}", Authed((request, state, user) =>
        {
            var id = RouteId(request);
            GatewayDevice? device;
            lock (user.Sync)
            {
                device = user.Devices.Find(d => d.Id == id);
                if (device is null) return Task.FromResult(Refuse(404, "device_missing"));
                if (device.Fingerprint == Device(request)) return Task.FromResult(Refuse(409, "device_is_current"));
                user.Devices.Remove(device);
            }
            // The removed device is signed out.
            state.Revoke(user, device.Fingerprint);
            return Task.FromResult(Ok(new AccountDevice(device.Id, device.Name, device.CreatedAt, device.LastSeenAt, false)));
        }));

        // No activation codes exist here.
        app.MapPost("/account/redeem", Authed((_, _, _) => Task.FromResult(Refuse(400, "code_invalid"))));

        app.MapPost("/billing/orders", Authed(async (request, _, user) =>
        {
            var body = await ReadAsync(request);
            if (!Prices.TryGetValue((body.Plan ?? string.Empty, body.Cycle ?? string.Empty), out var amount))
                return Refuse(400, "invalid_plan");
            lock (user.Sync)
            {
                if (user.Orders.Any(o => o.Status == "pending")) return Refuse(409, "order_pending");
                var order = new AccountOrder(Guid.NewGuid(), body.Plan!, body.Cycle!, "pending", amount,
                    DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                user.Orders.Add(order);
                return Ok(order);
            }
        }));

        app.MapGet("/billing/orders/current", Authed((_, _, user) =>
        {
            lock (user.Sync)
                return Task.FromResult(user.Orders.FindLast(o => o.Status == "pending") is { } order
                    ? Ok(order) : Refuse(404, "order_missing"));
        }));

        app.MapGet("/billing/orders/{id:guid}", Authed((request, _, user) =>
        {
            var id = RouteId(request);
            lock (user.Sync)
                return Task.FromResult(user.Orders.Find(o => o.Id == id) is { } order ? Ok(order) : Refuse(404, "order_missing"));
        }));

        // A submitted payment waits for a confirmation the stand-in never gives: the order stays pending.
        app.MapPost("/billing/orders/{id:guid}/submit", Authed(async (request, _, user) =>
        {
            var body = await ReadAsync(request);
            return ChangeOrder(request, user, order => body.PaymentMethod?.ToLowerInvariant() is "wechat" or "alipay"
                ? order with { PaymentMethod = body.PaymentMethod.ToLowerInvariant(), PaymentRef = body.PaymentRef?.Trim() }
                : null, "payment_method_invalid");
        }));

        app.MapPost("/billing/orders/{id:guid}/cancel", Authed((request, _, user) =>
            Task.FromResult(ChangeOrder(request, user, order => order with { Status = "cancelled" }, null))));
    }

    /// <summary>Applies <paramref name="change"/> to a pending order; a null change is refused with <paramref name="refusal"/>.</summary>
    private static IResult ChangeOrder(HttpRequest request, GatewayUser user, Func<AccountOrder, AccountOrder?> change, string? refusal)
    {
        var id = RouteId(request);
        lock (user.Sync)
        {
            var index = user.Orders.FindIndex(o => o.Id == id);
            if (index < 0) return Refuse(404, "order_missing");
            if (user.Orders[index].Status != "pending") return Refuse(409, "order_not_pending");
            if (change(user.Orders[index]) is not { } changed) return Refuse(400, refusal!);
            user.Orders[index] = changed;
            return Ok(changed);
        }
    }
}
