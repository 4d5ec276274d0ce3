/*
 * Checks BatchXmlImportService, which merges several backup XML snapshots into one ReportData plus
 * a per-record version timeline. It also checks BatchImportSourceResolver, which finds those
 * snapshots in a folder or through a manifest. Each test writes files into a fresh temporary
 * folder and resolves them to BatchImportSourceFile entries. The ImportAsync helper opens those
 * files and hands the service BatchXmlInput factories. The merged data then goes through
 * SalesReportService and TrialBalanceService to show that reports can read it.
 */
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.Core;
using GardeVo.QuareVik.Import;

namespace GardeVo.QuareVik.Tests.Import;

public sealed class BatchXmlImportServiceTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder under the system temp directory, and xUnit builds a
    /// new instance for every test, so tests never share files.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("quarevik-batch-").FullName;

    /// <summary>
    /// The recursive delete also removes the snapshot subfolders and manifests the tests write.
    /// </summary>
    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public async Task BatchFolder_ImportsSnapshotsIntoOneTimelineThatReportsRead()
    {
        // Snapshot 1 is a full backup: one account, two invoices and both lines of journal j1.
        WriteSnapshot("1", "2026-06-01T00:00:00Z", """
            <Backup>
              <Accounts><Account><AccountID>a2</AccountID><Code>200</Code><Name>Sales</Name><Type>REVENUE</Type></Account></Accounts>
              <Invoices>
                <Invoice><InvoiceNumber>INV-1</InvoiceNumber><Type>ACCREC</Type><Status>AUTHORISED</Status><ContactName>Acme</ContactName><Total>1200.00</Total></Invoice>
                <Invoice><InvoiceNumber>INV-2</InvoiceNumber><Type>ACCREC</Type><Status>DRAFT</Status><ContactName>Acme</ContactName><Total>100.00</Total></Invoice>
              </Invoices>
              <JournalLines>
                <JournalLine><JournalID>j1</JournalID><JournalNumber>1</JournalNumber><AccountCode>200</AccountCode><NetAmount>-1200.00</NetAmount></JournalLine>
                <JournalLine><JournalID>j1</JournalID><JournalNumber>1</JournalNumber><AccountCode>090</AccountCode><NetAmount>1200.00</NetAmount></JournalLine>
              </JournalLines>
            </Backup>
            """);
        // An incremental backup: INV-2 is absent and stays as it last stood.
        WriteSnapshot("2", "2026-07-01T00:00:00Z", """
            <Backup>
              <Accounts><Account><AccountID>a2</AccountID><Code>200</Code><Name>Sales</Name><Type>REVENUE</Type></Account></Accounts>
              <Invoices>
                <Invoice><InvoiceNumber>INV-1</InvoiceNumber><Type>ACCREC</Type><Status>PAID</Status><ContactName>Acme</ContactName><Total>1200.00</Total></Invoice>
                <Invoice><InvoiceNumber>INV-3</InvoiceNumber><Type>ACCREC</Type><Status>AUTHORISED</Status><ContactName>Beta</ContactName><Total>50.00</Total></Invoice>
              </Invoices>
            </Backup>
            """);

        // ResolveFolder reads the snapshots/<id> folders that WriteSnapshot lays out.
        var result = await ImportAsync(new BatchImportSourceResolver().ResolveFolder(_folder));

        // Each expected label joins a four-digit position, the capturedAt time with its colons
        // turned to hyphens, and the folder id; for example, position 1, 2026-06-01T00:00:00Z and
        // id "1" give 0001-snapshot-2026-06-01T00-00-00-1.
        string[] labels = ["0001-snapshot-2026-06-01T00-00-00-1", "0002-snapshot-2026-07-01T00-00-00-2"];
        Assert.Equal(labels, result.Snapshots);
        // Each observation carries its label twice, the capture time written with a space instead
        // of T and without the Z, and its zero-based position.
        Assert.Equal(
            [new SnapshotObservation(labels[0], labels[0], "2026-06-01 00:00:00", 0), new SnapshotObservation(labels[1], labels[1], "2026-07-01 00:00:00", 1)],
            result.Observations);
        // The timeline is keyed by table, then by an identifying column and its value joined with
        // a colon, such as InvoiceNumber:INV-1.
        var paid = result.Timeline["Invoices"]["InvoiceNumber:INV-1"];
        Assert.Equal([(labels[0], "new"), (labels[1], "modified")], paid.Select(version => (version.Snapshot, version.ChangeType)));
        // Only Status differs between INV-1's two versions (AUTHORISED, then PAID), so the
        // modified version lists just that field.
        Assert.Equal(["Status"], paid[1].ChangedFields);
        // An unchanged record adds no version.
        Assert.Equal([(labels[0], "new")], result.Timeline["Accounts"]["AccountID:a2"].Select(version => (version.Snapshot, version.ChangeType)));
        Assert.Equal([(labels[1], "new")], result.Timeline["Invoices"]["InvoiceNumber:INV-3"].Select(version => (version.Snapshot, version.ChangeType)));

        // The merged table holds one row per record in its latest state, with four bookkeeping
        // columns before the source columns.
        var invoices = result.Data.Tables["Invoices"];
        Assert.Equal(["_snapshot", "_firstSeen", "_changeType", "_versions", "InvoiceNumber"], invoices.Headers.Take(5));
        // Rows keep first-seen order: INV-1 at its snapshot 2 status, INV-2 carried unchanged from
        // snapshot 1, and INV-3 new in snapshot 2.
        Assert.Equal(["PAID", "DRAFT", "AUTHORISED"], invoices.Rows.Select(row => row["Status"]));
        // INV-1's row names snapshot 2 as its latest and snapshot 1 as where it was first seen,
        // and it gives its version count as the string "2".
        Assert.Equal((labels[1], labels[0], "modified", "2"), (invoices.Rows[0]["_snapshot"], invoices.Rows[0]["_firstSeen"], invoices.Rows[0]["_changeType"], invoices.Rows[0]["_versions"]));
        // 1350 is 1200 for INV-1 plus 100 for the DRAFT INV-2 plus 50 for INV-3, so the
        // carried-forward draft counts as a sale.
        Assert.Equal(1350m, new SalesReportService().Build(result.Data).Totals.TotalSales);
        // Two lines of one journal share their JournalID and both survive.
        Assert.Equal(new TrialBalanceTotals(2, 1200m, 1200m, 0m, true), new TrialBalanceService().Build(result.Data).Totals);
    }

    [Fact]
    public async Task ManifestNamingAMissingSnapshot_ImportsTheOthersOrStopsForTheStrictFormat()
    {
        // a.xml sits at the folder root with no metadata file, so its capture time can only come
        // from the manifest.
        File.WriteAllText(Path.Combine(_folder, "a.xml"), "<Backup><Accounts><Account><Code>090</Code></Account></Accounts></Backup>");
        var manifest = Path.Combine(_folder, "manifest.json");
        // This manifest has no formatVersion; it points snapshot b at a file that does not exist
        // and gives b no capturedAt.
        File.WriteAllText(manifest, """{"snapshots":[{"id":"a","xmlPath":"a.xml","capturedAt":"2026-06-01"},{"id":"b","xmlPath":"gone.xml"}]}""");

        var result = await ImportAsync(new BatchImportSourceResolver().ResolveManifest(manifest));

        // Snapshot b is skipped, a keeps position 0001, and its date-only capturedAt becomes
        // T00-00-00 in the label.
        Assert.Equal(["0001-snapshot-2026-06-01T00-00-00-a"], result.Snapshots);
        Assert.Equal("090", result.Data.Tables["Accounts"].Rows.Single()["Code"]);

        // With formatVersion present, the file listed for library b does not exist, and resolving
        // throws before any import starts.
        File.WriteAllText(manifest, """{"formatVersion":"nz-v3.0-core-xml-1.0","backupLibraries":[{"backupLibraryId":"b"}],"files":[{"path":"snapshots/b/backup.xml"}]}""");
        var error = Assert.Throws<InvalidDataException>(() => new BatchImportSourceResolver().ResolveManifest(manifest));
        Assert.Contains("missing declared snapshot b", error.Message);
    }

    [Fact]
    public async Task MalformedSnapshot_StopsTheBatchNamingTheFile()
    {
        // Only the second input is malformed; the first one is complete.
        using var good = Stream("<Backup><Accounts><Account><Code>090</Code></Account></Accounts></Backup>");
        using var bad = Stream("<Backup><Accounts><Account></Accounts>");

        var error = await Assert.ThrowsAsync<InvalidDataException>(() => new BatchXmlImportService().ImportAsync(
            [new BatchXmlInput("1.xml", () => good), new BatchXmlInput("2.xml", () => bad)]));

        // The exception message begins with the display name of the input that failed.
        Assert.StartsWith("2.xml", error.Message);
    }

    /// <summary>
    /// Writes snapshots/&lt;id&gt;/backupset.xml next to a metadata.json that holds capturedAt,
    /// which is the layout ResolveFolder reads.
    /// </summary>
    private void WriteSnapshot(string id, string capturedAt, string xml)
    {
        var folder = Directory.CreateDirectory(Path.Combine(_folder, "snapshots", id)).FullName;
        File.WriteAllText(Path.Combine(folder, "backupset.xml"), xml);
        // The $$ prefix keeps single braces as literal JSON, so only {{capturedAt}} is
        // interpolated.
        File.WriteAllText(Path.Combine(folder, "metadata.json"), $$"""{"capturedAt":"{{capturedAt}}"}""");
    }

    /// <summary>
    /// Opens every resolved file up front and hands the service factories that return those open
    /// streams; this helper, not the service, closes them.
    /// </summary>
    private static async Task<BatchImportResult> ImportAsync(IReadOnlyList<BatchImportSourceFile> files)
    {
        var streams = files.Select(file => File.OpenRead(file.Path)).ToList();
        try
        {
            // The indexed Select pairs each input with the stream opened for the same file.
            return await new BatchXmlImportService().ImportAsync(
                files.Select((file, index) => new BatchXmlInput(file.DisplayName, () => streams[index])).ToList());
        }
        finally
        {
            // Running in finally closes the streams even when the import throws, before Dispose
            // deletes the folder.
            streams.ForEach(stream => stream.Dispose());
        }
    }

    /// <summary>
    /// Encoding.UTF8.GetBytes emits no byte order mark, so the stream starts directly with the XML.
    /// </summary>
    private static MemoryStream Stream(string text) => new(System.Text.Encoding.UTF8.GetBytes(text));
}
