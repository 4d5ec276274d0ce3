using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using GardeVo.QuareVik.App.ViewModels;
using GardeVo.QuareVik.Import;

namespace GardeVo.QuareVik.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// A dialog button that only runs onClick, so the caller closes the dialog; the primary one
    /// takes the theme's accent look.
    /// </summary>
    private static Button CreateDialogButton(string text, bool primary, Action onClick)
    {
        var button = new Button { Content = text, MinWidth = 82, Padding = new Avalonia.Thickness(12, 7) };
        if (primary) button.Classes.Add("accent");
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>
    /// A dialog button that sets the result, then closes the window it stands in.
    /// </summary>
    private static Button Button(string text, Action setResult)
    {
        var button = CreateDialogButton(text, primary: false, setResult);
        button.Click += (_, _) => (TopLevel.GetTopLevel(button) as Window)?.Close();
        return button;
    }

    /// <summary>
    /// A right-aligned row holding one button that runs the action, then closes its window.
    /// </summary>
    private static StackPanel DialogButtons(string text, Action action)
    {
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Children = { Button(text, action) }
        };
    }

    private static Control CreateXmlPreviewHeader(XmlImportPreviewRequest request)
    {
        return new XmlPreviewDialogState { Scan = request.ScanResult }.CreateHeader(request);
    }

    private static Control CreateXmlPreviewBody(XmlImportPreviewRequest request)
    {
        return new XmlPreviewDialogState { Scan = request.ScanResult }.CreateBody(request);
    }

    /// <summary>
    /// The footer's buttons set the state's result; its Dialog stays null, so each click hands
    /// that result to close, which closes the dialog.
    /// </summary>
    private static Control CreateXmlPreviewButtons(XmlScanResult scan, Action<bool> close)
    {
        var state = new XmlPreviewDialogState { Scan = scan };
        var footer = state.CreateFooter();
        foreach (var button in footer.GetLogicalDescendants().OfType<Button>())
        {
            button.Click += (_, _) => close(state.DialogResult);
        }
        return footer;
    }
}
