/*
 * Groups the rows of a report's tables into transaction chains, summarizes them, and filters them
 * for display. Each chain is rooted at one record and carries its linked records (quotes, purchase
 * orders, payments, credit notes, accounts, journals) as nodes. Build calls Detect, which reads
 * every section, builds lookup maps and then walks the sections in a fixed order: invoices first,
 * then bank transactions, manual journals, unmatched purchase orders and quotes, leftover credit
 * notes and payments, and finally the standalone sections. A shared set of "Section:id" keys
 * records which rows are already nodes, so the credit note, payment and standalone passes skip
 * rows that earlier passes claimed. Each chain then gets a status and a list of missing links, and
 * Build applies the view mode, status, type and text filters before sorting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using GardeVo.QuareVik.Core;

namespace GardeVo.QuareVik.App.Services;

public sealed class TransactionTrailService
{
    /// <summary>
    /// Every chain Detect builds has one of these three statuses, and Build reports one count per
    /// entry.
    /// </summary>
    public static readonly IReadOnlyList<string> Statuses = ["complete", "partial", "orphaned"];
    /// <summary>
    /// The business view collapses any chain type outside sales, purchases and bank into "other",
    /// so manual journal chains are counted as "other" here.
    /// </summary>
    public static readonly IReadOnlyList<string> BusinessTypes = ["sales", "purchases", "bank", "other"];
    /// <summary>
    /// The accounting view keeps each chain's own type, and these are the five type values that
    /// Detect and ClassifyChain assign.
    /// </summary>
    public static readonly IReadOnlyList<string> AccountingTypes = ["sales", "purchases", "bank", "manual", "other"];
    /// <summary>
    /// In any view other than "accounting", ApplyViewMode drops nodes from these sections, together
    /// with missing links flagged as accounting-only.
    /// </summary>
    private static readonly HashSet<string> AccountingOnlySections = new(StringComparer.Ordinal)
    {
        "Journals",
        "Accounts",
    };

    public TransactionTrailReport Build(
        ReportData reportData,
        string searchText,
        IReadOnlySet<string> selectedStatuses,
        IReadOnlySet<string> selectedTypes,
        string viewMode = "business")
    {
        ArgumentNullException.ThrowIfNull(reportData);

        // Detect runs in full on every call. The status and type counts below are taken over all
        // detected chains, not the filtered ones, so they describe the whole report whatever
        // filters are selected.
        var allChains = Detect(reportData);
        var statusCounts = Statuses.ToDictionary(
            status => status,
            status => allChains.Count(chain => string.Equals(chain.Status, status, StringComparison.Ordinal)),
            StringComparer.Ordinal);
        // Only the exact string "accounting" selects the accounting type list. Any other value,
        // including an unknown one, falls back to the business list, the same rule
        // TypesForViewMode uses.
        var viewTypes = string.Equals(viewMode, "accounting", StringComparison.Ordinal)
            ? AccountingTypes
            : BusinessTypes;
        // Types are counted through EffectiveType. In business view a chain of type "manual"
        // therefore adds to "other" rather than to a missing "manual" key.
        var typeCounts = viewTypes.ToDictionary(
            type => type,
            type => allChains.Count(chain => string.Equals(EffectiveType(chain, viewMode), type, StringComparison.Ordinal)),
            StringComparer.Ordinal);

        // The view mode is applied before the filters. In business view the type and text filters
        // therefore see chains with journal and account nodes already removed, so searching a
        // journal label finds nothing there.
        IEnumerable<TransactionChain> filtered = allChains.AsEnumerable().Select(chain => ApplyViewMode(chain, viewMode));

        // An empty selection means no status filter at all, not "match nothing". The type filter
        // below follows the same rule.
        if (selectedStatuses.Count > 0)
        {
            filtered = filtered.Where(chain => selectedStatuses.Contains(chain.Status));
        }

        if (selectedTypes.Count > 0)
        {
            filtered = filtered.Where(chain => selectedTypes.Contains(EffectiveType(chain, viewMode)));
        }

        // The query is trimmed, and a blank or whitespace-only query skips text filtering
        // entirely. Matching is a case-insensitive substring test.
        var query = searchText.Trim();
        if (!string.IsNullOrWhiteSpace(query))
        {
            filtered = filtered.Where(chain => Matches(chain, query));
        }

        // Filtered chains are ordered by their earliest non-blank node date, compared as ordinal
        // strings, so the order is chronological only when dates share a lexically sortable
        // format. OrderBy is stable, so ties keep Detect's order: status first, then newest date
        // first.
        var chains = filtered
            .OrderBy(EarliestDate, StringComparer.Ordinal)
            .ToList();

        // The total and per-status figures come from allChains rather than the filtered list.
        // Every chain amount is already non-negative, and manual journal chains contribute zero to
        // the sum.
        return new TransactionTrailReport(
            chains,
            allChains.Count,
            allChains.Count(chain => chain.Status == "complete"),
            allChains.Count(chain => chain.Status == "partial"),
            allChains.Count(chain => chain.Status == "orphaned"),
            allChains.Sum(chain => chain.TotalAmount),
            statusCounts,
            typeCounts);
    }

    /// <summary>
    /// Exactly "accounting" returns the accounting list. Anything else, including null, returns the
    /// business list.
    /// </summary>
    public static IReadOnlyList<string> TypesForViewMode(string viewMode)
    {
        return string.Equals(viewMode, "accounting", StringComparison.Ordinal)
            ? AccountingTypes
            : BusinessTypes;
    }

    /// <summary>
    /// Only the exact mode "business" collapses types; every other mode returns ChainType
    /// unchanged. For example, a "manual" chain gives "other" in business mode and "manual" in
    /// accounting mode.
    /// </summary>
    public static string EffectiveType(TransactionChain chain, string viewMode)
    {
        if (!string.Equals(viewMode, "business", StringComparison.Ordinal))
        {
            return chain.ChainType;
        }

        return chain.ChainType switch
        {
            "sales" => "sales",
            "purchases" => "purchases",
            "bank" => "bank",
            _ => "other",
        };
    }

    /// <summary>
    /// In accounting mode the same chain instance is returned. Otherwise `with` makes a copy whose
    /// classification type is replaced by its effective type, keeping DetailedType, and whose nodes
    /// and missing links lose accounting-only entries. Sales, purchases, bank and other all map to
    /// themselves, so calling EffectiveType again on the copy gives the same result.
    /// </summary>
    private static TransactionChain ApplyViewMode(TransactionChain chain, string viewMode)
    {
        if (string.Equals(viewMode, "accounting", StringComparison.Ordinal))
        {
            return chain;
        }

        return chain with
        {
            Classification = new TransactionChainClassification(EffectiveType(chain, viewMode), chain.DetailedType),
            Nodes = chain.Nodes.Where(node => !AccountingOnlySections.Contains(node.Section)).ToList(),
            Missing = chain.Missing.Where(link => !link.AccountingOnly).ToList(),
        };
    }

    private static IReadOnlyList<TransactionChain> Detect(ReportData reportData)
    {
        // A section absent from reportData.Tables yields an empty list, so the matching pass below
        // does nothing for it.
        var invoices = ReadRows(reportData, "Invoices");
        var payments = ReadRows(reportData, "Payments");
        var creditNotes = ReadRows(reportData, "CreditNotes");
        var journals = ReadRows(reportData, "Journals");
        var bankTransactions = ReadRows(reportData, "BankTransactions");
        var contacts = ReadRows(reportData, "Contacts");
        var manualJournals = ReadRows(reportData, "ManualJournals");
        var accounts = ReadRows(reportData, "Accounts");
        var quotes = ReadRows(reportData, "Quotes");
        var purchaseOrders = ReadRows(reportData, "PurchaseOrders");
        var receipts = ReadRows(reportData, "Receipts");
        var overpayments = ReadRows(reportData, "Overpayments");
        var prepayments = ReadRows(reportData, "Prepayments");
        var expenseClaims = ReadRows(reportData, "ExpenseClaims");
        var bankTransfers = ReadRows(reportData, "BankTransfers");
        var batchPayments = ReadRows(reportData, "BatchPayments");
        var repeatingInvoices = ReadRows(reportData, "RepeatingInvoices");
        var linkedTransactions = ReadRows(reportData, "LinkedTransactions");

        // Maps contact id to display name, preferring Name and falling back to LastName. Contacts
        // lacking either an id or a name are left out, so ResolveContactName then uses the row's
        // own ContactName column. A duplicate contact id makes ToDictionary throw.
        var contactMap = contacts
            .Select(row => new
            {
                Id = RecordId(row.Row),
                Name = FirstNonEmpty(FirstValue(row.Row, "Name"), FirstValue(row.Row, "LastName")),
            })
            .Where(item => !string.IsNullOrWhiteSpace(item.Id) && !string.IsNullOrWhiteSpace(item.Name))
            .ToDictionary(item => item.Id, item => item.Name, StringComparer.Ordinal);
        // Account rows are keyed by RecordId so payments, bank transactions and standalone rows
        // can attach their account as a node. Duplicate account ids make ToDictionary throw.
        var accountMap = accounts
            .Select(row => new { Id = RecordId(row.Row), Row = row })
            .Where(item => !string.IsNullOrWhiteSpace(item.Id))
            .ToDictionary(item => item.Id, item => item.Row, StringComparer.Ordinal);
        // Payments are grouped by the invoice id they carry, in input order within each group. A
        // payment without an invoice id gets no group here and can only appear through the
        // standalone payment pass.
        var paymentsByInvoice = payments
            .Select(row => new { InvoiceId = FirstValue(row.Row, "InvoiceId", "InvoiceID"), Row = row })
            .Where(item => !string.IsNullOrWhiteSpace(item.InvoiceId))
            .GroupBy(item => item.InvoiceId, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.Select(item => item.Row).ToList(), StringComparer.Ordinal);
        // Journals are grouped by SourceId. Any record whose id equals that value picks up these
        // journal rows as nodes.
        var journalsBySource = journals
            .Select(row => new { SourceId = FirstValue(row.Row, "SourceId", "SourceID"), Row = row })
            .Where(item => !string.IsNullOrWhiteSpace(item.SourceId))
            .GroupBy(item => item.SourceId, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.Select(item => item.Row).ToList(), StringComparer.Ordinal);
        // Credit notes are keyed by id so that allocations found below can be resolved back to
        // their rows. Duplicate ids make ToDictionary throw.
        var creditNotesById = creditNotes
            .Select(row => new { Id = RecordId(row.Row), Row = row })
            .Where(item => !string.IsNullOrWhiteSpace(item.Id))
            .ToDictionary(item => item.Id, item => item.Row, StringComparer.Ordinal);
        // Keyed by invoice id. Each value is the set of credit note ids whose allocations name
        // that invoice.
        var invoiceIdsByCreditNote = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);

        foreach (var creditNoteRow in creditNotes)
        {
            var creditNoteId = RecordId(creditNoteRow.Row);
            if (string.IsNullOrWhiteSpace(creditNoteId))
            {
                continue;
            }

            // Allocation invoice ids come from the credit note's JSON allocation column. Because
            // the value is a HashSet, a credit note allocated twice to the same invoice is still
            // listed once.
            foreach (var invoiceId in ParseInvoiceAllocations(FirstValue(creditNoteRow.Row, "Allocations", "CreditNoteAllocations")))
            {
                if (!invoiceIdsByCreditNote.TryGetValue(invoiceId, out var ids))
                {
                    ids = new HashSet<string>(StringComparer.Ordinal);
                    invoiceIdsByCreditNote.Add(invoiceId, ids);
                }

                ids.Add(creditNoteId);
            }
        }

        // usedQuoteIds and usedPurchaseOrderIds let each quote or purchase order match at most one
        // invoice and keep a matched one from getting its own chain later. usedNodeKeys holds
        // "Section:id" for every node added with a non-blank id.
        var chains = new List<TransactionChain>();
        var usedQuoteIds = new HashSet<string>(StringComparer.Ordinal);
        var usedPurchaseOrderIds = new HashSet<string>(StringComparer.Ordinal);
        var usedNodeKeys = new HashSet<string>(StringComparer.Ordinal);

        // Invoices are processed first, so the payments, credit notes and journals they reach are
        // claimed before the later passes check usedNodeKeys.
        foreach (var invoiceRow in invoices)
        {
            var invoiceId = RecordId(invoiceRow.Row);
            if (string.IsNullOrWhiteSpace(invoiceId))
            {
                continue;
            }

            // The section prefix keeps chain ids from different root sections apart even when two
            // records share an id.
            var chainId = "inv-" + invoiceId;
            var nodes = new List<TransactionChainNode>();
            var contactId = ContactId(invoiceRow.Row);
            var contactName = ResolveContactName(invoiceRow.Row, contactMap);

            // Only receivable invoices (Type "ACCREC") look for a quote, and only payable ones
            // ("ACCPAY") look for a purchase order. The matched document is added before the
            // invoice node, so it comes first in node order.
            if (FirstValue(invoiceRow.Row, "Type") == "ACCREC")
            {
                var quote = MatchQuoteToInvoice(quotes, invoiceRow.Row, contactId, usedQuoteIds);
                if (quote is not null)
                {
                    var quoteId = RecordId(quote.Row);
                    AddNode(chainId, quote, "Quotes", nodes, usedNodeKeys);
                    usedQuoteIds.Add(quoteId);
                }
            }

            if (FirstValue(invoiceRow.Row, "Type") == "ACCPAY")
            {
                var purchaseOrder = MatchPurchaseOrderToInvoice(purchaseOrders, invoiceRow.Row, contactId, usedPurchaseOrderIds);
                if (purchaseOrder is not null)
                {
                    // A purchase order's id falls back to its PurchaseOrderId column because
                    // RecordId does not list that column. The same expression is used by
                    // MatchPurchaseOrderToInvoice and the purchase order pass, so all three agree
                    // on the key.
                    var purchaseOrderId = FirstNonEmpty(
                        RecordId(purchaseOrder.Row),
                        FirstValue(purchaseOrder.Row, "PurchaseOrderId", "PurchaseOrderID"));
                    AddNode(chainId, purchaseOrder, "PurchaseOrders", nodes, usedNodeKeys);
                    usedPurchaseOrderIds.Add(purchaseOrderId);
                }
            }

            AddNode(chainId, invoiceRow, "Invoices", nodes, usedNodeKeys);

            // Each linked payment brings along its account and its own journals. AddNode does not
            // check usedNodeKeys, so an account shared by many payments appears as a node in each
            // of those chains.
            var matchedPayments = paymentsByInvoice.TryGetValue(invoiceId, out var paymentRows)
                ? paymentRows
                : [];
            foreach (var paymentRow in matchedPayments)
            {
                AddNode(chainId, paymentRow, "Payments", nodes, usedNodeKeys);
                AddAccountNode(chainId, FirstValue(paymentRow.Row, "AccountId", "AccountID"), accountMap, nodes, usedNodeKeys);
                AddJournals(chainId, RecordId(paymentRow.Row), journalsBySource, nodes, usedNodeKeys);
            }

            // Allocated credit note ids with no row in creditNotesById are skipped silently.
            var allocatedCreditNotes = invoiceIdsByCreditNote.TryGetValue(invoiceId, out var creditNoteIds)
                ? creditNoteIds
                : [];
            foreach (var creditNoteId in allocatedCreditNotes)
            {
                if (creditNotesById.TryGetValue(creditNoteId, out var creditNoteRow))
                {
                    AddNode(chainId, creditNoteRow, "CreditNotes", nodes, usedNodeKeys);
                    AddJournals(chainId, creditNoteId, journalsBySource, nodes, usedNodeKeys);
                }
            }

            // The invoice's own journals are added last, after those of its payments and credit
            // notes.
            AddJournals(chainId, invoiceId, journalsBySource, nodes, usedNodeKeys);

            // An AmountDue that is blank or unparseable reads as 0, so a linked invoice with no
            // AmountDue value becomes "complete".
            var status = InvoiceStatus(
                FirstValue(invoiceRow.Row, "Status"),
                ParseDecimal(FirstValue(invoiceRow.Row, "AmountDue")),
                matchedPayments.Count > 0,
                allocatedCreditNotes.Count > 0);

            // The chain amount is the absolute Total, falling back to AmountPaid when Total is
            // blank, and the currency defaults to "AUD". Missing starts empty because it depends
            // on the finished chain.
            var chain = new TransactionChain(
                chainId,
                "Invoices",
                NodeLabel("Invoices", invoiceRow.Row),
                contactName,
                contactId,
                nodes,
                Math.Abs(ParseDecimal(FirstNonEmpty(FirstValue(invoiceRow.Row, "Total"), FirstValue(invoiceRow.Row, "AmountPaid")))),
                FirstNonEmpty(FirstValue(invoiceRow.Row, "CurrencyCode"), "AUD"),
                status,
                FirstValue(invoiceRow.Row, "Date"),
                ClassifyChain("Invoices", invoiceRow.Row),
                Array.Empty<TransactionMissingLink>());
            // ComputeMissingLinks reads the chain's status, nodes, root section and type, so it
            // can only run once the chain is built. `with` then produces the final record.
            chains.Add(chain with { Missing = ComputeMissingLinks(chain) });
        }

        // Bank transactions link only to their account and journals. Their status is "complete"
        // exactly when some journal names the transaction as its source.
        foreach (var bankTransactionRow in bankTransactions)
        {
            var bankTransactionId = RecordId(bankTransactionRow.Row);
            if (string.IsNullOrWhiteSpace(bankTransactionId))
            {
                continue;
            }

            var chainId = "bt-" + bankTransactionId;
            var nodes = new List<TransactionChainNode>();
            AddNode(chainId, bankTransactionRow, "BankTransactions", nodes, usedNodeKeys);
            AddAccountNode(chainId, FirstValue(bankTransactionRow.Row, "BankAccountId", "BankAccountID"), accountMap, nodes, usedNodeKeys);
            AddJournals(chainId, bankTransactionId, journalsBySource, nodes, usedNodeKeys);

            var chain = new TransactionChain(
                chainId,
                "BankTransactions",
                NodeLabel("BankTransactions", bankTransactionRow.Row),
                ResolveContactName(bankTransactionRow.Row, contactMap),
                ContactId(bankTransactionRow.Row),
                nodes,
                Math.Abs(ParseDecimal(FirstNonEmpty(FirstValue(bankTransactionRow.Row, "Total"), FirstValue(bankTransactionRow.Row, "SubTotal")))),
                FirstNonEmpty(FirstValue(bankTransactionRow.Row, "CurrencyCode"), "AUD"),
                journalsBySource.ContainsKey(bankTransactionId) ? "complete" : "orphaned",
                FirstValue(bankTransactionRow.Row, "Date"),
                new TransactionChainClassification("bank", ""),
                Array.Empty<TransactionMissingLink>());
            chains.Add(chain with { Missing = ComputeMissingLinks(chain) });
        }

        // Manual journal chains carry no contact, a zero amount and a fixed "AUD" currency, so
        // they add nothing to Build's total.
        foreach (var manualJournalRow in manualJournals)
        {
            var manualJournalId = RecordId(manualJournalRow.Row);
            if (string.IsNullOrWhiteSpace(manualJournalId))
            {
                continue;
            }

            var chainId = "mj-" + manualJournalId;
            var nodes = new List<TransactionChainNode>();
            AddNode(chainId, manualJournalRow, "ManualJournals", nodes, usedNodeKeys);
            AddJournals(chainId, manualJournalId, journalsBySource, nodes, usedNodeKeys);

            var chain = new TransactionChain(
                chainId,
                "ManualJournals",
                NodeLabel("ManualJournals", manualJournalRow.Row),
                "",
                "",
                nodes,
                0m,
                "AUD",
                journalsBySource.ContainsKey(manualJournalId) ? "complete" : "orphaned",
                FirstValue(manualJournalRow.Row, "Date"),
                new TransactionChainClassification("manual", ""),
                Array.Empty<TransactionMissingLink>());
            chains.Add(chain with { Missing = ComputeMissingLinks(chain) });
        }

        // Only purchase orders not matched to a bill get their own chain. Such a chain holds just
        // the order node, and a "BILLED" status alone makes it complete.
        foreach (var purchaseOrderRow in purchaseOrders)
        {
            var purchaseOrderId = FirstNonEmpty(RecordId(purchaseOrderRow.Row), FirstValue(purchaseOrderRow.Row, "PurchaseOrderId", "PurchaseOrderID"));
            if (string.IsNullOrWhiteSpace(purchaseOrderId) || usedPurchaseOrderIds.Contains(purchaseOrderId))
            {
                continue;
            }

            var chainId = "po-" + purchaseOrderId;
            var nodes = new List<TransactionChainNode>();
            AddNode(chainId, purchaseOrderRow, "PurchaseOrders", nodes, usedNodeKeys);
            var status = FirstValue(purchaseOrderRow.Row, "Status") == "BILLED" ? "complete" : "orphaned";
            var chain = new TransactionChain(
                chainId,
                "PurchaseOrders",
                NodeLabel("PurchaseOrders", purchaseOrderRow.Row),
                ResolveContactName(purchaseOrderRow.Row, contactMap),
                ContactId(purchaseOrderRow.Row),
                nodes,
                Math.Abs(ParseDecimal(FirstValue(purchaseOrderRow.Row, "Total"))),
                FirstNonEmpty(FirstValue(purchaseOrderRow.Row, "CurrencyCode"), "AUD"),
                status,
                FirstValue(purchaseOrderRow.Row, "Date"),
                new TransactionChainClassification("purchases", ""),
                Array.Empty<TransactionMissingLink>());
            chains.Add(chain with { Missing = ComputeMissingLinks(chain) });
        }

        // Unmatched quotes are complete when their status is "ACCEPTED" or "INVOICED", even though
        // no invoice is linked in the data.
        foreach (var quoteRow in quotes)
        {
            var quoteId = RecordId(quoteRow.Row);
            if (string.IsNullOrWhiteSpace(quoteId) || usedQuoteIds.Contains(quoteId))
            {
                continue;
            }

            var chainId = "q-" + quoteId;
            var nodes = new List<TransactionChainNode>();
            AddNode(chainId, quoteRow, "Quotes", nodes, usedNodeKeys);
            var status = FirstValue(quoteRow.Row, "Status") is "ACCEPTED" or "INVOICED" ? "complete" : "orphaned";
            var chain = new TransactionChain(
                chainId,
                "Quotes",
                NodeLabel("Quotes", quoteRow.Row),
                ResolveContactName(quoteRow.Row, contactMap),
                ContactId(quoteRow.Row),
                nodes,
                Math.Abs(ParseDecimal(FirstValue(quoteRow.Row, "Total"))),
                FirstNonEmpty(FirstValue(quoteRow.Row, "CurrencyCode"), "AUD"),
                status,
                FirstValue(quoteRow.Row, "Date"),
                new TransactionChainClassification("sales", ""),
                Array.Empty<TransactionMissingLink>());
            chains.Add(chain with { Missing = ComputeMissingLinks(chain) });
        }

        foreach (var creditNoteRow in creditNotes)
        {
            var creditNoteId = RecordId(creditNoteRow.Row);
            // Credit notes already placed in an invoice chain are skipped. The key must match the
            // section + ":" + id format AddNode records, and any remaining credit note chain is
            // always "orphaned".
            if (string.IsNullOrWhiteSpace(creditNoteId) || usedNodeKeys.Contains("CreditNotes:" + creditNoteId))
            {
                continue;
            }

            var chainId = "cn-" + creditNoteId;
            var nodes = new List<TransactionChainNode>();
            AddNode(chainId, creditNoteRow, "CreditNotes", nodes, usedNodeKeys);
            AddJournals(chainId, creditNoteId, journalsBySource, nodes, usedNodeKeys);
            var chain = new TransactionChain(
                chainId,
                "CreditNotes",
                NodeLabel("CreditNotes", creditNoteRow.Row),
                ResolveContactName(creditNoteRow.Row, contactMap),
                ContactId(creditNoteRow.Row),
                nodes,
                Math.Abs(ParseDecimal(FirstValue(creditNoteRow.Row, "Total"))),
                FirstNonEmpty(FirstValue(creditNoteRow.Row, "CurrencyCode"), "AUD"),
                "orphaned",
                FirstValue(creditNoteRow.Row, "Date"),
                ClassifyChain("CreditNotes", creditNoteRow.Row),
                Array.Empty<TransactionMissingLink>());
            chains.Add(chain with { Missing = ComputeMissingLinks(chain) });
        }

        foreach (var paymentRow in payments)
        {
            var paymentId = RecordId(paymentRow.Row);
            // Payments claimed by an invoice chain are skipped. A leftover payment reaches at most
            // "partial", since it has no invoice, and only when journals name it as their source.
            if (string.IsNullOrWhiteSpace(paymentId) || usedNodeKeys.Contains("Payments:" + paymentId))
            {
                continue;
            }

            var chainId = "pay-" + paymentId;
            var nodes = new List<TransactionChainNode>();
            AddNode(chainId, paymentRow, "Payments", nodes, usedNodeKeys);
            AddAccountNode(chainId, FirstValue(paymentRow.Row, "AccountId", "AccountID"), accountMap, nodes, usedNodeKeys);
            AddJournals(chainId, paymentId, journalsBySource, nodes, usedNodeKeys);
            var chain = new TransactionChain(
                chainId,
                "Payments",
                NodeLabel("Payments", paymentRow.Row),
                "",
                "",
                nodes,
                Math.Abs(ParseDecimal(FirstValue(paymentRow.Row, "Amount"))),
                FirstNonEmpty(FirstValue(paymentRow.Row, "CurrencyCode"), "AUD"),
                journalsBySource.ContainsKey(paymentId) ? "partial" : "orphaned",
                FirstValue(paymentRow.Row, "Date"),
                ClassifyChain("Payments", paymentRow.Row),
                Array.Empty<TransactionMissingLink>());
            chains.Add(chain with { Missing = ComputeMissingLinks(chain) });
        }

        // Standalone sections run last and in this order. Each skips only rows whose own
        // "Section:id" key is already used, and the first argument becomes the chain id prefix.
        AddStandaloneChains("receipt", "Receipts", receipts, contactMap, accountMap, journalsBySource, chains, usedNodeKeys);
        AddStandaloneChains("overpayment", "Overpayments", overpayments, contactMap, accountMap, journalsBySource, chains, usedNodeKeys);
        AddStandaloneChains("prepayment", "Prepayments", prepayments, contactMap, accountMap, journalsBySource, chains, usedNodeKeys);
        AddStandaloneChains("expense", "ExpenseClaims", expenseClaims, contactMap, accountMap, journalsBySource, chains, usedNodeKeys);
        AddStandaloneChains("transfer", "BankTransfers", bankTransfers, contactMap, accountMap, journalsBySource, chains, usedNodeKeys);
        AddStandaloneChains("batch", "BatchPayments", batchPayments, contactMap, accountMap, journalsBySource, chains, usedNodeKeys);
        AddStandaloneChains("repeat", "RepeatingInvoices", repeatingInvoices, contactMap, accountMap, journalsBySource, chains, usedNodeKeys);
        AddStandaloneChains("linked", "LinkedTransactions", linkedTransactions, contactMap, accountMap, journalsBySource, chains, usedNodeKeys);

        // Detect's order puts orphaned chains first, then partial, then complete, with the newest
        // date first inside each status. Build re-sorts by earliest node date, so this order
        // survives there only as the tie-break.
        return chains
            .OrderBy(chain => StatusOrder(chain.Status))
            .ThenByDescending(chain => chain.Date, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Builds one chain per unclaimed row of a section that has no cross-record matching. Each
    /// chain holds the row, its account if found, and its journals. The status comes from
    /// StandaloneStatus, and the date falls back to UpdatedDateUTC.
    /// </summary>
    private static void AddStandaloneChains(
        string prefix,
        string section,
        IReadOnlyList<IndexedRow> rows,
        IReadOnlyDictionary<string, string> contactMap,
        IReadOnlyDictionary<string, IndexedRow> accountMap,
        IReadOnlyDictionary<string, List<IndexedRow>> journalsBySource,
        List<TransactionChain> chains,
        HashSet<string> usedNodeKeys)
    {
        foreach (var row in rows)
        {
            var id = RecordId(row.Row);
            if (string.IsNullOrWhiteSpace(id) || usedNodeKeys.Contains(section + ":" + id))
            {
                continue;
            }

            var chainId = prefix + "-" + id;
            var nodes = new List<TransactionChainNode>();
            AddNode(chainId, row, section, nodes, usedNodeKeys);
            // FirstValue stops at the first column present even when that column is blank. A row
            // with an empty AccountId column and a filled BankAccountId column therefore gets no
            // account node.
            AddAccountNode(chainId, FirstValue(row.Row, "AccountId", "AccountID", "BankAccountId", "BankAccountID", "FromBankAccountID", "ToBankAccountID"), accountMap, nodes, usedNodeKeys);
            AddJournals(chainId, id, journalsBySource, nodes, usedNodeKeys);

            var chain = new TransactionChain(
                chainId,
                section,
                NodeLabel(section, row.Row),
                ResolveContactName(row.Row, contactMap),
                ContactId(row.Row),
                nodes,
                RowAmount(row.Row),
                FirstNonEmpty(FirstValue(row.Row, "CurrencyCode"), "AUD"),
                StandaloneStatus(section, row.Row, journalsBySource.ContainsKey(id)),
                FirstNonEmpty(FirstValue(row.Row, "Date"), FirstValue(row.Row, "UpdatedDateUTC")),
                ClassifyChain(section, row.Row),
                Array.Empty<TransactionMissingLink>());
            chains.Add(chain with { Missing = ComputeMissingLinks(chain) });
        }
    }

    /// <summary>
    /// Always appends the node and records its "Section:id" key when the id is non-blank. It never
    /// checks the key first, so passes that must avoid duplicates test usedNodeKeys before calling
    /// it. The id fallback through JournalNumber and PurchaseOrderId matches MakeNode's.
    /// </summary>
    private static void AddNode(
        string chainId,
        IndexedRow row,
        string section,
        List<TransactionChainNode> nodes,
        HashSet<string> usedNodeKeys)
    {
        var id = FirstNonEmpty(RecordId(row.Row), FirstValue(row.Row, "JournalNumber"), FirstValue(row.Row, "PurchaseOrderId", "PurchaseOrderID"));
        var nodeKey = section + ":" + id;
        if (!string.IsNullOrWhiteSpace(id))
        {
            usedNodeKeys.Add(nodeKey);
        }

        nodes.Add(MakeNode(section, row));
    }

    private static void AddJournals(
        string chainId,
        string sourceId,
        IReadOnlyDictionary<string, List<IndexedRow>> journalsBySource,
        List<TransactionChainNode> nodes,
        HashSet<string> usedNodeKeys)
    {
        // A blank source id or a source with no journals adds nothing. Otherwise journals are
        // added in their original row order.
        if (string.IsNullOrWhiteSpace(sourceId) || !journalsBySource.TryGetValue(sourceId, out var journalRows))
        {
            return;
        }

        foreach (var journalRow in journalRows)
        {
            AddNode(chainId, journalRow, "Journals", nodes, usedNodeKeys);
        }
    }

    private static void AddAccountNode(
        string chainId,
        string accountId,
        IReadOnlyDictionary<string, IndexedRow> accountMap,
        List<TransactionChainNode> nodes,
        HashSet<string> usedNodeKeys)
    {
        // A blank account id or one missing from accountMap adds nothing.
        if (!string.IsNullOrWhiteSpace(accountId) && accountMap.TryGetValue(accountId, out var account))
        {
            AddNode(chainId, account, "Accounts", nodes, usedNodeKeys);
        }
    }

    private static IndexedRow? MatchQuoteToInvoice(
        IReadOnlyList<IndexedRow> quotes,
        IReadOnlyDictionary<string, string> invoice,
        string contactId,
        HashSet<string> usedQuoteIds)
    {
        // Without a contact id no quote is matched, even if only one quote exists.
        if (string.IsNullOrWhiteSpace(contactId))
        {
            return null;
        }

        return MatchSourceDocument(
            quotes,
            invoice,
            contactId,
            usedQuoteIds,
            row => RecordId(row.Row));
    }

    private static IndexedRow? MatchPurchaseOrderToInvoice(
        IReadOnlyList<IndexedRow> purchaseOrders,
        IReadOnlyDictionary<string, string> invoice,
        string contactId,
        HashSet<string> usedPurchaseOrderIds)
    {
        // As with quotes, an invoice without a contact id never matches a purchase order.
        if (string.IsNullOrWhiteSpace(contactId))
        {
            return null;
        }

        return MatchSourceDocument(
            purchaseOrders,
            invoice,
            contactId,
            usedPurchaseOrderIds,
            row => FirstNonEmpty(RecordId(row.Row), FirstValue(row.Row, "PurchaseOrderId", "PurchaseOrderID")));
    }

    /// <summary>
    /// Candidates are unused rows with the same contact id as the invoice. A single candidate is
    /// returned without any scoring, so its total and date are never checked. With several
    /// candidates, each is scored on total and date, and the best one is returned only if it scored
    /// at all.
    /// </summary>
    private static IndexedRow? MatchSourceDocument(
        IReadOnlyList<IndexedRow> rows,
        IReadOnlyDictionary<string, string> invoice,
        string contactId,
        HashSet<string> usedIds,
        Func<IndexedRow, string> idSelector)
    {
        var candidates = rows
            .Where(row => ContactId(row.Row) == contactId && !usedIds.Contains(idSelector(row)))
            .ToList();
        if (candidates.Count == 0)
        {
            return null;
        }

        if (candidates.Count == 1)
        {
            return candidates[0];
        }

        var invoiceTotal = ParseDecimal(FirstValue(invoice, "Total"));
        var invoiceDate = FirstValue(invoice, "Date");
        IndexedRow? best = null;
        var bestScore = -1;

        foreach (var row in candidates)
        {
            var score = 0;
            var total = ParseDecimal(FirstValue(row.Row, "Total"));
            // Scoring example for an invoice total of 100: a candidate total of 100.00 scores 10;
            // a total of 104 differs by 4, and 4/100 = 0.04 is under 0.05, so it scores 5; a total
            // of 120 scores 0. The divisor is at least 1, so tiny invoice totals do not inflate
            // the ratio.
            if (Math.Abs(total - invoiceTotal) < 0.01m)
            {
                score += 10;
            }
            else if (Math.Abs(total - invoiceTotal) / Math.Max(1m, Math.Abs(invoiceTotal)) < 0.05m)
            {
                score += 5;
            }

            var sourceDate = FirstValue(row.Row, "Date");
            // A source dated on or before the invoice adds 3. Dates compare as ordinal strings,
            // and a blank date on either side adds nothing.
            if (!string.IsNullOrWhiteSpace(invoiceDate)
                && !string.IsNullOrWhiteSpace(sourceDate)
                && string.Compare(sourceDate, invoiceDate, StringComparison.Ordinal) <= 0)
            {
                score += 3;
            }

            // The strict comparison keeps the earliest candidate when scores tie.
            if (score > bestScore)
            {
                bestScore = score;
                best = row;
            }
        }

        // Possible scores are 0, 3, 5, 8, 10 and 13, so requiring at least 3 just rejects a best
        // candidate that scored nothing.
        return bestScore >= 3 ? best : null;
    }

    /// <summary>
    /// The node amount is the absolute value of the first non-blank of Total, Amount, SubTotal and
    /// LineAmount; unparseable text gives 0. The date falls back from Date to JournalDate to
    /// DateUTC, and the status is the row's raw Status column.
    /// </summary>
    private static TransactionChainNode MakeNode(string section, IndexedRow row)
    {
        var amount = Math.Abs(ParseDecimal(FirstNonEmpty(
            FirstValue(row.Row, "Total"),
            FirstValue(row.Row, "Amount"),
            FirstValue(row.Row, "SubTotal"),
            FirstValue(row.Row, "LineAmount"))));
        var id = FirstNonEmpty(RecordId(row.Row), FirstValue(row.Row, "JournalNumber"), FirstValue(row.Row, "PurchaseOrderId", "PurchaseOrderID"));
        return new TransactionChainNode(
            section,
            row.RowIndex,
            NodeLabel(section, row.Row),
            id,
            FirstNonEmpty(
                FirstValue(row.Row, "Date"),
                FirstValue(row.Row, "JournalDate"),
                FirstValue(row.Row, "DateUTC")),
            amount,
            FirstValue(row.Row, "Status"));
    }

    private static IReadOnlyList<TransactionMissingLink> ComputeMissingLinks(TransactionChain chain)
    {
        // Complete chains never list missing links, whatever nodes they lack.
        if (chain.Status == "complete")
        {
            return Array.Empty<TransactionMissingLink>();
        }

        // Only one root-section branch below runs, because they form an else-if chain. The third
        // argument marks links that are accounting-only, which ApplyViewMode drops outside the
        // accounting view.
        var sections = chain.Nodes.Select(node => node.Section).ToHashSet(StringComparer.Ordinal);
        var missing = new List<TransactionMissingLink>();
        // Invoice chains may list several gaps at once. Sales invoices also report missing credit
        // notes; purchase invoices never do.
        if (chain.RootSection == "Invoices")
        {
            if (!sections.Contains("Payments"))
            {
                missing.Add(new TransactionMissingLink("Payments", "No linked payments", false));
            }

            if (chain.ChainType == "sales" && !sections.Contains("CreditNotes"))
            {
                missing.Add(new TransactionMissingLink("CreditNotes", "No allocated credit notes", false));
            }

            if (!sections.Contains("Journals"))
            {
                missing.Add(new TransactionMissingLink("Journals", "No journal posting", true));
            }
        }
        else if (chain.RootSection == "BankTransactions" && !sections.Contains("Journals"))
        {
            missing.Add(new TransactionMissingLink("Journals", "No journal posting", true));
        }
        else if (chain.RootSection == "PurchaseOrders" && !sections.Contains("Invoices"))
        {
            missing.Add(new TransactionMissingLink("Invoices", "No linked bill", false));
        }
        else if (chain.RootSection == "Quotes" && !sections.Contains("Invoices"))
        {
            missing.Add(new TransactionMissingLink("Invoices", "No linked invoice", false));
        }
        else if (chain.RootSection == "CreditNotes" && !sections.Contains("Invoices"))
        {
            missing.Add(new TransactionMissingLink("Invoices", "Not allocated to any invoice", false));
        }
        else if (chain.RootSection == "Payments")
        {
            if (!sections.Contains("Invoices"))
            {
                missing.Add(new TransactionMissingLink("Invoices", "No invoice or bill linked", false));
            }

            if (!sections.Contains("Journals"))
            {
                missing.Add(new TransactionMissingLink("Journals", "No journal posting", true));
            }
        }
        else if (RequiresJournalPosting(chain.RootSection) && !sections.Contains("Journals"))
        {
            missing.Add(new TransactionMissingLink("Journals", "No journal posting", true));
        }
        else if (chain.RootSection == "RepeatingInvoices" && !sections.Contains("Invoices"))
        {
            missing.Add(new TransactionMissingLink("Invoices", "No generated invoice or bill linked", false));
        }

        return missing;
    }

    /// <summary>
    /// The status starts as "orphaned" and becomes "complete" or "partial" by AmountDue only when a
    /// payment or credit note is linked. PAID, VOIDED and DELETED override to "complete". Example:
    /// a linked invoice with AmountDue 0.005 is complete, one with AmountDue 50 is partial, and one
    /// with no links and status AUTHORISED stays orphaned.
    /// </summary>
    private static string InvoiceStatus(
        string invoiceStatus,
        decimal amountDue,
        bool hasLinkedPayments,
        bool hasAllocatedCreditNotes)
    {
        var status = "orphaned";
        if (hasLinkedPayments || hasAllocatedCreditNotes)
        {
            status = Math.Abs(amountDue) <= 0.01m ? "complete" : "partial";
        }

        if (invoiceStatus == "PAID" || invoiceStatus == "VOIDED" || invoiceStatus == "DELETED")
        {
            status = "complete";
        }

        return status;
    }

    /// <summary>
    /// Returns the chain type plus a detailed type. Invoices, credit notes and payments with an
    /// unrecognized type code fall through to "other". Detect builds classifications directly for
    /// bank transaction, manual journal, purchase order and quote chains, so this method only
    /// reaches those sections when other code calls it with them.
    /// </summary>
    private static TransactionChainClassification ClassifyChain(string rootSection, IReadOnlyDictionary<string, string> rootRecord)
    {
        if (rootSection == "ManualJournals")
        {
            return new TransactionChainClassification("manual", "");
        }

        if (rootSection == "BankTransactions")
        {
            return new TransactionChainClassification("bank", "");
        }

        if (rootSection == "BankTransfers")
        {
            return new TransactionChainClassification("bank", "transfer");
        }

        if (rootSection is "Overpayments" or "Prepayments")
        {
            // Substring tests on Type mean any value containing "RECEIVE" counts as sales and any
            // containing "SPEND" as purchases. "RECEIVE" is tested first.
            var paymentType = FirstValue(rootRecord, "Type");
            return new TransactionChainClassification(
                paymentType.Contains("RECEIVE", StringComparison.Ordinal)
                    ? "sales"
                    : paymentType.Contains("SPEND", StringComparison.Ordinal)
                        ? "purchases"
                        : "other",
                rootSection == "Overpayments" ? "overpayment" : "prepayment");
        }

        if (rootSection == "BatchPayments")
        {
            var type = FirstValue(rootRecord, "Type");
            return new TransactionChainClassification(
                type switch
                {
                    "RECBATCH" => "sales",
                    "PAYBATCH" => "purchases",
                    _ => "other",
                },
                "batch");
        }

        if (rootSection == "LinkedTransactions")
        {
            var sourceType = FirstValue(rootRecord, "SourceTransactionTypeCode");
            return new TransactionChainClassification(
                sourceType switch
                {
                    "ACCREC" => "sales",
                    "ACCPAY" => "purchases",
                    _ => "other",
                },
                "linked");
        }

        if (rootSection == "RepeatingInvoices")
        {
            var recurringType = FirstValue(rootRecord, "Type");
            return new TransactionChainClassification(
                recurringType switch
                {
                    "ACCREC" => "sales",
                    "ACCPAY" => "purchases",
                    _ => "other",
                },
                "recurring");
        }

        if (rootSection == "Invoices")
        {
            var type = FirstValue(rootRecord, "Type");
            if (type == "ACCREC")
            {
                return new TransactionChainClassification("sales", "");
            }

            if (type == "ACCPAY")
            {
                return new TransactionChainClassification("purchases", "");
            }
        }

        if (rootSection == "CreditNotes")
        {
            var type = FirstValue(rootRecord, "Type");
            if (type == "ACCRECCREDIT")
            {
                return new TransactionChainClassification("sales", "");
            }

            if (type == "ACCPAYCREDIT")
            {
                return new TransactionChainClassification("purchases", "");
            }
        }

        if (rootSection == "Payments")
        {
            var paymentType = FirstValue(rootRecord, "PaymentType");
            if (paymentType == "ACCRECPAYMENT")
            {
                return new TransactionChainClassification("sales", "");
            }

            if (paymentType == "ACCPAYPAYMENT")
            {
                return new TransactionChainClassification("purchases", "");
            }
        }

        return new TransactionChainClassification("other", "");
    }

    /// <summary>
    /// Repeating invoices are judged only by an "AUTHORISED" status, and journals are ignored for
    /// them. For the other sections, voided, deleted or cancelled rows are complete, and otherwise
    /// having a journal decides.
    /// </summary>
    private static string StandaloneStatus(string section, IReadOnlyDictionary<string, string> row, bool hasJournal)
    {
        if (section == "RepeatingInvoices")
        {
            return FirstValue(row, "Status") == "AUTHORISED" ? "complete" : "orphaned";
        }

        var status = FirstValue(row, "Status");
        if (status is "VOIDED" or "DELETED" or "CANCELLED")
        {
            return "complete";
        }

        return hasJournal ? "complete" : "orphaned";
    }

    /// <summary>
    /// These are the standalone sections that report "No journal posting" when an incomplete chain
    /// has no journal nodes.
    /// </summary>
    private static bool RequiresJournalPosting(string section)
    {
        return section is "Receipts" or "Overpayments" or "Prepayments" or "ExpenseClaims" or "BankTransfers" or "BatchPayments" or "LinkedTransactions";
    }

    /// <summary>
    /// A chain matches if the query appears, ignoring case, in its root label, contact name, root
    /// section, status or type, or in any node's label, section or status. Amounts and dates are
    /// not searched.
    /// </summary>
    private static bool Matches(TransactionChain chain, string query)
    {
        return Contains(chain.RootLabel, query)
               || Contains(chain.ContactName, query)
               || Contains(chain.RootSection, query)
               || Contains(chain.Status, query)
               || Contains(chain.ChainType, query)
               || chain.Nodes.Any(node => Contains(node.Label, query) || Contains(node.Section, query) || Contains(node.Status, query));
    }

    /// <summary>
    /// Takes the smallest non-blank node date by ordinal comparison. When no node has a date, it
    /// falls back to the chain's own date.
    /// </summary>
    private static string EarliestDate(TransactionChain chain)
    {
        return chain.Nodes
                   .Select(node => node.Date)
                   .Where(date => !string.IsNullOrWhiteSpace(date))
                   .Order(StringComparer.Ordinal)
                   .FirstOrDefault()
               ?? chain.Date;
    }

    /// <summary>
    /// Accepts only a JSON array; a blank value, a non-array root or malformed JSON yields no ids.
    /// Each object element gives an invoice id from InvoiceId, then InvoiceID, then a nested
    /// Invoice.InvoiceID. Non-object elements and elements with no id are skipped.
    /// </summary>
    private static IReadOnlyList<string> ParseInvoiceAllocations(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return Array.Empty<string>();
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Array)
            {
                return Array.Empty<string>();
            }

            var ids = new List<string>();
            foreach (var item in document.RootElement.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                var invoiceId = ReadElement(item, "InvoiceId");
                if (string.IsNullOrWhiteSpace(invoiceId))
                {
                    invoiceId = ReadElement(item, "InvoiceID");
                }

                if (string.IsNullOrWhiteSpace(invoiceId) && item.TryGetProperty("Invoice", out var invoiceElement) && invoiceElement.ValueKind == JsonValueKind.Object)
                {
                    invoiceId = ReadElement(invoiceElement, "InvoiceID");
                }

                if (!string.IsNullOrWhiteSpace(invoiceId))
                {
                    ids.Add(invoiceId);
                }
            }

            return ids;
        }
        catch (JsonException)
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// A missing property gives "". String values are unwrapped, and any other kind comes back as
    /// raw JSON text, so a number 42 yields "42".
    /// </summary>
    private static string ReadElement(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var value))
        {
            return "";
        }

        return value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? ""
            : value.GetRawText();
    }

    /// <summary>
    /// Each row is paired with its position in the section's table, and that index becomes the
    /// node's row index.
    /// </summary>
    private static IReadOnlyList<IndexedRow> ReadRows(ReportData reportData, string section)
    {
        if (!reportData.Tables.TryGetValue(section, out var table))
        {
            return Array.Empty<IndexedRow>();
        }

        return table.Rows
            .Select((row, index) => new IndexedRow(row, index))
            .ToList();
    }

    /// <summary>
    /// Each section falls back through its readable columns to the first eight characters of the
    /// record id. Manual journal narrations are cut to 30 characters, and journal labels get a "J#"
    /// prefix. A payment with a blank Reference becomes "Pay " followed by its short id.
    /// </summary>
    private static string NodeLabel(string section, IReadOnlyDictionary<string, string> row)
    {
        return section switch
        {
            "Invoices" => FirstNonEmpty(FirstValue(row, "InvoiceNumber"), FirstValue(row, "Reference"), ShortId(RecordId(row))),
            "Payments" => FirstNonEmpty(FirstValue(row, "Reference"), "Pay " + ShortId(RecordId(row))),
            "CreditNotes" => FirstNonEmpty(FirstValue(row, "CreditNoteNumber"), FirstValue(row, "Reference"), ShortId(RecordId(row))),
            "BankTransactions" => FirstNonEmpty(FirstValue(row, "Reference"), FirstValue(row, "Description"), ShortId(RecordId(row))),
            "ManualJournals" => FirstNonEmpty(Slice(FirstValue(row, "Narration"), 30), ShortId(RecordId(row))),
            "Journals" => "J#" + FirstNonEmpty(FirstValue(row, "JournalNumber"), ShortId(RecordId(row))),
            "Accounts" => FirstNonEmpty(FirstValue(row, "Name"), FirstValue(row, "Code"), ShortId(RecordId(row))),
            "Quotes" => FirstNonEmpty(FirstValue(row, "QuoteNumber"), ShortId(RecordId(row))),
            "PurchaseOrders" => FirstNonEmpty(FirstValue(row, "PurchaseOrderNumber"), FirstValue(row, "Reference"), ShortId(RecordId(row))),
            "Receipts" => FirstNonEmpty(FirstValue(row, "ReceiptNumber"), FirstValue(row, "Reference"), ShortId(RecordId(row))),
            "Overpayments" => FirstNonEmpty(FirstValue(row, "Reference"), "Overpayment " + ShortId(RecordId(row))),
            "Prepayments" => FirstNonEmpty(FirstValue(row, "Reference"), "Prepayment " + ShortId(RecordId(row))),
            "ExpenseClaims" => FirstNonEmpty(FirstValue(row, "ExpenseClaimNumber"), FirstValue(row, "Reference"), ShortId(RecordId(row))),
            "BankTransfers" => FirstNonEmpty(FirstValue(row, "Reference"), "Transfer " + ShortId(RecordId(row))),
            "BatchPayments" => FirstNonEmpty(FirstValue(row, "Reference"), FirstValue(row, "BatchPaymentNumber"), "Batch " + ShortId(RecordId(row))),
            "RepeatingInvoices" => FirstNonEmpty(FirstValue(row, "RepeatingInvoiceID", "RepeatingInvoiceId"), FirstValue(row, "Reference"), ShortId(RecordId(row))),
            "LinkedTransactions" => FirstNonEmpty(FirstValue(row, "Reference"), "Linked " + ShortId(RecordId(row))),
            _ => ShortId(RecordId(row)),
        };
    }

    private static string ResolveContactName(
        IReadOnlyDictionary<string, string> row,
        IReadOnlyDictionary<string, string> contactMap)
    {
        var contactId = ContactId(row);
        // A mapped contact name wins over the row's ContactName column. The column is used only
        // when the contact id is blank or not found in contactMap.
        return !string.IsNullOrWhiteSpace(contactId) && contactMap.TryGetValue(contactId, out var name)
            ? name
            : FirstValue(row, "ContactName");
    }

    /// <summary>
    /// The first of these columns present in the row is the id, even when its value is blank. Later
    /// names are only tried when a column is absent. PaymentID comes before InvoiceID because a
    /// payment row also carries the id of the invoice it pays.
    /// </summary>
    private static string RecordId(IReadOnlyDictionary<string, string> row)
    {
        return FirstValue(row,
            "XeroId",
            "Id",
            "PaymentID",
            "InvoiceID",
            "CreditNoteID",
            "ReceiptID",
            "OverpaymentID",
            "PrepaymentID",
            "ExpenseClaimID",
            "BankTransferID",
            "BatchPaymentID",
            "RepeatingInvoiceID",
            "LinkedTransactionID");
    }

    private static string ContactId(IReadOnlyDictionary<string, string> row)
    {
        // Accepts either spelling of the column; when both are present, the first present one wins
        // even if it is blank.
        return FirstValue(row, "ContactId", "ContactID");
    }

    /// <summary>
    /// Unlike FirstNonEmpty, this returns the first key present in the row, even if its value is
    /// blank, and turns a null value into "". Callers wrap several FirstValue calls in
    /// FirstNonEmpty when blanks should fall through.
    /// </summary>
    private static string FirstValue(IReadOnlyDictionary<string, string> row, params string[] names)
    {
        foreach (var name in names)
        {
            if (row.TryGetValue(name, out var value))
            {
                return value ?? "";
            }
        }

        return "";
    }

    /// <summary>
    /// Whitespace-only values count as empty. When every value is blank, the result is "".
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
    {
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "";
    }

    /// <summary>
    /// Keeps at most the first eight characters, so a 36-character id string shortens to 8 and a
    /// 5-character one is returned unchanged.
    /// </summary>
    private static string ShortId(string value)
    {
        return value.Length <= 8 ? value : value[..8];
    }

    private static string Slice(string value, int maxLength)
    {
        return value.Length <= maxLength ? value : value[..maxLength];
    }

    /// <summary>
    /// NumberStyles.Any with the invariant culture accepts forms such as "1,234.50" (1234.50) and
    /// "(20)" (-20). Anything unparseable, including blank, gives 0.
    /// </summary>
    private static decimal ParseDecimal(string value)
    {
        return decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var result)
            ? result
            : 0m;
    }

    /// <summary>
    /// Same column order and absolute value as MakeNode's amount, so a standalone chain's amount
    /// equals its root node's amount.
    /// </summary>
    private static decimal RowAmount(IReadOnlyDictionary<string, string> row)
    {
        return Math.Abs(ParseDecimal(FirstNonEmpty(
            FirstValue(row, "Total"),
            FirstValue(row, "Amount"),
            FirstValue(row, "SubTotal"),
            FirstValue(row, "LineAmount"))));
    }

    /// <summary>
    /// Ranks orphaned before partial before complete for Detect's sort. Any other status would sort
    /// last.
    /// </summary>
    private static int StatusOrder(string status)
    {
        return status switch
        {
            "orphaned" => 0,
            "partial" => 1,
            "complete" => 2,
            _ => 3,
        };
    }

    /// <summary>
    /// An ordinal, case-insensitive substring test. Build never passes an empty query, which would
    /// match every value.
    /// </summary>
    private static bool Contains(string value, string query)
    {
        return value.Contains(query, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The RowIndex is the row's position within its own section table, not across the whole
    /// report.
    /// </summary>
    private sealed record IndexedRow(IReadOnlyDictionary<string, string> Row, int RowIndex);
}
