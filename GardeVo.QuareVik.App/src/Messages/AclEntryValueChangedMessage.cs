namespace GardeVo.QuareVik.App.Messages;

/// <summary>
/// Message sent when an ACL entry value is changed.
/// </summary>
/// <param name="Entry">The ACL entry that was changed.</param>
public record AclEntryValueChangedMessage(IAclEntry Entry);
