/*
 * Wraps an AccountDevice as an immutable row for the account page's device list, with every value
 * fixed once in the constructor.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using FastTranslation.Core.Account;

namespace FastTranslation.App.Pages;

public sealed class AccountDeviceRow
{
    public AccountDeviceRow(AccountDevice device)
    {
        Id = device.Id;
        DisplayName = device.DisplayName;
        DetailLine = "上次登录 " + device.LastSeenDisplay;
        // The two visibilities are always opposite: the current device shows its badge and hides
        // its remove button, and every other device does the reverse.
        CurrentBadgeVisibility = device.IsCurrent ? Visibility.Visible : Visibility.Collapsed;
        RemoveVisibility = device.IsCurrent ? Visibility.Collapsed : Visibility.Visible;
    }

    public Guid Id { get; }

    public string DisplayName { get; }

    public string DetailLine { get; }

    public Visibility CurrentBadgeVisibility { get; }

    public Visibility RemoveVisibility { get; }
}
