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

    private readonly string _root = Directory.CreateTempSubdirectory("quarevik-vm-").FullName;
    private readonly string? _previousRoot = Environment.GetEnvironmentVariable("GARDEVO_QUAREVIK_APPDATA");

    public ViewModelJobsTests() => Environment.SetEnvironmentVariable("GARDEVO_QUAREVIK_APPDATA", _root);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("GARDEVO_QUAREVIK_APPDATA", _previousRoot);
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task DemoWorkspace_LoadsIntoANewEncryptedWorkspace()
    {
        var viewModel = new MainWindowViewModel();

        await viewModel.LoadDemoWorkspaceCommand.ExecuteAsync(null);

        Assert.True(viewModel.CurrentReportData.TableCount > 0);
        Assert.Equal("QuareVik Demo Workspace", viewModel.WorkspaceName);
        Assert.Single(Directory.GetFiles(Path.Combine(_root, "Workspaces"), "workspace.quarevik.sqlite", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task XmlBackup_IsImported_Reported_Searched_AndExportedAsCsv()
    {
        var exported = new MemoryStream();
        var viewModel = new MainWindowViewModel
        {
            PickXmlFileAsync = _ => Task.FromResult<PickedXmlFile?>(new PickedXmlFile("acme.xml", "/tmp/acme.xml", new MemoryStream(Encoding.UTF8.GetBytes(Backup)))),
            PickCsvDestinationAsync = (_, _) => Task.FromResult<Stream>(exported)
        };

        await viewModel.ImportXmlCommand.ExecuteAsync(null);
        Assert.Equal(1, viewModel.CurrentReportData.Tables["Invoices"].RowCount);

        var customer = Assert.Single(viewModel.SalesReportCustomers);
        Assert.Equal("Kowhai Cafe", customer.ContactName);

        viewModel.GlobalSearchText = "INV-701";
        Assert.NotEmpty(viewModel.GlobalSearchResults);

        viewModel.SelectSectionCommand.Execute(viewModel.Sections.Single(section => section.Name == "Invoices"));
        await viewModel.ExportSelectedTableCsvCommand.ExecuteAsync(null);
        var csv = Encoding.UTF8.GetString(exported.ToArray());
        Assert.Contains("INV-701", csv);
    }
}
