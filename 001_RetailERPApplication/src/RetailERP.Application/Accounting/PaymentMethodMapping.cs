using RetailERP.Domain.Enums;

namespace RetailERP.Application.Dtos.Accounting;

/// <summary>
/// Buckets of PaymentMethod. The PaymentMethod enum carries the real
/// distinction (CASH / CARD / BANK); CHEQUE / CHECK / EFT codes and any
/// unknown code post through the BANK side of the ledger.
/// </summary>
public static class PaymentMethodMapping
{
    /// <summary>
    /// Picks the right bucket from the cash / card / bank flags, falling back
    /// to a free-text payment code when no flag is set.
    /// </summary>
    public static PaymentMethod FromFlags(bool isCash, bool isCard, bool isBank, string? code = null)
    {
        if (isCash) return PaymentMethod.CASH;
        if (isCard) return PaymentMethod.CARD;
        if (isBank) return PaymentMethod.BANK;
        return FromCode(code);
    }

    public static PaymentMethod FromCode(string? code) =>
        (code ?? string.Empty).Trim().ToUpperInvariant() switch
        {
            "CASH" => PaymentMethod.CASH,
            "CARD" => PaymentMethod.CARD,
            "BANK" => PaymentMethod.BANK,
            "CHEQUE" => PaymentMethod.BANK,
            "CHECK" => PaymentMethod.BANK,
            "EFT" => PaymentMethod.BANK,
            _ => PaymentMethod.BANK
        };
}
