/*
 * Shared support for the app tests. It registers the program's App on the headless platform and
 * places the app tests in one collection that does not run in parallel. Scratch gives each test a
 * unique temp root with XDG_CONFIG_HOME pointed inside it and undoes both on dispose. Vm builds
 * view-models, adds jobs and targets through the same commands the UI uses, and polls for idleness
 * or a condition with time limits.
 */
using Avalonia;
using Avalonia.Headless;
using Ixtatra.App.ViewModels;
using Ixtatra.Core.Configuration;

[assembly: AvaloniaTestApplication(typeof(Ixtatra.Tests.App.TestApp))]

namespace Ixtatra.Tests.App;

public static class TestApp
{
    /// <summary>
    /// Runs the program's own App class on Avalonia's headless platform, so its windows, views and
    /// resources load without a display.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<Ixtatra.App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>The app tests share XDG_CONFIG_HOME, so they run alone.</summary>
[CollectionDefinition("App", DisableParallelization = true)]
public sealed class AppCollection;

/// <summary>A scratch folder with its own config folder (XDG_CONFIG_HOME), deleted afterwards.</summary>
public sealed class Scratch : IDisposable
{
    /// <summary>
    /// The field initializer runs before the constructor overwrites the variable, so this keeps the
    /// outer value. When the variable was unset this is null, and restoring null removes the
    /// variable again.
    /// </summary>
    private readonly string? _oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public Scratch()
    {
        // The GUID in "N" form makes each root unique, so consecutive tests never share files.
        Root = Path.Combine(Path.GetTempPath(), "ixtatra-app-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
    }

    public string Root { get; }

    /// <summary>Creates a folder holding the given files (relative path → text).</summary>
    public string Folder(string name, params (string Path, string Text)[] files)
    {
        var dir = Path.Combine(Root, name);
        Directory.CreateDirectory(dir);
        // Relative paths may contain subfolders, as in "sub/b.txt", so each file's parent is
        // created first. With no files, only the empty folder is made.
        foreach (var (rel, text) in files)
        {
            var full = Path.Combine(dir, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.WriteAllText(full, text);
        }
        return dir;
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldConfig);
        // Only IOException, such as a file still held open, is ignored, so a failed delete does
        // not fail the test; other exceptions propagate.
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}

public static class Vm
{
    public static async Task<MainWindowViewModel> StartAsync()
    {
        var vm = new MainWindowViewModel();
        await vm.InitializeAsync();
        return vm;
    }

    public static JobEditorViewModel AddJob(MainWindowViewModel vm, string source, OnlyOnTargetPolicy onlyOnTarget = OnlyOnTargetPolicy.Skip)
    {
        // This relies on the new-job command selecting the job it creates, because SelectedJob is
        // dereferenced right after.
        vm.NewJobCommand.Execute(null);
        vm.SelectedJob!.SourcePath = source;
        vm.SelectedJob.OnlyOnTargetPolicy = onlyOnTarget;
        return vm.SelectedJob;
    }

    public static TargetEditorViewModel AddTarget(MainWindowViewModel vm, string path, EncryptionMode mode = EncryptionMode.None, string password = "")
    {
        // Likewise, this relies on the new target being selected by the add command.
        vm.AddTargetCommand.Execute(null);
        var t = vm.SelectedTarget!;
        t.EncryptionMode = mode;
        t.Path = path;
        t.Password = password;
        return t;
    }

    /// <summary>Runs a command and waits until the view-model is idle and the row events are flushed.</summary>
    public static async Task RunAsync(MainWindowViewModel vm, System.Windows.Input.ICommand command, object? parameter = null)
    {
        // Execute returns at once; completion is detected only by polling IsBusy.
        command.Execute(parameter);
        await IdleAsync(vm);
    }

    public static async Task IdleAsync(MainWindowViewModel vm)
    {
        // Polls every 20 ms for up to 60 seconds. If IsBusy is already false on entry, the loop
        // ends at once and only the fixed 250 ms pause follows.
        var until = DateTime.UtcNow.AddSeconds(60);
        while (vm.IsBusy)
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("The view-model stayed busy.");
            await Task.Delay(20);
        }
        await Task.Delay(250);
    }

    public static async Task UntilAsync(Func<bool> condition)
    {
        // Checks the condition every 20 ms and gives up after 20 seconds with a TimeoutException.
        var until = DateTime.UtcNow.AddSeconds(20);
        while (!condition())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("The condition never held.");
            await Task.Delay(20);
        }
    }

    /// <summary>
    /// Single throws when no row, or more than one row, has the path.
    /// </summary>
    public static DiffItemViewModel Row(TargetDiffViewModel grid, string relativePath) =>
        grid.Rows.AllItems.Single(r => r.RelativePath == relativePath);
}
