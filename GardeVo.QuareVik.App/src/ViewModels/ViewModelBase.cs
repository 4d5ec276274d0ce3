/*
 * Shared base for view models that adds nothing to ObservableObject's change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace GardeVo.QuareVik.App.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
}
