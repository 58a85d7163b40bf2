/*
 * Names the outcomes account operations report; each member's numeric value comes from its
 * position.
 */
namespace FastTranslation.Core.Account;

public enum AccountErrorCode
{
    /// <summary>
    /// None is zero, the default of an unset field, and inserting a member before the end renumbers
    /// every member after it.
    /// </summary>
    None,
    Network,
    InvalidResponse,
    InvalidCredentials,
    EmailTaken,
    EmailInvalid,
    Verification,
    RateLimited,
    Unauthorized,
    AccountDisabled,
    SubscriptionRequired,
    CodeInvalid,
    CodeUsed,
    CodeRevoked,
    PlanDowngrade,
    Server,
    NotSignedIn,
    PasswordMismatch,
    PasswordTooShort,
    PasswordUnchanged,
    InvalidProfile,
    DeviceLimit,
    DeviceIsCurrent,
    DeviceMissing,
    ConfirmationMismatch,
    MailUnavailable,
    ResetInvalid,
    OrderPending,
    OrderMissing,
    OrderNotPending,
    PaymentRefUsed,
    PaymentRefInvalid,
    PaymentMethodInvalid,
    PaymentUnavailable,
    UpgradeRequiresSupport,
}
