/*
 * Read-only VPN connection view whose fields are copied from the source once, at construction.
 * HasError is read live from the parent's storage file and is false when there is none.
 */
namespace GardeVo.QuareVik.App.ViewModels.Tabs;

public partial class VpnConnectionViewModel(IVpnConnection original) 
    : IVpnConnectionViewModel
{
    public bool HasError => Parent.StorageFile?.HasError ?? false;
    public string PreSharedKey { get; } = original.PreSharedKey;
    public string Name { get; } = original.Name;
    public string? Endpoint { get; } = original.Endpoint;
    public string? DnsServers { get; } = original.DnsServers;
    public string? AllowedIps { get; } = original.AllowedIps;
    public string? WebUrl { get; } = original.WebUrl;
}
