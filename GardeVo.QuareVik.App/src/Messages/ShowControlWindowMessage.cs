namespace GardeVo.QuareVik.App.Messages;

/// <summary>
/// Message sent when user requests to show the control window.
/// </summary>
public record ShowControlWindowMessage;
