/*
 * Two nested state holders keep the controls and results of two MainWindow dialogs so that their
 * event handlers can reach them. GardeVoImportDialogState is filled in by the dialog builder, and
 * its handlers are then attached to the dialog's buttons and picker. Sign-in stores tokens and
 * refills the organisation list. Import downloads the chosen organisation's pack, opens its files,
 * stores a selection with a receipt in Result and closes the dialog. XmlPreviewDialogState turns
 * one scan result into a header, a body placed in grid row 1 and a footer in row 2, and its footer
 * buttons record a yes or no in DialogResult.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.App.ViewModels;
using GardeVo.QuareVik.Import;

namespace GardeVo.QuareVik.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Holds the state of the GardeVo connection and import dialog.
    /// </summary>
    private sealed class GardeVoImportDialogState
    {
        /// <summary>
        /// Every field is set through an object initializer before any handler is attached. The
        /// null! initializers only silence nullability warnings, so a state used without that setup
        /// fails on first access.
        /// </summary>
        public Button ImportButton = null!;
        /// <summary>
        /// Stays null until a sign-in succeeds; SetBusy, the picker handler and the import handler
        /// all check it before import can run.
        /// </summary>
        public GardeVoPartnerTokenSet? Tokens;
        public ComboBox OrganisationPicker = null!;
        /// <summary>
        /// Only passed to the service calls; this class never closes the dialog because the token
        /// is cancelled.
        /// </summary>
        public CancellationToken CancellationToken;
        public ObservableCollection<GardeVoOrganisation> Organisations = null!;
        public TextBlock AccountStatus = null!;
        public TextBlock OperationStatus = null!;
        /// <summary>
        /// Set only on a fully successful import, just before the dialog closes; the caller reads
        /// it after ShowDialog returns.
        /// </summary>
        public GardeVoImportSelection? Result;
        public Window Dialog = null!;
        public ProgressBar ProgressBar = null!;
        public Button SignInButton = null!;
        public Button CancelButton = null!;
        /// <summary>
        /// The server imported from and a service whose authority is its API base address.
        /// </summary>
        public GardeVoSourceEndpointProfile Profile = null!;
        /// <summary>
        /// Built over the profile's API base address, so sign-in, listing and download all talk to
        /// the same server.
        /// </summary>
        public GardeVoPartnerImportService GardeVoPartnerImportService = null!;

        /// <summary>
        /// Import is allowed only when there are tokens and the picker holds an actual organisation
        /// object, not an empty selection.
        /// </summary>
        internal void OrganisationPicker_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            ImportButton.IsEnabled = Tokens is not null && OrganisationPicker.SelectedItem is GardeVoOrganisation;
        }

        /// <summary>
        /// Signs in through the service and lists the account's organisations, keeping only those
        /// that have a Xero connection. It then selects the first of them and reports the count,
        /// and restores the controls in finally whether or not that succeeded.
        /// </summary>
        internal async void SignInButton_Click(object? sender, RoutedEventArgs e)
        {
            SetBusy(true, "Opening GardeVo sign-in in your browser...");
            try
            {
                // Tokens is assigned before the listing call, so if listing fails the new sign-in
                // is kept while the old organisation list stays untouched.
                Tokens = await GardeVoPartnerImportService.SignInAsync(CancellationToken);
                var connected = await GardeVoPartnerImportService.ListOrganisationsAsync(Tokens, CancellationToken);
                // The same collection object is cleared and refilled rather than replaced, because
                // it is the picker's ItemsSource and the picker tracks its changes.
                Organisations.Clear();
                foreach (var organisation in connected.Where(item => item.IsXeroConnected))
                {
                    Organisations.Add(organisation);
                }
                OrganisationPicker.IsEnabled = Organisations.Count > 0;
                // Example: three Xero-connected organisations give index 0 and the text "3
                // connected organisation(s) available."; none gives -1, a disabled picker and the
                // "No connected" message.
                OrganisationPicker.SelectedIndex = Organisations.Count > 0 ? 0 : -1;
                // A blank or whitespace display name falls back to the generic signed-in text.
                AccountStatus.Text = string.IsNullOrWhiteSpace(Tokens.DisplayName)
                        ? "Signed in to GardeVo" : $"Signed in as {Tokens.DisplayName}";
                OperationStatus.Text = Organisations.Count == 0
                        ? "No connected Xero organisations are available for this account."
                        : $"{Organisations.Count:N0} connected organisation(s) available.";
            }
            catch (Exception error) when (error is HttpRequestException or InvalidOperationException or IOException)
            {
                // Only HTTP, invalid-operation and I/O failures are caught here, and they are
                // reported through the status line instead of a dialog.
                OperationStatus.Text = error.Message;
            }
            finally
            {
                // Recomputes every control's enablement from the state that sign-in left behind,
                // so the picker and import button reflect the new list.
                SetBusy(false);
            }
        }

        internal async void ImportButton_Click(object? sender, RoutedEventArgs e)
        {
            // Returns quietly unless a sign-in has happened and a real organisation is selected.
            if (Tokens is null || OrganisationPicker.SelectedItem is not GardeVoOrganisation organisation) { return; }
            SetBusy(true, "Requesting the latest audited pack...");
            try
            {
                // A Progress<T> created on the UI thread posts its callbacks back to the captured
                // synchronization context, so each stage report can update the status text
                // directly.
                var progress = new Progress<GardeVoConnectionProgress>(update =>
                        OperationStatus.Text = update.Stage + ": " + update.Detail);
                // Sends the client instance id that persists across runs of this machine's user
                // profile, along with the tokens, the organisation, the progress reporter and the
                // token.
                var download = await GardeVoPartnerImportService.DownloadLatestAsync(
                        Tokens, organisation, GetOrCreateQuareVikClientInstanceId(), null, progress, CancellationToken);
                var files = BatchImportSourceResolver.ResolveFolder(download.ExtractedDirectory);
                // An extracted pack that resolves to no files counts as bad data, and the catch
                // below reports it in the status line.
                if (files.Count == 0)
                {
                    throw new InvalidDataException("The verified GardeVo pack contains no importable backup snapshots.");
                }
                var imported = OpenBatchSourceFiles(files);
                // The receipt copies the download's organisation, attachment, export window, hash
                // and paths alongside the opened files, stamped in UTC when the import is
                // accepted, and names the server, so the import can be traced back to this exact
                // pack.
                Result = new GardeVoImportSelection(imported,
                        new GardeVoImportReceipt(download.Organisation.GardeVoOrganisationId,
                                download.Organisation.XeroOrganisationId,
                                download.Attachment.XeroTenantId, download.Organisation.DisplayName,
                                download.Attachment.AttachmentId, download.Export.JobId, download.Export.Mode.ToString(),
                                download.ArtifactHash, download.ZipPath, download.ExtractedDirectory,
                                download.ManifestJson, download.Export.WindowStartCursor,
                                download.Export.WindowEndCursor, download.Warnings, DateTimeOffset.UtcNow,
                                Profile.SourceInstanceId, Profile.ApiBaseUri.AbsoluteUri));
                // On success busy state is not cleared, because the window is closing anyway.
                Dialog.Close();
            }
            catch (Exception error) when (error is HttpRequestException or InvalidOperationException or IOException
                    or JsonException or InvalidDataException)
            {
                // On failure the dialog stays open with the error shown and the controls
                // re-enabled, so the user can retry or pick another organisation.
                OperationStatus.Text = error.Message;
                SetBusy(false);
            }
        }

        internal void CancelButton_Click(object? sender, RoutedEventArgs e)
        {
            // Closes without touching Result, so the caller receives null unless an earlier import
            // had already succeeded.
            Dialog.Close();
        }

        /// <summary>
        /// Derives every control's state from isBusy, Tokens, the list and the selection instead of
        /// saving prior values. Example: SetBusy(false) after signing in with zero organisations
        /// leaves the picker and the import button disabled. A null or blank message keeps the
        /// current status text.
        /// </summary>
        internal void SetBusy(bool isBusy, string? message = null)
        {
            ProgressBar.IsVisible = isBusy;
            SignInButton.IsEnabled = !isBusy;
            OrganisationPicker.IsEnabled = !isBusy && Organisations.Count > 0;
            ImportButton.IsEnabled = !isBusy && Tokens is not null
                    && OrganisationPicker.SelectedItem is GardeVoOrganisation;
            CancelButton.IsEnabled = !isBusy;
            if (!string.IsNullOrWhiteSpace(message)) { OperationStatus.Text = message; }
        }
    }

    /// <summary>
    /// Holds the state of the XML file preview dialog.
    /// </summary>
    private sealed class XmlPreviewDialogState
    {
        /// <summary>
        /// Must be set before any Create method runs; every section of the dialog reads it.
        /// </summary>
        public XmlScanResult Scan = null!;
        /// <summary>
        /// Defaults to false, so a dialog closed without pressing a footer button counts as
        /// declined.
        /// </summary>
        public bool DialogResult;
        /// <summary>
        /// Null when a caller closes the dialog itself; CreateButton then only records the result.
        /// </summary>
        public Window? Dialog;

        /// <summary>
        /// The title switches to "Invalid File" when the scan failed. The second line joins the
        /// file name and formatted size with a middle dot.
        /// </summary>
        internal Control CreateHeader(XmlImportPreviewRequest preview)
        {
            var header = new Border
            {
                Background = new SolidColorBrush(Color.Parse("#0F172A")),
                Padding = new Thickness(18, 14),
            };
            var titleStack = new StackPanel { Spacing = 4 };
            titleStack.Children.Add(new TextBlock
            {
                Text = Scan.IsValidXml ? "XML File Preview" : "Invalid File",
                FontSize = 18,
                FontWeight = FontWeight.Bold,
                Foreground = Brushes.White,
            });
            titleStack.Children.Add(new TextBlock
            {
                Text = preview.FileName + " · " + FormatFileSize(preview.FileSizeBytes),
                Foreground = new SolidColorBrush(Color.Parse("#CBD5E1")),
                TextWrapping = TextWrapping.Wrap,
            });
            header.Child = titleStack;
            return header;
        }

        /// <summary>
        /// Builds a scrollable body whose content depends on the scan. An invalid scan shows an
        /// error callout and the caret diagnostic. A partial scan shows only a notice, because its
        /// counts are empty. A full scan shows a summary, the largest sections and any missing
        /// known sections.
        /// </summary>
        internal Control CreateBody(XmlImportPreviewRequest preview)
        {
            var body = new StackPanel { Spacing = 12, Margin = new Thickness(18) };
            if (!Scan.IsValidXml)
            {
                // Uses a generic message when the scan failed without an error text.
                body.Children.Add(CreateCallout("Invalid XML Structure",
                        Scan.ErrorMessage ?? "The selected file could not be scanned as XML.",
                        "#FEF2F2", "#FECACA", "#991B1B"));
                // The diagnostic is shown in a monospace font so the caret stays lined up under
                // the offending column.
                if (!string.IsNullOrWhiteSpace(Scan.Diagnostic))
                {
                    body.Children.Add(new TextBlock
                    {
                        Text = Scan.Diagnostic,
                        FontFamily = FontFamily.Parse("Menlo,Consolas,Monospace"),
                        FontSize = 11,
                        Foreground = new SolidColorBrush(Color.Parse("#7F1D1D")),
                        TextWrapping = TextWrapping.Wrap,
                    });
                }
            }
            else
            {
                body.Children.Add(CreateCallout(
                        Scan.Partial ? "Large file detected" : "Ready to import",
                        Scan.Partial
                                ? "The file looks like a valid Xero XML backup. Section counts will be populated during streaming import."
                                : $"{Scan.Sections.Count:N0} sections found, {Scan.TotalRecords:N0} total records. Root: <{Scan.RootTag}>.",
                        "#EFF6FF", "#BFDBFE", "#1E3A8A"));
                if (!Scan.Partial)
                {
                    var sectionRows = new StackPanel { Spacing = 4 };
                    // OrderByDescending is a stable sort, so sections with equal counts keep their
                    // document order. Take(12) caps the list, so with 15 sections the summary
                    // still says 15 but the three smallest are not listed.
                    foreach (var section in Scan.Sections.OrderByDescending(section => section.Count).Take(12))
                    {
                        var row = new Grid();
                        // A star column for the name and an auto column for the count push each
                        // count to the right edge.
                        row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
                        row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
                        row.Children.Add(new TextBlock
                        {
                            Text = section.IsKnown ? section.Name : section.Name + "  NEW",
                            FontWeight = FontWeight.SemiBold,
                            Foreground = new SolidColorBrush(Color.Parse("#1F2937")),
                        });
                        var count = new TextBlock
                        {
                            Text = section.Count.ToString("N0"),
                            FontFamily = FontFamily.Parse("Menlo,Consolas,Monospace"),
                            Foreground = new SolidColorBrush(Color.Parse("#475569")),
                            HorizontalAlignment = HorizontalAlignment.Right,
                        };
                        Grid.SetColumn(count, 1);
                        row.Children.Add(count);
                        sectionRows.Children.Add(row);
                    }
                    var sectionsCard = new Border
                    {
                        Background = new SolidColorBrush(Color.Parse("#F8FAFC")),
                        BorderBrush = new SolidColorBrush(Color.Parse("#E2E8F0")),
                        BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(8),
                        Padding = new Thickness(12),
                    };
                    var sectionsStack = new StackPanel { Spacing = 8 };
                    sectionsStack.Children.Add(new TextBlock
                    {
                        Text = "Sections Found",
                        FontSize = 12,
                        FontWeight = FontWeight.Bold,
                        Foreground = new SolidColorBrush(Color.Parse("#64748B")),
                    });
                    sectionsStack.Children.Add(sectionRows);
                    sectionsCard.Child = sectionsStack;
                    body.Children.Add(sectionsCard);
                    // The heading shows the full missing count while the text lists at most 20
                    // names, so 25 missing sections read "(25)" above 20 names.
                    if (Scan.MissingSections.Count > 0)
                    {
                        body.Children.Add(CreateCallout(
                                $"Not found in file ({Scan.MissingSections.Count:N0})",
                                string.Join(", ", Scan.MissingSections.Take(20)),
                                "#FFFBEB", "#FDE68A", "#92400E"));
                    }
                }
            }
            // Wrapped in a scroller for long section lists, and placed in row 1 of the host grid
            // between the header and the footer.
            var scroller = new ScrollViewer { Content = body };
            Grid.SetRow(scroller, 1);
            return scroller;
        }

        /// <summary>
        /// Cancel is always present, but Continue Import is added only for valid XML, so an invalid
        /// file can only be declined.
        /// </summary>
        internal Control CreateFooter()
        {
            var footer = new Border
            {
                BorderBrush = new SolidColorBrush(Color.Parse("#E5E7EB")),
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(18, 12),
            };
            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Spacing = 8,
            };
            actions.Children.Add(CreateButton("Cancel", () => DialogResult = false));
            footer.Child = actions;
            if (Scan.IsValidXml && footer.Child is StackPanel footerActions)
            {
                footerActions.Children.Add(CreateButton("Continue Import", () => DialogResult = true));
            }
            Grid.SetRow(footer, 2);
            return footer;
        }

        /// <summary>
        /// Records the result before closing, so it is in place when ShowDialog returns. Click
        /// handlers attached later, such as those in CreateXmlPreviewButtons, run after this one
        /// and read the result it has just set.
        /// </summary>
        internal Button CreateButton(string text, Action setResult)
        {
            var button = new Button
            {
                Content = text,
                MinWidth = 110,
                Padding = new Thickness(12, 7),
            };
            button.Click += (_, _) =>
            {
                setResult();
                Dialog?.Close();
            };
            return button;
        }
    }
}
