/*
 * Reads the date, amount, description and reference of each saved statement line for the current
 * bank account and returns them as tuples.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using RetailERP.Infrastructure.Persistence;
using RetailERP.Infrastructure.Persistence.Entities;

namespace RetailERP.Presentation.BackOffice.Views.Accounting;

public partial class BankReconciliationWindow
{
    // ── Load statement lines ────────────────────────────────────────────

    private async Task<List<(DateTime Date, decimal Amount, string Description, string? Reference)>> LoadExistingStatementDescriptorsAsync()
    {
        // The context lives only for this call and is disposed on return.
        await using var db = CreateDbContext();
        // No tracking and a four-column projection keep this read-only query light.
        var lines = await db.BankStatementLines
            .AsNoTracking()
            .Where(x => x.BankAccountId == _currentBankAccountId)
            .Select(x => new { x.StatementDate, x.Amount, x.Description, x.Reference })
            .ToListAsync()
            .ConfigureAwait(false);
        // The tuples are built in memory after the query has run.
        return lines.Select(x => (x.StatementDate, x.Amount, x.Description, x.Reference)).ToList();
    }
}
