/*
 * Cancel/save dialog view model extended with a settable title.
 */
namespace GardeVo.QuareVik.App.ViewModels.Dialogs;

public class ConfirmationViewModel : CancelSaveViewModel
{
    public string? Title { get; set => Set(ref field, value); }
}
