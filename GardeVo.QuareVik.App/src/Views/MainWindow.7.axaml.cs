/*
 * Restyles the window's "review" and "export" buttons whenever any button inside it is clicked.
 * One routed click handler finds those buttons by tag. It marks the button matching the clicked
 * tag as selected, and flags each one as missing when its count in the view model's summary is
 * above zero.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using GardeVo.QuareVik.Core;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.App.ViewModels;

namespace GardeVo.QuareVik.App.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        // Registering on the window catches the bubbled Click of every descendant button.
        AddHandler(Button.ClickEvent, OnSectionClick);
    }

    private void OnSectionClick(object? sender, RoutedEventArgs e)
    {
        // Clicks on untagged buttons, or made before a MainViewModel is set, change no styles.
        if (e.Source is not Button { Tag: string tag } || DataContext is not MainViewModel vm)
        {
            return;
        }

        foreach (var button in this.GetLogicalDescendants().OfType<Button>())
        {
            if (button.Tag is string current && (string.Equals(current, "review", StringComparison.OrdinalIgnoreCase) || string.Equals(current, "export", StringComparison.OrdinalIgnoreCase)))
            {
                // A clicked tag other than these two leaves both buttons unselected.
                button.Classes.Set("selected", string.Equals(current, tag, StringComparison.OrdinalIgnoreCase));
                button.Classes.Set("missing", GetMissingCount(current, vm.State.Summary) > 0);
            }
        }
    }

    private static int GetMissingCount(string sectionKey, GapDashboardSummary summary)
    {
        // Lowercasing makes "Export" match too; for example, "export" is flagged when MovedCount
        // is 1. Any other key gives 0.
        return sectionKey.ToLowerInvariant() switch
        {
            "review" => summary.MissingCount,
            "export" => summary.MovedCount,
            _ => 0
        };
    }
}
