using Avalonia.Controls;
using GardeVo.QuareVik.Import.Entities;

namespace GardeVo.QuareVik.App.Views;

public partial class MainWindow : Window
{
}
