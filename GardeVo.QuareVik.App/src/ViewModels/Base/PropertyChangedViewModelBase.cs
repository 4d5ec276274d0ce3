using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace GardeVo.QuareVik.App.ViewModels.Base;

/// <summary>
/// Base ViewModel class that participates in a hierarchical parent/child
/// property change notification system.
/// </summary>
public abstract class PropertyChangedViewModelBase : 
    ViewModelBase,
    INotifyPropertyChanged
{
    #region IsDirty/Saved

    /// <summary>
    /// True if the item was last saved to storage, false otherwise.
    /// </summary>
    public bool IsSavedToStorage { get; set => Set(ref field, value); }

    #endregion
}
