using GardeVo.QuareVik.App.ViewModels.Storage;

namespace GardeVo.QuareVik.App.ViewModels;

/// <summary>
/// Extends UpdatedParentsViewModel to propagate computed property changes through
/// ViewModel hierarchies. As property changes bubble up through parent levels,
/// this class checks for corresponding computed property changes and sends NotifyPropertyChanged
/// messages for them.
/// </summary>
public partial class HasUpdatedParentsViewModel : UpdatedParentsViewModel, IUpdatedParentsViewModel
{
    /// <summary>
    /// Initializes a new instance of <see cref="HasUpdatedParentsViewModel"/>.
    /// </summary>
    /// <param name="parentConnection">The parent connection for propagating change notifications.</param>
    /// <param name="childConnection">The child connection name.</param>
    protected HasUpdatedParentsViewModel(
        ViewModelBase? parentConnection,
        string childConnection)
        : base(parentConnection, childConnection)
    {
    }
}
