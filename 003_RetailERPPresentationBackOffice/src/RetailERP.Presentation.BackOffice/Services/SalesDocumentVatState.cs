using RetailERP.Application.Pricing;

namespace RetailERP.Presentation.BackOffice.Services;

/// <summary>Per-dialog VAT context; call <see cref="LoadAsync"/> once when the dialog opens.</summary>
public sealed class SalesDocumentVatState
{
    public bool IsVatRegistered { get; private set; }
    public decimal VatRateDecimal { get; private set; }
    /// <summary>Whether VAT may be applied (registered shop with non-zero rate).</summary>
    public bool LineVatApplicable => IsVatRegistered && VatRateDecimal > 0m;

    public void Apply(CompanyVatSnapshot snapshot)
    {
        IsVatRegistered = snapshot.IsRegistered;
        VatRateDecimal  = snapshot.VatRateDecimal;
    }

    public static async Task<SalesDocumentVatState> LoadAsync(
        bool useTaxRateFallback = false,
        CancellationToken ct = default)
    {
        var snapshot = useTaxRateFallback
            ? await CompanyVatLoader.RefreshWithTaxRateFallbackAsync(ct).ConfigureAwait(false)
            : await CompanyVatLoader.RefreshAsync(ct).ConfigureAwait(false);

        var state = new SalesDocumentVatState();
        state.Apply(snapshot);
        return state;
    }
}
