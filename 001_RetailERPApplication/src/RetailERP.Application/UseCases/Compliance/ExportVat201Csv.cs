/*
 * Renders a VAT201 result as a two-column Field,Value CSV, one line per company detail, period
 * bound, return box and journal total, ending with the reconciliation flag.
 */
using System.Globalization;
using System.Text;
using RetailERP.Application.Dtos.Compliance;

namespace RetailERP.Application.UseCases.Compliance;

/// <summary>
/// Builds a SARS eFiling-ready CSV for VAT201 manual upload.
/// </summary>
public sealed class ExportVat201Csv
{
    /// <summary>
    /// The work is synchronous, and the token is checked only once before building; the text is
    /// wrapped in an already completed task.
    /// </summary>
    public Task<string> ExecuteAsync(Vat201CompletionDto vat201, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();

        var sb = new StringBuilder();
        sb.AppendLine("Field,Value");
        // The labels contain no commas, so every line keeps exactly two columns and only the
        // values need escaping.
        sb.AppendLine($"Company,{Escape(vat201.CompanyName)}");
        sb.AppendLine($"VAT Registration Number,{Escape(vat201.VatRegistrationNumber)}");
        sb.AppendLine($"Period From,{vat201.PeriodFrom:yyyy-MM-dd}");
        sb.AppendLine($"Period To,{vat201.PeriodTo:yyyy-MM-dd}");
        sb.AppendLine($"Box 1 - Standard rated supplies (incl VAT),{Format(vat201.Box1StandardRatedSuppliesIncl)}");
        sb.AppendLine($"Box 2 - Zero rated supplies,{Format(vat201.Box2ZeroRatedSupplies)}");
        sb.AppendLine($"Box 3 - Exempt supplies,{Format(vat201.Box3ExemptSupplies)}");
        sb.AppendLine($"Box 4 - Total output tax,{Format(vat201.Box4TotalOutputTax)}");
        sb.AppendLine($"Box 5 - Input tax creditable,{Format(vat201.Box5InputTaxCreditable)}");
        sb.AppendLine($"Box 6 - Adjustments,{Format(vat201.Box6Adjustments)}");
        sb.AppendLine($"Box 7 - Total input tax,{Format(vat201.Box7TotalInputTax)}");
        sb.AppendLine($"Box 8 - Capital goods input,{Format(vat201.Box8CapitalGoodsInput)}");
        sb.AppendLine($"Box 9 - Other goods/services input,{Format(vat201.Box9OtherGoodsInput)}");
        sb.AppendLine($"Box 10 - Input tax adjustments,{Format(vat201.Box10AdjustmentsToInputTax)}");
        sb.AppendLine($"Box 11 - Imported services,{Format(vat201.Box11ImportedServices)}");
        sb.AppendLine($"Box 12 - Change in use adjustments,{Format(vat201.Box12ChangeInUseAdjustments)}");
        sb.AppendLine($"Box 13 - Other input adjustments,{Format(vat201.Box13OtherInputAdjustments)}");
        sb.AppendLine($"Box 14 - Total input tax for period,{Format(vat201.Box14TotalInputTaxForPeriod)}");
        sb.AppendLine($"Box 15 - Net VAT payable/(refund),{Format(vat201.Box15NetVatPayableOrRefund)}");
        sb.AppendLine($"Journal VAT Output,{Format(vat201.JournalVatOutput)}");
        sb.AppendLine($"Journal VAT Input,{Format(vat201.JournalVatInput)}");
        // The bool is written as True or False.
        sb.AppendLine($"Reconciled,{vat201.ReconciledToControlAccounts}");
        return Task.FromResult(sb.ToString());
    }

    /// <summary>
    /// Two decimals with invariant separators, matching the pack exporter, so -12.3 prints as
    /// -12.30.
    /// </summary>
    private static string Format(decimal value) =>
        value.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Quotes a value only when it contains a comma or double quote, doubling inner quotes; line
    /// breaks are left unquoted, and null or empty gives an empty field.
    /// </summary>
    private static string Escape(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        if (value.Contains(',') || value.Contains('"'))
        {
            return "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
        }

        return value;
    }
}
