/*
 * Holds the editable email template subject and body as observable properties, which start from
 * the EmailTemplateSettings defaults.
 */
using System.Text.Json;
using Avalonia.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GardeVo.QuareVik.Export;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel
{
    [ObservableProperty]
    private string emailTemplateSubject = EmailTemplateSettings.DefaultSubject;

    [ObservableProperty]
    private string emailTemplateBody = EmailTemplateSettings.DefaultBody;
}
