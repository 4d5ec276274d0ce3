namespace GardeVo.QuareVik.App.ViewModels.Settings;

public class ApplicationSettingsViewModel : PropertyChangedViewModelBase
{
    public bool CheckEditorOnlyButton { get; set { Set(ref field, value); OnOptionsChanged(); } }
    public bool CheckIsReadOnly { get; set { Set(ref field, value); OnOptionsChanged(); } }
    public bool CheckReportForExport { get; set { Set(ref field, value); OnOptionsChanged(); } }
    
    /// <summary>
    /// Placeholder for POE ports listing.
    /// </summary>
    public string PoePortsToListPlaceholder { get; set { Set(ref field, value); OnOptionsChanged(); } } = "0ABCD,0DEFG,0DHIJ,0GABC,0GDEF,0HDEF";

    public bool ExportCsv { get; set { Set(ref field, value); OnOptionsChanged(); } } = true;
    public bool ExportExcel { get; set { Set(ref field, value); OnOptionsChanged(); } } = true;
    public int MachineToCableRatio { get; set { Set(ref field, value); OnOptionsChanged(); } }
    
    /// <summary>
    /// Whenever a value has changed.
    /// </summary>
    public bool OptionsChanged { get => field; set => Set(ref field, value); }

    /// <summary>
    /// The web URL to a help resource for settings view.
    /// </summary>
    public string WebHelpAddress { get; }
    
    /// <summary>
    /// The markdown version of help resource for settings view.
    /// </summary>
    public string MarkdownHelp { get; }

    /// <summary>
    /// Runs after every option setter, even when Set found the value unchanged. The ratio error is
    /// cleared first, so a valid value removes an earlier message.
    /// </summary>
    private void OnOptionsChanged()
    {
        OptionsChanged = true;
        SetErrorMessage(nameof(MachineToCableRatio), String.Empty);

        // The valid range is 1 to 200 inclusive. The default of 0 is out of range, but it is
        // flagged only once some option is set.
        if (MachineToCableRatio is < 1 or > 200)
        {
            SetErrorMessage(nameof(MachineToCableRatio), 
                "The machine-to-cable ratio must be between 1 and 200.");
        }
    }
}
