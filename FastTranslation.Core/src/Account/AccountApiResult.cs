using System.Diagnostics.CodeAnalysis;

namespace FastTranslation.Core.Account;

/// <summary>
/// What every account and notebook call returns: the value on success, otherwise the reason. No
/// call throws for a refusal or a dropped connection; the reason is the error code.
/// </summary>
public sealed class AccountApiResult<T> where T : class
{
    private AccountApiResult(T? value, AccountError? error)
    {
        Value = value;
        Error = error;
    }

    [MemberNotNullWhen(true, nameof(Value))]
    [MemberNotNullWhen(false, nameof(Error))]
    public bool Succeeded => Error is null;

    public T? Value { get; }

    public AccountError? Error { get; }

    public static AccountApiResult<T> Ok(T value) => new(value, null);

    /// <summary>Without a message the error carries its code's display text.</summary>
    public static AccountApiResult<T> Fail(AccountErrorCode code, string? message = null)
    {
        var error = new AccountError(code, string.Empty);
        return new(null, error with { Message = message ?? error.Display });
    }
}

/// <summary>The answer of a call that returns nothing but its success.</summary>
public sealed record AccountAction;

/// <summary>Whether the server mailed a code that sign-up must carry.</summary>
public sealed record CodeRequestResult(bool VerificationRequired);

/// <summary>
/// A plan order: plan free/light/standard/max, cycle monthly/quarterly, status pending until the
/// payment is confirmed. The payment fields stay empty until the order is submitted.
/// </summary>
public sealed record AccountOrder(
    Guid Id,
    string Plan,
    string Cycle,
    string Status,
    decimal Amount,
    long CreatedAtUnix,
    string? PaymentMethod = null,
    string? PaymentRef = null);
