/*
 * Tests drive MainWindowViewModel through its commands, with the picker delegates set the way the
 * window sets them. Each test points GARDEVO_QUAREVIK_APPDATA at a fresh temporary folder, so
 * workspaces, key files and feature flags land there. ImportAsync then feeds an in-memory XML
 * backup through the import command and captures CSV output in a MemoryStream. Because the
 * environment variable is process-wide, the class shares a named collection with ServerStubTests,
 * which stops xUnit from running them in parallel.
 */
using System.Text;
using GardeVo.QuareVik.App.ViewModels;
using GardeVo.QuareVik.Tests.Data;

namespace GardeVo.QuareVik.Tests.App;

/// <summary>
/// The view model's jobs with its picker delegates set the way the window sets them.
/// </summary>
[Collection(nameof(ServerStubTests))]
public sealed class ViewModelJobsTests : IDisposable
{
    /// <summary>
    /// One contact and one ACCREC invoice, INV-701 for Kowhai Cafe; the sales report, search and
    /// CSV assertions in the import test rely on exactly these values.
    /// </summary>
    private const string Backup = """
        <Backup>
          <Contacts><Contact><ContactID>c1</ContactID><Name>Kowhai Cafe</Name></Contact></Contacts>
          <Invoices>
            <Invoice><InvoiceID>i1</InvoiceID><InvoiceNumber>INV-701</InvoiceNumber><Type>ACCREC</Type><Status>AUTHORISED</Status>
              <Contact><ContactID>c1</ContactID><Name>Kowhai Cafe</Name></Contact>
              <Date>2025-03-01</Date><DueDate>2025-03-31</DueDate><SubTotal>100.00</SubTotal><TotalTax>15.00</TotalTax><Total>115.00</Total><AmountDue>115.00</AmountDue></Invoice>
          </Invoices>
        </Backup>
        """;

    // Invoice i1 is paid by p1; p2 is deleted, so the AUTHORISED status filter shows p1 alone.
    private const string PaymentsBackup = """
        <Backup>
          <Invoices>
            <Invoice><InvoiceID>i1</InvoiceID><InvoiceNumber>INV-001</InvoiceNumber><Status>PAID</Status></Invoice>
            <Invoice><InvoiceID>i2</InvoiceID><InvoiceNumber>INV-002</InvoiceNumber><Status>AUTHORISED</Status></Invoice>
          </Invoices>
          <Payments>
            <Payment><PaymentID>p1</PaymentID><InvoiceID>i1</InvoiceID><Status>AUTHORISED</Status><Reference>Kauri deposit</Reference></Payment>
            <Payment><PaymentID>p2</PaymentID><InvoiceID>i2</InvoiceID><Status>DELETED</Status></Payment>
          </Payments>
        </Backup>
        """;

    /// <summary>
    /// xUnit makes a new instance for each test method, so every test gets its own empty folder.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("quarevik-vm-").FullName;
    /// <summary>
    /// The earlier value is kept so Dispose can restore it; if it was null, restoring null removes
    /// the variable again.
    /// </summary>
    private readonly string? _previousRoot = Environment.GetEnvironmentVariable("GARDEVO_QUAREVIK_APPDATA");

