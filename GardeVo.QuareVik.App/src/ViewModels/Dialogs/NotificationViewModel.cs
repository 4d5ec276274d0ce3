/*
 * Okay-style dialog view model that adds a nullable show-on-startup flag.
 */
namespace GardeVo.QuareVik.App.ViewModels.Dialogs;

public class NotificationViewModel : OkayViewModel, INotificationViewModel
{
    public bool? ShowOnStartup { get; set => Set(ref field, value); }
}
