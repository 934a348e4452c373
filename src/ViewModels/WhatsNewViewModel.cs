/*
 * Turns release notes into bindable items for the what's-new window. Each entry gets an icon glyph
 * and colour chosen from its category text. Two commands open the product and website addresses
 * with the system's default handler. Without a model passed in, the notes for the running version
 * are loaded through ReleaseNotesProvider.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Ixtatra.App.Localization;
using Ixtatra.App.Services;

namespace Ixtatra.App.ViewModels;

public sealed class ReleaseNoteEntryViewModel
{
    public string Category { get; }
    public string Title { get; }
    public string Description { get; }
    public string Icon { get; }
    public string CategoryColor { get; }

    public ReleaseNoteEntryViewModel(ReleaseNoteEntry entry)
    {
        Category = entry.Category;
        Title = entry.Title;
        Description = entry.Description;

        // Case-insensitive substring checks, tried in order. A category containing "Neu" wins even
        // if it also contains "Fix". "Behoben" or "Fix" come next, and anything else, such as
        // "Allgemein", gets the third style.
        if (entry.Category.Contains("Neu", StringComparison.OrdinalIgnoreCase))
        {
            Icon = "\uE735"; // New star icon
            CategoryColor = "#F59E0B"; // Amber star color
        }
        else if (entry.Category.Contains("Behoben", StringComparison.OrdinalIgnoreCase) || entry.Category.Contains("Fix", StringComparison.OrdinalIgnoreCase))
        {
            Icon = "\uE73E"; // Bug / check icon
            CategoryColor = "#10B981"; // Emerald check color
        }
        else
        {
            Icon = "\uE70F"; // Edit / misc icon
            CategoryColor = "#38BDF8"; // Accent cyan
        }
    }
}

public sealed class WhatsNewViewModel : ViewModelBase
{
    public ReleaseNotesModel Model { get; }
    public IReadOnlyList<ReleaseNoteEntryViewModel> Items { get; }

    public string WindowTitle => Strings.Format("WhatsNew_Title", Model.Version);

    public string Version => Model.Version;
    public string Date => Model.Date;
    public string ProductUrl => Model.ProductUrl;
    public string WebsiteUrl => Model.WebsiteUrl;

    public IRelayCommand OpenProductUrlCommand { get; }
    public IRelayCommand OpenWebsiteUrlCommand { get; }

    public Action? RequestClose { get; set; }

    public WhatsNewViewModel(ReleaseNotesModel? model = null)
    {
        Model = model ?? ReleaseNotesProvider.GetReleaseNotes();
        // Materialised once, so later changes to the model's entries are not reflected.
        Items = Model.Entries.Select(e => new ReleaseNoteEntryViewModel(e)).ToList();

        OpenProductUrlCommand = new RelayCommand(() => OpenUrl(ProductUrl));
        OpenWebsiteUrlCommand = new RelayCommand(() => OpenUrl(WebsiteUrl));
    }

    private static void OpenUrl(string url)
    {
        try
        {
            // UseShellExecute lets the operating system open the address with its registered
            // handler. Any failure is ignored, so the command then does nothing.
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch
        {
        }
    }
}
