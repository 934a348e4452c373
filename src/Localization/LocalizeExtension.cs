/*
 * Supplies XAML with localized text by looking up Key through Strings.Get when the markup is
 * evaluated.
 */
using System;
using Avalonia.Markup.Xaml;

namespace Ixtatra.App.Localization;

public sealed class LocalizeExtension : MarkupExtension
{
    public string Key { get; set; } = string.Empty;

    public LocalizeExtension() { }

    public LocalizeExtension(string key) => Key = key;

    /// <summary>
    /// Unknown keys come back bracketed, e.g. "[Save]", instead of null.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) => Strings.Get(Key);
}
