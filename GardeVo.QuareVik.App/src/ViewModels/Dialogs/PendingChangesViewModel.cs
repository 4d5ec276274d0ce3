/*
 * Gathers a changed tree item, its change type, and related items for display, wrapping each one
 * with that same change type.
 */
using System.Collections.ObjectModel;

namespace GardeVo.QuareVik.App.ViewModels.Dialogs;

public class PendingChangesViewModel(IStorageTreeItemViewModel changedItem, PendingChangeType changeType)
{
    public ObservableCollection<PendingChangeItemViewModel> ChangedItems { get; } = [];
    public PendingChangeType ChangeType { get; } = changeType;
    public IStorageTreeItemViewModel ChangedItem { get; } = changedItem;

    public void AddItems(IEnumerable<IStorageTreeItemViewModel> list)
    {
        // Distinct removes repeats only within one call, so an item added by an earlier call can
        // appear again.
        foreach (var item in list.Distinct())
        {
            ChangedItems.Add(new PendingChangeItemViewModel(item, ChangeType));
        }
    }
}
