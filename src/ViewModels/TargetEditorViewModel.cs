/*
 * Holds the editable state of one backup target for an Avalonia dialog, and converts it to and
 * from a TargetSpec through FromTargetSpec and ToTargetSpec. Most display properties are computed
 * from the ArchiveFormat descriptor for the selected EncryptionMode. Each generated On...Changed
 * handler therefore raises PropertyChanged for every computed property that depends on the field
 * that changed. Changing the path, mode, extension or password restarts a debounced background
 * probe with LegacyExtensionMigrator. The probe posts its results to the UI thread into the
 * Legacy* fields, and those fields gate RenameLegacyCommand. Effective tuning is recomputed by
 * building a TargetSpec and resolving it through TargetSystemDetector.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using Ixtatra.App.Localization;
using Ixtatra.Core.Configuration;
using Ixtatra.Infrastructure.Detection;
using Ixtatra.Infrastructure.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Ixtatra.App.ViewModels;

/// <summary>Add/edit dialog for one backup <see cref="TargetSpec"/>.</summary>
public partial class TargetEditorViewModel : ViewModelBase
{
    /// <summary>
    /// Milliseconds the legacy probe waits before it starts. Every new trigger cancels the pending
    /// wait, so a burst of keystrokes ends in a single probe.
    /// </summary>
    private const int DebounceMs = 450;

    [ObservableProperty] private System.Guid _id = System.Guid.NewGuid();
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _path = "";

    /// <summary>
    /// Drives Format, and through it nearly every visibility, hint and summary property below.
    /// </summary>
    [ObservableProperty] private EncryptionMode _encryptionMode;
    /// <summary>
    /// OnEncryptionModeChanged overwrites this only while it still holds one of the known default
    /// extensions, so a typed custom extension survives a mode switch.
    /// </summary>
    [ObservableProperty] private string _encryptionExtension = EncryptionDefaults.ZipExtension;
    [ObservableProperty] private int _aesKeySize = 256;
    [ObservableProperty] private string _password = "";
    [ObservableProperty] private bool _rememberPassword;

    [ObservableProperty] private TargetSystemType _systemType;
    /// <summary>
    /// -1 means no override for all four tuning fields. The block-size and parallelism handlers
    /// turn 0 into -1, and FromTargetSpec maps any stored value of 0 or less to -1. The retry
    /// fields keep 0 as given.
    /// </summary>
    [ObservableProperty] private int _blockSizeKBOverride = -1;
    [ObservableProperty] private int _parallelismOverride = -1;
    [ObservableProperty] private int _maxRetriesOverride = -1;
    [ObservableProperty] private int _retryDelayMsOverride = -1;

    [ObservableProperty] private bool _recycleBinEnabled;
    /// <summary>
    /// BuildRecycleBinSettings clamps this to 1..365 when it is saving, and sends 0 for any value
    /// of 0 or less.
    /// </summary>
    [ObservableProperty] private int _recycleRetentionDays = 30;

    [ObservableProperty] private CompressionAlgorithm _compressionAlgorithm = CompressionAlgorithm.Deflate;
    /// <summary>
    /// When the algorithm changes, a level outside the new algorithm's CompressionRange is replaced
    /// with that range's Default.
    /// </summary>
    [ObservableProperty] private int _compressionLevel = 6;

    /// <summary>The selected mode's capability descriptor (the single source of truth for every element visibility).</summary>
    public ArchiveFormat Format => ArchiveFormats.For(EncryptionMode);
    /// <summary>Soft-delete moves files into a bin — only where the selected format supports it.</summary>
    public bool RecycleBinAvailable => Format.SupportsRecycleBin;

    public EncryptionMode[] EncryptionModes { get; } = System.Enum.GetValues<EncryptionMode>();
    public int[] AesKeySizes { get; } = { 128, 256 };
    public TargetSystemType[] SystemTypes { get; } = System.Enum.GetValues<TargetSystemType>();
    public IReadOnlyList<EncryptionModeOption> EncryptionOptions { get; } = OptionDescriptors.EncryptionModes;
    public IReadOnlyList<TargetSystemTypeOption> SystemTypeOptions { get; } = OptionDescriptors.SystemTypes;

    /// <summary>
    /// The getter derives the option from EncryptionMode. The setter ignores null and an unchanged
    /// kind, so a null pushed from the view never clears the mode and re-selecting the same option
    /// raises nothing.
    /// </summary>
    public EncryptionModeOption? SelectedEncryptionOption
    {
        get => EncryptionOptions.FirstOrDefault(o => o.Kind == EncryptionMode);
        set
        {
            if (value is not null && value.Kind != EncryptionMode) EncryptionMode = value.Kind;
        }
    }

    /// <summary>
    /// Same pattern as SelectedEncryptionOption, keyed on SystemType.
    /// </summary>
    public TargetSystemTypeOption? SelectedSystemTypeOption
    {
        get => SystemTypeOptions.FirstOrDefault(o => o.Kind == SystemType);
        set
        {
            if (value is not null && value.Kind != SystemType) SystemType = value.Kind;
        }
    }

    public string AesKeySizeTooltip => Strings.Get("Aes_Tooltip");
    /// <summary>
    /// These forward to Format, so they only change with EncryptionMode, and
    /// OnEncryptionModeChanged raises each of them.
    /// </summary>
    public bool NeedsPassword => Format.NeedsPassword;
    public bool IsSingleArchive => Format.IsSingleArchive;
    public bool UsesPerFileExtension => Format.UsesPerFileExtension;

    // ---- compression ----

    public bool SupportsCompression => Format.SupportsCompression;
    public bool SupportsAesKeySize => Format.SupportsAesKeySize;

    /// <summary>The algorithms this mode can honor — <b>derived from the format descriptor</b>.</summary>
    public IReadOnlyList<CompressionAlgorithmOption> CompressionOptions => OptionDescriptors.CompressionAlgorithms
        .Where(o => Format.Supports(o.Kind)).ToArray();

    /// <summary>The selected algorithm's option (null when it isn't one this mode supports — keeps the ComboBox in two-way sync).</summary>
    public CompressionAlgorithmOption? SelectedCompressionOption
    {
        get => CompressionOptions.FirstOrDefault(o => o.Kind == CompressionAlgorithm);
        // Null and unchanged selections are ignored, as in the other option setters.
        set { if (value is not null && value.Kind != CompressionAlgorithm) CompressionAlgorithm = value.Kind; }
    }

    /// <summary>
    /// Rebuilt from CompressionAlgorithm on every read, so Min, Max and HasLevels never lag behind
    /// the selected algorithm.
    /// </summary>
    private CompressionRange LevelRange => CompressionRange.For(CompressionAlgorithm);
    public int CompressionMin => LevelRange.Min;
    public int CompressionMax => LevelRange.Max;
    /// <summary>False for algorithms without a settable strength — the level slider doesn't apply then.</summary>
    public bool HasCompressionLevels => LevelRange.HasLevels;
    public string CompressionHint => OptionDescriptors.CompressionHint(CompressionAlgorithm, CompressionLevel);

    /// <summary>The "works in Explorer?" meaning of the selected mode.</summary>
    public string ExplorerCompatHint => OptionDescriptors.ExplorerCompatHintFor(EncryptionMode);

    /// <summary>True for a password-protected per-file mode that still uses the default <c>.zip</c> name, which Explorer would try to open.</summary>
    public bool ExtensionIsExplorerMisleading => Format.UsesPerFileExtension && Format.NeedsPassword
        && string.Equals(EncryptionExtension, EncryptionDefaults.ZipExtension, System.StringComparison.OrdinalIgnoreCase);

    // ---- mixed-extension hint & rename-all (Add/Edit only — sits right under the Target folder) ----

    [ObservableProperty] private string _legacyFilesHint = "";
    [ObservableProperty] private bool _legacyRenameSafe;     // gates renaming the OTHER extension → the chosen one
    [ObservableProperty] private int _legacyTotalCount;      // files found by the probe
    /// <summary>
    /// True while RenameLegacyAsync runs. It makes CanRenameLegacy false, which disables the
    /// command for the duration.
    /// </summary>
    [ObservableProperty] private bool _legacyMigrating;
    public bool HasLegacyFilesHint => !string.IsNullOrEmpty(LegacyFilesHint);
    /// <summary>Rename is offered only when a hint is shown, the probe found every file safe to rename and no rename is running.</summary>
    public bool CanRenameLegacy => HasLegacyFilesHint && LegacyRenameSafe && !LegacyMigrating;
    public IAsyncRelayCommand RenameLegacyCommand { get; }

    public TargetEditorViewModel()
    {
        // The CanExecute predicate reads CanRenameLegacy. The three Legacy* change handlers call
        // NotifyCanExecuteChanged so the command's enabled state follows them.
        RenameLegacyCommand = new AsyncRelayCommand(RenameLegacyAsync, () => CanRenameLegacy);
    }

    /// <summary>Per-file-extension modes only.</summary>
    private async Task RenameLegacyAsync()
    {
        // Exits without touching any state when the mode has no per-file extension or the folder
        // is blank or missing. The migrator gets the password only when the format needs one.
        if (!UsesPerFileExtension || string.IsNullOrWhiteSpace(Path) || !Directory.Exists(Path)) return;
        // The finally block resets this even if the migrator throws, so the command is enabled
        // again.
        LegacyMigrating = true;
        try
        {
            var report = await new LegacyExtensionMigrator(Path, EncryptionExtension, NeedsPassword ? Password : null)
                .RenameAllAsync();
            // Shows the rename result at once. The rescan started next replaces this text after
            // the debounce, or clears it if no differently named files remain.
            LegacyFilesHint = report.Failures.Count == 0
                ? Strings.Format("Legacy_RenamedFormat", report.Renamed, EncryptionExtension)
                : Strings.Format("Legacy_RenamedWithErrorsFormat", report.Renamed, report.Failures.Count);
            TriggerLegacyScan();
        }
        finally { LegacyMigrating = false; }
    }

    /// <summary>Container label for the summary line.</summary>
    private string ContainerLabel => Format.Container == ContainerFormat.SevenZip ? "7z" : "ZIP";

    /// <summary>
    /// Maps the format's scheme to a summary suffix. None gives an empty string, and any scheme not
    /// named here uses the key size, e.g. AesKeySize 128 gives "/AES128".
    /// </summary>
    private string SchemeSuffix => Format.Encryption switch
    {
        EncryptionScheme.None => "",
        EncryptionScheme.ZipCrypto => "/ZipCrypto",
        EncryptionScheme.Aes256 => "/AES256",
        // otherwise the key size is the identity
        _ => "/AES" + AesKeySize,
    };

    /// <summary>
    /// A non-blank Name replaces the whole summary. Otherwise, for example, a ZIP container with
    /// ZipCrypto at path P yields "P  •  ZIP/ZipCrypto". An empty path shows the Status_NoPathSet
    /// text instead.
    /// </summary>
    public string DisplaySummary
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(Name)) return Name;
            var schemeLabel = Format.Layout switch
            {
                ArchiveLayout.Plain => "plain", // no scheme suffix to append for a plain mode
                // a single encrypted archive has no per-file extension and no meaningful container
                ArchiveLayout.SingleFile => Strings.Get("Mode_Archive") + SchemeSuffix,
                _ => ContainerLabel + SchemeSuffix,
            };
            return (string.IsNullOrEmpty(Path) ? Strings.Get("Status_NoPathSet") : Path) + "  •  " + schemeLabel;
        }
    }

    /// <summary>Resolved system type: manual override, else detected from the path.</summary>
    public TargetSystemType ResolvedSystemType => SystemType != TargetSystemType.Auto
        ? SystemType
        : Ixtatra.Infrastructure.Detection.TargetSystemDetector.Detect(Path);

    /// <summary>
    /// Says whether the type was chosen by hand or detected from the path. In Auto mode detection
    /// reruns on each read.
    /// </summary>
    public string DetectedSystemHint => SystemType != TargetSystemType.Auto
        ? Strings.Format("Sys_Manual_Format", OptionDescriptors.DescribeSystemType(SystemType))
        : Strings.Format("Sys_Detected_Format", OptionDescriptors.DescribeSystemType(ResolvedSystemType));

    /// <summary>Final tuning after auto-profile + overrides — what the engine will use.</summary>
    public TargetTuning EffectiveTuning => TargetSystemDetector.Resolve(ToTargetSpec());

    /// <summary>
    /// Each Effective* getter goes through EffectiveTuning, which builds a fresh TargetSpec and
    /// resolves it. Nothing is cached, so the values always match the current fields once
    /// RecalcEffective raises them.
    /// </summary>
    public string EffectiveBufferDisplay => FormatByteSize(EffectiveTuning.BufferSizeBytes);
    public int EffectiveParallelism => EffectiveTuning.Parallelism;
    public int EffectiveMaxRetries => EffectiveTuning.MaxRetries;
    public int EffectiveRetryDelayMs => EffectiveTuning.RetryInitialDelayMs;

    public string TuningTip => OptionDescriptors.TuningTipFor(ResolvedSystemType);

    /// <summary>
    /// Integer division truncates the KB case, e.g. 1536 gives "1 KB". MB keeps one optional
    /// decimal, e.g. 1,572,864 gives "1.5 MB" and 3,145,728 gives "3 MB". The decimal separator
    /// follows the current culture.
    /// </summary>
    private static string FormatByteSize(int bytes)
    {
        if (bytes < 1024) return bytes + " B";
        if (bytes < 1024 * 1024) return (bytes / 1024) + " KB";
        return (bytes / 1024.0 / 1024.0).ToString("0.#") + " MB";
    }

    /// <summary>Re-fire every view that depends on the selected algorithm (the algorithm or its level), plus the summary line.</summary>
    private void NotifyCompressionChanged()
    {
        // Called after an algorithm change and after a mode change, since both can alter the
        // allowed options, the level range, the hint and the summary.
        OnPropertyChanged(nameof(SelectedCompressionOption));
        OnPropertyChanged(nameof(CompressionMin));
        OnPropertyChanged(nameof(CompressionMax));
        OnPropertyChanged(nameof(HasCompressionLevels));
        OnPropertyChanged(nameof(CompressionHint));
        OnPropertyChanged(nameof(DisplaySummary));
    }

    /// <summary>
    /// Belongs to the most recent probe. Each trigger cancels and replaces it, so only the latest
    /// probe can publish results.
    /// </summary>
    private CancellationTokenSource? _legacyScanCts;

    /// <summary>Debounced read-only probe so Edit/Add screens warn before you save a new extension.</summary>
    private void TriggerLegacyScan()
    {
        // Cancel comes before Dispose so a probe still waiting on the old token sees the
        // cancellation and stops.
        _legacyScanCts?.Cancel();
        _legacyScanCts?.Dispose();
        _legacyScanCts = new CancellationTokenSource();
        var token = _legacyScanCts.Token;
        // Inputs are captured on the UI thread before Task.Run, so the background work never reads
        // view-model properties.
        var path = Path;
        var ext = EncryptionExtension;
        var usesPerFileExtension = UsesPerFileExtension;
        var pwd = NeedsPassword ? Password : null;

        // Clears the hint synchronously when no probe applies: the mode has no per-file extension,
        // or the path or extension is blank. Any earlier probe has already been cancelled above.
        if (!usesPerFileExtension || string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(ext))
        {
            LegacyFilesHint = "";
            LegacyRenameSafe = false;
            LegacyTotalCount = 0;
            return;
        }

        Task.Run(async () =>
        {
            // Cancellation, from the delay or the probe, is swallowed silently. Any other
            // exception clears the hint, the rename flag and the count.
            try
            {
                // The debounce. If a newer trigger cancels the token, this throws
                // OperationCanceledException and nothing is posted.
                await Task.Delay(DebounceMs, token).ConfigureAwait(false);
                if (!Directory.Exists(path))
                {
                    // Every result goes through Dispatcher.UIThread.Post, because these properties
                    // feed bindings and the command's CanExecute notifications.
                    Dispatcher.UIThread.Post(() => { LegacyFilesHint = ""; LegacyRenameSafe = false; LegacyTotalCount = 0; });
                    return;
                }

                var probe = await new LegacyExtensionMigrator(path, ext, pwd).ProbeAsync(token).ConfigureAwait(false);
                // Drops results from a probe that was superseded while it ran.
                if (token.IsCancellationRequested) return;
                var total = probe.TotalFiles;

                string hint;
                bool safe;
                if (!probe.HasAny)
                {
                    hint = "";
                    safe = false;
                }
                else
                {
                    // Largest count first, e.g. counts {.zip: 12, .7z: 3} read "12× .zip, 3× .7z".
                    // N0 adds culture group separators to large counts.
                    var parts = probe.CountsByExtension
                        .OrderByDescending(kv => kv.Value)
                        .Select(kv => $"{kv.Value:N0}× {kv.Key}");
                    var summary = Strings.Format("Legacy_DetectedFormat", string.Join(", ", parts));
                    // Rename is offered only when the probe reports AllRenameSafe. Otherwise the
                    // hint says so and CanRenameLegacy stays false.
                    safe = probe.AllRenameSafe;
                    hint = safe
                        ? summary + " " + Strings.Format("Legacy_RenameSafeFormat", ext)
                        : summary + " " + Strings.Get("Legacy_RenameNotSafe");
                }

                Dispatcher.UIThread.Post(() => { LegacyFilesHint = hint; LegacyRenameSafe = safe; LegacyTotalCount = total; });
            }
            catch (System.OperationCanceledException) { }
            catch { Dispatcher.UIThread.Post(() => { LegacyFilesHint = ""; LegacyRenameSafe = false; LegacyTotalCount = 0; }); }
        }, token);
    }

    /// <summary>
    /// Raises every effective-tuning property. It is called after any change that feeds
    /// TargetSystemDetector.Resolve: the path, the system type or an override.
    /// </summary>
    private void RecalcEffective()
    {
        OnPropertyChanged(nameof(EffectiveTuning));
        OnPropertyChanged(nameof(EffectiveBufferDisplay));
        OnPropertyChanged(nameof(EffectiveParallelism));
        OnPropertyChanged(nameof(EffectiveMaxRetries));
        OnPropertyChanged(nameof(EffectiveRetryDelayMs));
    }

    // ---- property change reactions ----

    partial void OnNameChanged(string value)
    {
        OnPropertyChanged(nameof(DisplaySummary));
    }

    /// <summary>
    /// The path affects the summary, system detection, tuning and the legacy probe, so all of them
    /// are refreshed.
    /// </summary>
    partial void OnPathChanged(string value)
    {
        OnPropertyChanged(nameof(DisplaySummary));
        OnPropertyChanged(nameof(ResolvedSystemType));
        OnPropertyChanged(nameof(DetectedSystemHint));
        OnPropertyChanged(nameof(TuningTip));
        RecalcEffective();
        TriggerLegacyScan();
    }

    /// <summary>
    /// Format already reflects the new mode here, so UsesPerFileExtension and the other reads below
    /// refer to the newly selected format. Setting the extension fires its own scan, and the scan
    /// at the end cancels that one.
    /// </summary>
    partial void OnEncryptionModeChanged(EncryptionMode value)
    {
        // only replace an extension the user hasn't customised
        if (UsesPerFileExtension && EncryptionDefaults.IsKnownDefault(EncryptionExtension))
            EncryptionExtension = EncryptionDefaults.DefaultExtensionFor(value);
        OnPropertyChanged(nameof(NeedsPassword));
        OnPropertyChanged(nameof(UsesPerFileExtension));
        OnPropertyChanged(nameof(IsSingleArchive));
        OnPropertyChanged(nameof(RecycleBinAvailable));
        OnPropertyChanged(nameof(DisplaySummary));
        OnPropertyChanged(nameof(ExplorerCompatHint));
        OnPropertyChanged(nameof(ExtensionIsExplorerMisleading));
        OnPropertyChanged(nameof(SelectedEncryptionOption));
        OnPropertyChanged(nameof(Format));
        OnPropertyChanged(nameof(SupportsCompression));
        OnPropertyChanged(nameof(SupportsAesKeySize));
        OnPropertyChanged(nameof(CompressionOptions));
        // If the new format compresses but not with the current algorithm, the format's default is
        // chosen. That runs OnCompressionAlgorithmChanged, which may also reset the level.
        if (Format.SupportsCompression && !Format.Supports(CompressionAlgorithm))
            CompressionAlgorithm = Format.DefaultAlgorithm;
        // Raised even when the algorithm stays, because CompressionOptions may now hold a
        // different list.
        NotifyCompressionChanged();
        TriggerLegacyScan();
    }

    /// <summary>
    /// The misleading-extension warning and the probe both depend on the extension text.
    /// </summary>
    partial void OnEncryptionExtensionChanged(string value)
    {
        OnPropertyChanged(nameof(ExtensionIsExplorerMisleading));
        TriggerLegacyScan();
    }

    partial void OnAesKeySizeChanged(int value)
    {
        OnPropertyChanged(nameof(DisplaySummary));
    }

    /// <summary>
    /// The probe receives the password, so a new password restarts it.
    /// </summary>
    partial void OnPasswordChanged(string value)
    {
        TriggerLegacyScan();
    }

    partial void OnSystemTypeChanged(TargetSystemType value)
    {
        OnPropertyChanged(nameof(ResolvedSystemType));
        OnPropertyChanged(nameof(DetectedSystemHint));
        OnPropertyChanged(nameof(TuningTip));
        OnPropertyChanged(nameof(SelectedSystemTypeOption));
        RecalcEffective();
    }

    /// <summary>
    /// 0 is turned into the -1 sentinel. The assignment re-enters this handler with -1, which
    /// recalculates, so returning here avoids a second recalculation.
    /// </summary>
    partial void OnBlockSizeKBOverrideChanged(int value)
    {
        if (value == 0) { BlockSizeKBOverride = -1; return; }
        RecalcEffective();
    }

    partial void OnParallelismOverrideChanged(int value)
    {
        if (value == 0) { ParallelismOverride = -1; return; }
        RecalcEffective();
    }

    /// <summary>
    /// Unlike block size and parallelism, 0 is kept as a real value for both retry overrides.
    /// </summary>
    partial void OnMaxRetriesOverrideChanged(int value) => RecalcEffective();

    partial void OnRetryDelayMsOverrideChanged(int value) => RecalcEffective();

    /// <summary>
    /// Out-of-range levels are reset to range.Default, not clamped. For example, a level above the
    /// new range's Max becomes Default, not Max.
    /// </summary>
    partial void OnCompressionAlgorithmChanged(CompressionAlgorithm value)
    {
        var range = CompressionRange.For(value);
        if (range.Clamp(CompressionLevel) != CompressionLevel) CompressionLevel = range.Default;
        NotifyCompressionChanged();
    }

    partial void OnCompressionLevelChanged(int value)
    {
        OnPropertyChanged(nameof(CompressionHint));
    }

    /// <summary>
    /// The hint's presence is one of the three conditions in CanRenameLegacy, so the command is
    /// re-queried here.
    /// </summary>
    partial void OnLegacyFilesHintChanged(string value)
    {
        OnPropertyChanged(nameof(HasLegacyFilesHint));
        OnPropertyChanged(nameof(CanRenameLegacy));
        RenameLegacyCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Re-queries the command whenever the probe's rename verdict changes.
    /// </summary>
    partial void OnLegacyRenameSafeChanged(bool value)
    {
        OnPropertyChanged(nameof(CanRenameLegacy));
        RenameLegacyCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Re-queries the command so it is disabled during a rename and enabled again afterwards.
    /// </summary>
    partial void OnLegacyMigratingChanged(bool value)
    {
        OnPropertyChanged(nameof(CanRenameLegacy));
        RenameLegacyCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// A blank Name is stored as null. Compression is set through the initializer, and the password
    /// is never part of the returned spec.
    /// </summary>
    public TargetSpec ToTargetSpec() => new(
        Id, Path,
        new EncryptionSettings(EncryptionMode, EncryptionExtension, AesKeySize),
        RememberPassword,
        SystemType,
        BlockSizeKBOverride,
        ParallelismOverride,
        MaxRetriesOverride,
        RetryDelayMsOverride,
        BuildRecycleBinSettings(),
        Name: string.IsNullOrWhiteSpace(Name) ? null : Name)
        {
            Compression = new CompressionSettings(CompressionAlgorithm, CompressionLevel),
        };

    /// <summary>
    /// Returns null when the bin is off or the format cannot use it. Retention maps -5 to 0, 500 to
    /// 365 and 30 to 30.
    /// </summary>
    private RecycleBinSettings? BuildRecycleBinSettings()
    {
        if (!RecycleBinEnabled || !RecycleBinAvailable) return null;
        var retention = RecycleRetentionDays <= 0 ? 0 : System.Math.Clamp(RecycleRetentionDays, 1, 365);
        return new RecycleBinSettings(true, retention);
    }

    /// <summary>
    /// Initializer assignments run in the listed order and each fires its change handler.
    /// EncryptionExtension is assigned after EncryptionMode, and CompressionLevel after
    /// CompressionAlgorithm. The stored values therefore overwrite any defaults those handlers put
    /// in. An empty Guid gets a new id, and a stored key size of 0 becomes 256.
    /// </summary>
    public static TargetEditorViewModel FromTargetSpec(TargetSpec spec, int legacyJobLevel = 6)
    {
        // explicit wins; else the legacy job-level; the format then normalizes it to what it supports.
        var format = spec.Encryption.Format;
        // An explicit spec.Compression wins over the job-level fallback. Normalize then adjusts
        // either one to what the target's format supports.
        var compression = format.Normalize(spec.Compression ?? CompressionSettings.FromLegacyLevel(legacyJobLevel));
        return new TargetEditorViewModel
        {
            Id = spec.Id == System.Guid.Empty ? System.Guid.NewGuid() : spec.Id,
            Name = spec.Name ?? "",
            Path = spec.Path,
            EncryptionMode = spec.Encryption.Mode,
            EncryptionExtension = string.IsNullOrEmpty(spec.Encryption.FileExtension)
                ? Ixtatra.Core.Configuration.EncryptionDefaults.DefaultExtensionFor(spec.Encryption.Mode)
                : spec.Encryption.FileExtension,
            AesKeySize = spec.Encryption.AesKeySize == 0 ? 256 : spec.Encryption.AesKeySize,
            RememberPassword = spec.RememberPassword,
            SystemType = spec.SystemType,
            BlockSizeKBOverride = spec.BlockSizeKBOverride <= 0 ? -1 : spec.BlockSizeKBOverride,
            ParallelismOverride = spec.ParallelismOverride <= 0 ? -1 : spec.ParallelismOverride,
            MaxRetriesOverride = spec.MaxRetriesOverride,
            RetryDelayMsOverride = spec.RetryDelayMsOverride,
            RecycleBinEnabled = spec.RecycleBin?.Enabled ?? false,
            RecycleRetentionDays = spec.RecycleBin?.RetentionDays ?? 30,
            CompressionAlgorithm = compression.Algorithm,
            CompressionLevel = compression.Level,
        };
    }
}
