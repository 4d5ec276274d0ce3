using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Metadata;

namespace GardeVo.QuareVik.App.Models.Diagrams;

public partial class HostModel : DatumModel<INetworkHost>, IHostModel
{
    /// <summary>
    /// ImageSource is loaded on first read and then cached. A null result is requested again on the
    /// next read.
    /// </summary>
    public HostModel(INetworkHost item) : base(item)
    {
    }

    #region IHostModel - Image

    /// <summary>
    /// Gets the display image source for the host.
    /// </summary>
    public Bitmap? ImageSource => field ??= Item.GetImageSource();

    #endregion
}
