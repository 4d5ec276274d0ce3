namespace GardeVo.QuareVik.App.Messages;

/// <summary>
/// Message sent when report settings are changed.
/// </summary>
/// <param name="Item">The network report configuration that was changed.</param>
public record ReportSettingsChangedMessage(INetworkReportConfig Item);
