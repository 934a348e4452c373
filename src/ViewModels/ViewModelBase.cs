/*
 * Common base for view models, with change notification from ObservableObject.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Ixtatra.App.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
}
