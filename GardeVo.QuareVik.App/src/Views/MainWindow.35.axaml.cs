using Avalonia.Controls;
using GardeVo.QuareVik.Core.Services;

namespace GardeVo.QuareVik.App.Views;

public partial class MainWindow : Window
{
}
