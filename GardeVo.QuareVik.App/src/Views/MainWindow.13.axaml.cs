/*
 * Builds, in code, the visual tree for one general ledger account: a white rounded card holding a
 * clickable summary row and, beneath it, a list of the account's entries. All texts, the command
 * and the list source come from bindings, so the tree keeps no state of its own. Clicking the row
 * sends the bound item to a command read from the data context of the element named Root. The
 * entry list is shown only while the item's IsExpanded is true, and each entry is built by
 * Build_26 with the same service provider.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using GardeVo.QuareVik.App.ViewModels;
using System;

namespace GardeVo.QuareVik.App.Views;

public partial class MainWindow : Window
{
    private static partial class XamlClosure_4
    {
        /// <summary>
        /// Returns a new Border on every call, so each account item gets its own tree; the service
        /// provider is used only by the entry template.
        /// </summary>
        public static object Build_25(IServiceProvider e)
        {
            // Both brushes are parsed on each call and shared by the text blocks of this one row.
            IBrush darkText = Brush.Parse("#111827");
            IBrush mutedText = Brush.Parse("#64748B");

            // The eight columns match the eight text blocks below. The star column holds the name
            // and takes the leftover width: at 900 pixels, the fixed columns take 690 and the
            // seven gaps of 8 take 56, leaving 154 for the name.
            var rowGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("80,*,100,100,110,110,110,80"),
                ColumnSpacing = 8,
                MinHeight = 32
            };

            // This block has no Grid.SetColumn call, so it stays in the default column 0.
            var accountNumber = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("AccountNumber"),
                FontSize = 13,
                FontWeight = FontWeight.Bold,
                Foreground = darkText,
                VerticalAlignment = VerticalAlignment.Center
            };
            rowGrid.Children.Add(accountNumber);

            var accountName = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("AccountName"),
                FontSize = 13,
                FontWeight = FontWeight.SemiBold,
                Foreground = darkText,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(accountName, 1);
            rowGrid.Children.Add(accountName);

            var accountType = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("AccountType"),
                FontSize = 12,
                Foreground = mutedText,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(accountType, 2);
            rowGrid.Children.Add(accountType);

            var category = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Category"),
                FontSize = 12,
                Foreground = mutedText,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(category, 3);
            rowGrid.Children.Add(category);

            // Amounts are right-aligned so their digits line up from row to row, and no foreground
            // is set, so they use the inherited text color.
            var debit = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("DebitTotal"),
                FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(debit, 4);
            rowGrid.Children.Add(debit);

            var credit = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("CreditTotal"),
                FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(credit, 5);
            rowGrid.Children.Add(credit);

            var balance = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Balance"),
                FontSize = 12,
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(balance, 6);
            rowGrid.Children.Add(balance);

            var entryCount = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("EntryCount"),
                FontSize = 12,
                Foreground = mutedText,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(entryCount, 7);
            rowGrid.Children.Add(entryCount);

            // The command binding goes to the element named Root and reads its DataContext,
            // because the row's own data context is the account item. The empty Binding passes
            // that account item itself as the command parameter.
            var rowButton = new Button
            {
                [!Button.CommandProperty] = new Binding("DataContext.ToggleGeneralLedgerAccountCommand") { ElementName = "Root" },
                [!Button.CommandParameterProperty] = new Binding(),
                Content = rowGrid
            };
            // The row class lets styles target these row buttons.
            rowButton.Classes.Add("row");

            // The list stays in the tree while hidden, with its visibility following IsExpanded on
            // the item. The template lambda ignores both of its arguments and calls Build_26 for
            // each entry.
            var entries = new ItemsControl
            {
                [!ItemsControl.ItemsSourceProperty] = new Binding("Entries"),
                [!Visual.IsVisibleProperty] = new Binding("IsExpanded"),
                ItemTemplate = new FuncDataTemplate<GeneralLedgerEntryViewModel>((_, _) => (Control)Build_26(e))
            };

            var panel = new StackPanel
            {
                Spacing = 7
            };
            panel.Children.Add(rowButton);
            panel.Children.Add(entries);

            // The bottom margin of 8 separates one account card from the next, and the padding
            // keeps the content clear of the 1-pixel border.
            return new Border
            {
                Background = Brushes.White,
                BorderBrush = Brush.Parse("#E2E8F0"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(8),
                Margin = new Thickness(0, 0, 0, 8),
                Child = panel
            };
        }
    }
}
