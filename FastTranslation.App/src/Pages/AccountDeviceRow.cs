using System.Windows;
using System.Windows.Controls;
using FastTranslation.Core.Account;

namespace FastTranslation.App.Pages;

/// <summary>
/// A signed-in device, already shaped for display.
/// </summary>
public sealed class AccountDeviceRow
{
    /// <summary>
    /// Each row is built once from an AccountDevice; the properties are get-only, so a changed
    /// device needs a new row, not an update to this one.
    /// </summary>
    public AccountDeviceRow(AccountDevice device)
    {
        Id = device.Id;
        DisplayName = device.DisplayName;
        DetailLine = $"上次登录 {device.LastSeenDisplay}";
        CurrentBadgeVisibility = device.IsCurrent ? Visibility.Visible : Visibility.Collapsed;

        // You do not remove the device you are standing on.
        RemoveVisibility = device.IsCurrent ? Visibility.Collapsed : Visibility.Visible;
    }

    public Guid Id { get; }

    public string DisplayName { get; }

    public string DetailLine { get; }

    public Visibility CurrentBadgeVisibility { get; }

    public Visibility RemoveVisibility { get; }
}
