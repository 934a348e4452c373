/*
 * Shows one conflicting file's path and each side's size and write time in a modal window, then
 * closes with the chosen decision and whether it applies to all remaining conflicts.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
namespace Ixtatra.App.Views;
public partial class ConflictDialog:Window{public ConflictDialog(){InitializeComponent();Title=Localization.Strings.Get("Conflict_DialogTitle");}
/// <summary>
/// The awaited result is null if the window closes without a button press.
/// </summary>
public static async System.Threading.Tasks.Task<System.ValueTuple<Core.Conflicts.ConflictDecision,bool>?> ShowAsync(Window owner,Core.Scanning.DiffItem item,int currentIndex,int total){var d=new ConflictDialog();d.HeaderText.Text=Localization.Strings.Format("Conflict_PromptFormat",currentIndex,total);d.PathText.Text=item.RelativePath;d.SourceText.Text=Format(item.Source);d.TargetText.Text=Format(item.Target);return await d.ShowDialog<System.ValueTuple<Core.Conflicts.ConflictDecision,bool>?>(owner);}
/// <summary>
/// One side's size and UTC write time; a missing side shows a dash and an unknown (negative) size
/// shows "?".
/// </summary>
static string Format(Core.Scanning.FileEntry? e){if(e==null)return"—";var size=e.Size<0?"?":$"{e.Size} B";return $"{size}, {e.LastWriteTimeUtc:yyyy-MM-dd HH:mm:ss}";}
void OnUseSource(object? s,RoutedEventArgs e)=>Close((Core.Conflicts.ConflictDecision.UseSource,ApplyToAllCheck.IsChecked==true));
void OnUseTarget(object? s,RoutedEventArgs e)=>Close((Core.Conflicts.ConflictDecision.UseTarget,ApplyToAllCheck.IsChecked==true));
void OnSkip(object? s,RoutedEventArgs e)=>Close((Core.Conflicts.ConflictDecision.Skip,ApplyToAllCheck.IsChecked==true));
/// <summary>
/// Cancel ignores the checkbox and always reports false.
/// </summary>
void OnCancelAll(object? s,RoutedEventArgs e)=>Close((Core.Conflicts.ConflictDecision.Cancel,false));
}
