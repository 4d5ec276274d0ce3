namespace GardeVo.QuareVik.App.Messages;

/// <summary>
/// Message sent when an image is changed on a network host.
/// </summary>
/// <param name="Host">The network host whose image was changed.</param>
public record ImageChangedMessage(INetworkHost Host);