    /// <summary>
    /// This is set in the constructor, before any view model exists, so every path the test reads
    /// back under _root is the one the app wrote to.
    /// </summary>
    public ViewModelJobsTests() => Environment.SetEnvironmentVariable("GARDEVO_QUAREVIK_APPDATA", _root);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("GARDEVO_QUAREVIK_APPDATA", _previousRoot);
        // The recursive delete also removes the workspace folders, key files and
        // feature-flags.json that the tests created.
        Directory.Delete(_root, recursive: true);
    }

    /// <summary>
    /// The XML picker always returns the given backup as acme.xml. The CSV picker passes the
    /// suggested file name to exportName and returns exported, or a throwaway stream when none is
    /// given.
    /// </summary>
    private static async Task<MainWindowViewModel> ImportAsync(string backup, MemoryStream? exported = null, Action<string>? exportName = null)
    {
        var viewModel = new MainWindowViewModel
        {
            PickXmlFileAsync = _ => Task.FromResult<PickedXmlFile?>(new PickedXmlFile("acme.xml", "/tmp/acme.xml", new MemoryStream(Encoding.UTF8.GetBytes(backup)))),
            PickCsvDestinationAsync = (name, _) =>
            {
                exportName?.Invoke(name);
                return Task.FromResult<Stream>(exported ?? new MemoryStream());
            }
        };
        // The import runs through the command rather than a direct method, matching what a button
        // click does.
        await viewModel.ImportXmlCommand.ExecuteAsync(null);
        return viewModel;
    }

    [Fact]
    public async Task DemoWorkspace_LoadsIntoANewEncryptedWorkspace()
    {
        var viewModel = new MainWindowViewModel();

        await viewModel.LoadDemoWorkspaceCommand.ExecuteAsync(null);

        Assert.True(viewModel.CurrentReportData.TableCount > 0);
        Assert.Equal("QuareVik Demo Workspace", viewModel.WorkspaceName);
        // Assert.Single checks that exactly one database was created anywhere under Workspaces.
        Assert.Single(Directory.GetFiles(Path.Combine(_root, "Workspaces"), "workspace.quarevik.sqlite", SearchOption.AllDirectories));
        var keyPath = Assert.Single(Directory.GetFiles(Path.Combine(_root, "Workspaces"), "workspace.key", SearchOption.AllDirectories));
        // The mode is checked only off Windows, because WriteOwnerOnlyAsync sets UnixCreateMode
        // only there.
        if (!OperatingSystem.IsWindows()) Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(keyPath));
    }

    [Fact]
    public async Task XmlBackup_IsImported_Reported_Searched_AndExportedAsCsv()
    {
        var exported = new MemoryStream();
        var viewModel = await ImportAsync(Backup, exported);
        // The backup holds one invoice, so the parsed Invoices table has exactly one row.
        Assert.Equal(1, viewModel.CurrentReportData.Tables["Invoices"].RowCount);

        var customer = Assert.Single(viewModel.SalesReportCustomers);
        Assert.Equal("Kowhai Cafe", customer.ContactName);

        viewModel.GlobalSearchText = "INV-701";
        // Setting the search text fills the results straight away, with no command to run.
        Assert.NotEmpty(viewModel.GlobalSearchResults);

        viewModel.SelectSectionCommand.Execute(viewModel.Sections.Single(section => section.Name == "Invoices"));
        await viewModel.ExportSelectedTableCsvCommand.ExecuteAsync(null);
        var csv = Encoding.UTF8.GetString(exported.ToArray());
        Assert.Contains("INV-701", csv);
    }

    [Fact]
    public async Task ContactNames_StayMaskedInTheRecordDetailAndTheAttachmentReportCsv()
    {
        var exported = new MemoryStream();
        var viewModel = await ImportAsync("""
            <Backup>
              <CreditNotes><CreditNote><CreditNoteID>n1</CreditNoteID><CreditNoteNumber>CN-1</CreditNoteNumber><Type>ACCRECCREDIT</Type><Status>AUTHORISED</Status>
                <Contact><ContactID>c1</ContactID><Name>Kowhai Cafe</Name></Contact><Total>20.00</Total><HasAttachments>false</HasAttachments></CreditNote></CreditNotes>
            </Backup>
            """, exported);
        // Personal details start hidden, which the masking checks below depend on.
        Assert.False(viewModel.IsPiiVisible);

        viewModel.SelectSectionCommand.Execute(viewModel.Sections.Single(section => section.Name == "CreditNotes"));
        viewModel.SelectPreviewRowCommand.Execute(viewModel.PreviewRows.Single());
        // The contact name appears as the six-asterisk mask in the record detail subtitle.
        Assert.Equal("******", viewModel.SelectedDesignedRecordDetail!.Subtitle);

        await viewModel.ExportAttachmentReportCsvCommand.ExecuteAsync(null);
        // The masked name must not leak into the attachment report CSV either.
        Assert.DoesNotContain("Kowhai", Encoding.UTF8.GetString(exported.ToArray()));
    }

    [Fact]
    public async Task StoryPrompt_WithHistoryNotesLeftOut_KeepsNoPartOfANoteThatHoldsAColon()
    {
        var viewModel = await ImportAsync("""
            <Backup>
              <Invoices><Invoice><InvoiceID>i1</InvoiceID><InvoiceNumber>INV-1</InvoiceNumber><Date>2025-03-01</Date></Invoice></Invoices>
              <HistoryAndNotes><HistoryAndNote><ParentSection>Invoices</ParentSection><ParentId>i1</ParentId><User>Ann</User>
                <Details>Called Kea: agreed to pay</Details><DateUTC>2025-03-02</DateUTC></HistoryAndNote></HistoryAndNotes>
            </Backup>
            """);
        // History notes are left out of the story by default.
        Assert.False(viewModel.IncludeNarrativeHistoryNotesInStory);

        // The note text contains a colon, and the user name is replaced by "a user"; only the
        // placeholder may appear, so no part of the text on either side of the colon survives.
        Assert.Contains("History note on Invoice INV-1 by a user: (history note present)", viewModel.NarrativeStoryPromptPreview);
        Assert.DoesNotContain("Kea", viewModel.NarrativeStoryPromptPreview);
    }

    [Fact]
    public async Task RelatedRecord_OpenedWithASectionFilterOn_SelectsTheLinkedRow()
    {
        var viewModel = await ImportAsync(PaymentsBackup);
        viewModel.SelectSectionCommand.Execute(viewModel.Sections.Single(section => section.Name == "Payments"));
        // With this filter on, the single preview row is p1.
        viewModel.SelectedTableSectionStatus = "AUTHORISED";
        viewModel.SelectPreviewRowCommand.Execute(viewModel.PreviewRows.Single());

        viewModel.NavigateToRelatedRecordCommand.Execute(viewModel.RelatedRecordLinks.Single(link => link.SectionName == "Invoices"));

        // Navigating resets the filter to All so the linked invoice can be shown; INV-001 is the
        // first invoice, so its SourceIndex is 0.
        Assert.Equal("All", viewModel.SelectedTableSectionStatus);
        Assert.Equal(0, viewModel.PreviewRows.Single(row => row.IsSelected).SourceIndex);
    }

    [Fact]
    public async Task TableExport_AfterASearchResultPopup_WritesTheShownTable()
    {
        string? exportName = null;
        // Only the suggested file name is captured here; the written bytes go to a throwaway
        // stream.
        var viewModel = await ImportAsync(PaymentsBackup, exportName: name => exportName = name);
        viewModel.SelectSectionCommand.Execute(viewModel.Sections.Single(section => section.Name == "Invoices"));
        viewModel.GlobalSearchText = "Kauri";
        viewModel.OpenGlobalSearchResultCommand.Execute(viewModel.GlobalSearchResults.Single(result => result.Section == "Payments"));
        viewModel.CloseSearchResultPopupCommand.Execute(null);

        await viewModel.ExportSelectedTableCsvCommand.ExecuteAsync(null);

        // The export follows the selected Invoices section, not the Payments record opened from
        // the search popup.
        Assert.StartsWith("Invoices_Export_", exportName);
    }

    [Fact]
    public async Task Settings_RunsTheUpdateCheck_AndTheFeedbackStatusFollowsTheFlag()
    {
        // Port 0 lets the operating system pick a free port; after StartAsync, app.Urls holds the
        // bound address.
        var app = UpdateServerStub.UpdateServer.Create(["--port", "0", "--latest-version", "2.0.0", "--minimum-version", "1.5.0"]);
        await app.StartAsync();
        await using var _ = app;
        // The double underscore is the environment-variable form of the UpdateCheck:Endpoint
        // configuration key.
        Environment.SetEnvironmentVariable("UpdateCheck__Endpoint", app.Urls.Single() + "/api/updates/latest");
        try
        {
            var viewModel = new MainWindowViewModel();
            viewModel.ShowFeedbackCommand.Execute(null);
            // Before settings are shown, submitting feedback is reported as disabled.
            Assert.EndsWith("Submitting is disabled until an approved new release reports this version as incompatible.", viewModel.StatusMessage);

            await viewModel.ShowSettingsCommand.ExecuteAsync(null);

            // Showing settings writes the feature flags file under the test folder.
            Assert.True(File.Exists(Path.Combine(_root, "feature-flags.json")));
            viewModel.ShowFeedbackCommand.Execute(null);
            Assert.EndsWith("In development features are available in this secured environment.", viewModel.StatusMessage);
        }
        finally
        {
            // The endpoint is cleared even when an assertion fails, so later tests do not call a
            // stub that has already stopped.
            Environment.SetEnvironmentVariable("UpdateCheck__Endpoint", null);
        }
    }
}
