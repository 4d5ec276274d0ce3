/*
 * Avalonia user control whose code-behind only builds its layout from the paired markup file.
 */
using Avalonia.Controls;
namespace GardeVo.QuareVik.App.Views.Features
{
    public partial class BankSummaryView : UserControl
    {
        public BankSummaryView()
        {
            this.InitializeComponent();
        }
    }
}
