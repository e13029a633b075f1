/*
 * Derives a provisional tax estimate from the tax worksheet for the year, with no non-deductible
 * expenses and no capital-allowance override, so the fixed-asset schedule total is deducted. The
 * worksheet's estimated tax is then split into two payment slots.
 */
using RetailERP.Application.Dtos.Compliance;

namespace RetailERP.Application.UseCases.Compliance;

/// <summary>
/// IRP6-aligned provisional tax estimate: taxable income from P&amp;L plus standard add-backs/deductions
/// (see <see cref="GetTaxComputationWorksheet"/>), company rate, two payment slots (50%/50%) — illustrative only.
/// </summary>
public sealed class GetIrp6ProvisionalTaxEstimate
{
    private readonly GetTaxComputationWorksheet _taxWorksheet;

    public GetIrp6ProvisionalTaxEstimate(GetTaxComputationWorksheet taxWorksheet)
    {
        _taxWorksheet = taxWorksheet;
    }

    public async Task<Irp6ProvisionalTaxEstimateDto> ExecuteAsync(int financialYear, CancellationToken ct = default)
    {
        var worksheet = await _taxWorksheet
            .ExecuteAsync(financialYear, 0m, null, ct)
            .ConfigureAwait(false);

        var tax = worksheet.EstimatedIncomeTaxPayable;
        // Each half is rounded to cents away from zero on its own; for example, tax 1,234.57 gives
        // 617.285, which becomes 617.29 for each slot.
        var firstHalf = Math.Round(tax * 0.5m, 2, MidpointRounding.AwayFromZero);
        var secondHalf = Math.Round(tax * 0.5m, 2, MidpointRounding.AwayFromZero);
        // The third amount in the DTO is always zero here.
        var other = 0m;

        return new Irp6ProvisionalTaxEstimateDto(
            financialYear,
            worksheet.CompanyName,
            worksheet.EstimatedTaxableIncome,
            tax,
            firstHalf,
            secondHalf,
            other);
    }
}
