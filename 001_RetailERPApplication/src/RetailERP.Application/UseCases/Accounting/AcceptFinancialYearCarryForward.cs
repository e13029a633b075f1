namespace RetailERP.Application.UseCases.Accounting;

/// <summary>
/// Recognises posted journals that carry year-end trial-balance balances into the next financial year.
/// </summary>
public static class AccountingCarryForwardJournal
{
    /// <summary>
    /// Identifies a compound journal posted at financial year start (opening / carry-forward batch).
    /// </summary>
    public static bool IsOpeningBalanceReference(string? reference)
    {
        return reference is not null
               && (reference.StartsWith("OPENING:", StringComparison.OrdinalIgnoreCase)
                   || reference.StartsWith("OPENING BALANCE", StringComparison.OrdinalIgnoreCase)
                   || reference.StartsWith("OPENING BALANCES", StringComparison.OrdinalIgnoreCase));
    }
}
