/*
 * Code-behind for the main window that ties the view model's lifecycle to the window, mirrors
 * backup progress onto the OS taskbar and runs the browse buttons through the platform storage
 * pickers. A DataContext change detaches the previous view model, hands the new one this window as
 * owner and subscribes to it. Loaded starts the view model's async initialization, and Closed
 * unsubscribes and disposes the DataContext. Picker results are written back into the selected
 * job, target or restore path only when a local path came back.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Platform.Storage;
using Ixtatra.App.Localization;
using Ixtatra.App.Services;
using Ixtatra.App.ViewModels;
using Ixtatra.Core;
using Ixtatra.Core.Configuration;

namespace Ixtatra.App.Views;

public partial class MainWindow : Window
{
    /// <summary>Leaves a bound number as it is while its field is empty.</summary>
    public static readonly IValueConverter KeepNumberWhenEmpty =
        new FuncValueConverter<object?, object?>(value => value, value => value ?? BindingOperations.DoNothing);

    /// <summary>
    /// The instance currently subscribed to PropertyChanged, kept so the handler is removed from
    /// that same object even after DataContext already points elsewhere.
    /// </summary>
    private MainWindowViewModel? _subscribedVm;

    public MainWindow()
    {
        InitializeComponent();
        ApplyListTemplates();
        Title = VersionInfo.WindowTitle;
        DataContextChanged += OnDataContextChanged;
        Loaded += OnWindowLoaded;
        Closed += (_, _) =>
        {
            if (_subscribedVm is not null)
            {
                // Detach before disposing so a late property change cannot reach the taskbar code
                // while the view model is being torn down.
                _subscribedVm.PropertyChanged -= OnViewModelPropertyChanged;
            }
            // Dispose the view model (and its services) when the window closes.
            (DataContext as IDisposable)?.Dispose();
        };
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        if (_subscribedVm is not null)
        {
            // Unsubscribing first prevents a replaced view model from still driving the taskbar,
            // and prevents a second subscription when the same instance is assigned again.
            _subscribedVm.PropertyChanged -= OnViewModelPropertyChanged;
        }

        if (DataContext is MainWindowViewModel vm)
        {
            vm.SetOwnerWindow(this);
            _subscribedVm = vm;
            vm.PropertyChanged += OnViewModelPropertyChanged;
        }
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (sender is not MainWindowViewModel vm)
        {
            return;
        }

        // Only these four properties affect the taskbar state, so every other property change is
        // ignored.
        if (e.PropertyName is nameof(MainWindowViewModel.ProgressFraction)
            or nameof(MainWindowViewModel.IsBackupRunning)
            or nameof(MainWindowViewModel.HasBackupError)
            or nameof(MainWindowViewModel.IsScanning))
        {
            UpdateTaskbar(vm);
        }
    }

    private void UpdateTaskbar(MainWindowViewModel vm)
    {
        // Without a native window handle there is nothing to update, so the taskbar is left as it
        // is.
        var handle = TryGetPlatformHandle()?.Handle ?? nint.Zero;
        if (handle == nint.Zero)
        {
            return;
        }

        // Error takes precedence over running. For example, HasBackupError true with
        // IsBackupRunning true shows a full error bar at 1.0, not the current fraction.
        if (vm.HasBackupError)
        {
            TaskbarProgressService.SetProgress(handle, 1.0, TaskbarProgressState.Error);
        }
        else if (vm.IsBackupRunning)
        {
            // While scanning, the fraction is not used and the bar is indeterminate. Once scanning
            // ends, the bar shows ProgressFraction, for example 0.25 for a quarter.
            if (vm.IsScanning)
            {
                TaskbarProgressService.SetProgress(handle, 0, TaskbarProgressState.Indeterminate);
            }
            else
            {
                TaskbarProgressService.SetProgress(handle, vm.ProgressFraction, TaskbarProgressState.Normal);
            }
        }
        else
        {
            TaskbarProgressService.SetProgress(handle, 0, TaskbarProgressState.NoProgress);
        }
    }

    private async void OnWindowLoaded(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // DataContext may already be set by the time Loaded fires; the
        // DataContextChanged handler may not have run yet in that case.
        if (DataContext is MainWindowViewModel vm)
        {
            vm.SetOwnerWindow(this);
            await vm.InitializeAsync();
        }
    }

    private async void OnBrowseSource(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var path = await PickFolderAsync(Strings.Get("FilePicker_PickSource"));
        if (path is not null && DataContext is MainWindowViewModel vm && vm.SelectedJob is not null)
        {
            vm.SelectedJob.SourcePath = path;
        }
    }

    private async void OnBrowseTarget(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm || vm.SelectedTarget is null)
        {
            return;
        }

        string? path;
        // A single-archive target points at a file, so a save dialog for a .zip is used. Any other
        // target points at a folder.
        if (vm.SelectedTarget.IsSingleArchive)
        {
            path = await PickArchiveFileAsync(Strings.Get("FilePicker_PickArchive"), vm.SelectedTarget.Path);
        }
        else
        {
            path = await PickFolderAsync(Strings.Get("FilePicker_PickTarget"));
        }
        if (path is not null)
        {
            vm.SelectedTarget.Path = path;
        }
    }

    private async global::System.Threading.Tasks.Task<string?> PickArchiveFileAsync(string title, string? suggested)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null)
        {
            return null;
        }

        var options = new FilePickerSaveOptions
        {
            Title = title,
            DefaultExtension = "zip",
            ShowOverwritePrompt = false,
            FileTypeChoices = new[]
            {
                new FilePickerFileType(Strings.Get("FilePicker_FilterZip")) { Patterns = new[] { "*.zip" } },
                new FilePickerFileType(Strings.Get("FilePicker_FilterAll")) { Patterns = new[] { "*.*" } },
            },
        };
        // Only the file-name part of the current path is suggested; for example,
        // D:\backups\job.zip suggests job.zip.
        if (!string.IsNullOrWhiteSpace(suggested))
        {
            options.SuggestedFileName = System.IO.Path.GetFileName(suggested);
        }
        var file = await topLevel.StorageProvider.SaveFilePickerAsync(options);
        // A non-local storage item or a cancelled dialog yields null, and the caller then leaves
        // the target path unchanged.
        return file?.TryGetLocalPath();
    }

    private async void OnBrowseRestore(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var path = await PickFolderAsync(Strings.Get("FilePicker_PickRestore"));
        if (path is not null && DataContext is MainWindowViewModel vm)
        {
            vm.RestoreToPath = path;
        }
    }

    private void OnMainTabChanged(object? sender, Avalonia.Controls.SelectionChangedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm)
        {
            return;
        }

        if (sender is not Avalonia.Controls.TabControl tabControl)
        {
            return;
        }

        // The status view reloads each time its tab is selected; the returned task is discarded,
        // so the tab switch does not wait for it.
        if (tabControl.SelectedItem == StatusTab)
        {
            _ = vm.Status.ReloadAsync();
        }
    }

    private void OnExtensionLostFocus(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm || vm.SelectedTarget is null)
        {
            return;
        }

        var target = vm.SelectedTarget;
        if (!target.UsesPerFileExtension)
        {
            return;
        }

        // A null extension is treated as empty. A blank entry falls back to the default for the
        // current encryption mode, "bak" becomes ".bak", and ".bak" is kept unchanged.
        var current = target.EncryptionExtension ?? "";
        if (string.IsNullOrWhiteSpace(current))
        {
            target.EncryptionExtension = EncryptionDefaults.DefaultExtensionFor(target.EncryptionMode);
            return;
        }

        if (!current.StartsWith('.'))
        {
            target.EncryptionExtension = "." + current.Trim();
        }
    }

    private async void OnOpenSettings(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Each opening gets a fresh settings view model and blocks this window until the dialog
        // closes.
        await new SettingsWindow { DataContext = new SettingsWindowViewModel() }.ShowDialog(this);
    }

    private async global::System.Threading.Tasks.Task<string?> PickFolderAsync(string title)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null)
        {
            return null;
        }

        var result = await topLevel.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
        });

        // A cancelled picker returns no folders; with AllowMultiple off, only the first entry is
        // used.
        if (result is null || result.Count == 0)
        {
            return null;
        }

        return result[0].TryGetLocalPath();
    }
}
