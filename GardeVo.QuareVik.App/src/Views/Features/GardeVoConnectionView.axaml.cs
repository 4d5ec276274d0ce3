using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace GardeVo.QuareVik.App.Views.Features;

public sealed partial class GardeVoConnectionView : UserControl
{   
    /// <summary>
    /// Bindings are compiled against GardeVoConnectionViewModel, so DataContext must be that type.
    /// </summary>
    public GardeVoConnectionView()
    {
        InitializeComponent();
    }
}
