using Avalonia.Controls;

namespace Ixtatra.App.Views;

public partial class MainWindow : Window
{
}
