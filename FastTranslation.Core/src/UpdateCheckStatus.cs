/*
 * Result of an update check; UpdateAvailable is zero, the default value.
 */
namespace FastTranslation.Core;

public enum UpdateCheckStatus
{
    UpdateAvailable,
    UpToDate,
    Failed,
}
