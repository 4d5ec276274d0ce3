/*
 * Keeps the view's two filter combo boxes from showing no selection: whenever either one's item
 * source is replaced, a deferred check picks its first item if nothing is selected and items
 * exist.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;

namespace GardeVo.QuareVik.App.Views.Features {
    public partial class SnapshotAuditView : UserControl {
        public SnapshotAuditView() {
            this.InitializeComponent(true);
            this.KindFilter.PropertyChanged += this.RestoreFilterSelection;
            this.SectionFilter.PropertyChanged += this.RestoreFilterSelection;
        }
        
        private void RestoreFilterSelection(object? sender, AvaloniaPropertyChangedEventArgs change) {
            // Every property change on the combo boxes arrives here, so all but item-source
            // changes are ignored.
            if (sender is not ComboBox combo || 
                change.Property != ItemsControl.ItemsSourceProperty) {
                return;
            }
            
            // Posted rather than run inline, so the check sees the combo box after the change
            // finishes; a new source of three items with index -1 ends at index 0.
            Dispatcher.UIThread.Post(
                () => {
                    if (combo.SelectedIndex < 0 && combo.ItemCount > 0) {
                        combo.SelectedIndex = 0;
                    }
                },
                DispatcherPriority.Loaded);
        }
    }
}
