/*
 * Produces a folder of CSV schedules plus a plain-text readme for one VAT period. ExecuteAsync
 * first asks the VAT201 use case for box totals and turns them into CSV through the injected
 * VAT201 exporter. It then fetches the remaining report sets in one call and hands each list to
 * its own static builder, which writes a header row and one comma-joined line per record. All
 * builders share Format for money and Escape for text, so every schedule uses invariant
 * two-decimal amounts and the same quoting. Paths are collected in write order and returned with
 * the folder.
 */
using System.Globalization;
using System.Text;
using RetailERP.Application.Dtos.Compliance;

namespace RetailERP.Application.UseCases.Compliance;

/// <summary>
/// Writes SARS eFiling-ready CSV files for manual upload.
/// </summary>
public sealed class ExportEfilingCompliancePack
{
    /// <summary>
    /// The collaborators are used in a fixed order on each export: _vat201 produces the totals that
    /// _vat201Csv then renders, and _additionalReports is called once for the remaining schedules.
    /// </summary>
    private readonly GetVat201Completion _vat201;
    private readonly ExportVat201Csv _vat201Csv;
    private readonly GetAdditionalComplianceReports _additionalReports;

    public ExportEfilingCompliancePack(
        GetVat201Completion vat201,
        ExportVat201Csv vat201Csv,
        GetAdditionalComplianceReports additionalReports)
    {
        _vat201 = vat201;
        _vat201Csv = vat201Csv;
        _additionalReports = additionalReports;
    }

    /// <summary>
    /// vatFrom and vatTo set the reporting window for both report calls and the month stamps in
    /// every file name, and vatAdjustments is passed to both report calls. Files are written one
    /// after another, so an exception or cancellation partway through leaves the earlier files on
    /// disk and returns no result.
    /// </summary>
    public async Task<EfilingExportResultDto> ExecuteAsync(
        string outputDirectory,
        DateTime vatFrom,
        DateTime vatTo,
        decimal vatAdjustments = 0m,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(outputDirectory))
        {
            throw new ArgumentException("Output directory is required.", nameof(outputDirectory));
        }

        // Creates the folder and any missing parents; an existing folder is kept, and same-named
        // files in it are overwritten by the writes below.
        Directory.CreateDirectory(outputDirectory);
        var files = new List<string>();

        var vat201 = await _vat201.ExecuteAsync(vatFrom, vatTo, vatAdjustments, ct).ConfigureAwait(false);
        var vat201Csv = await _vat201Csv.ExecuteAsync(vat201, ct).ConfigureAwait(false);
        // Names stamp only the year and month of each bound, so two exports whose bounds fall in
        // the same months write to the same file names.
        var vatPath = Path.Combine(outputDirectory, $"VAT201_{vatFrom:yyyyMM}_{vatTo:yyyyMM}.csv");
        // Encoding.UTF8 puts a byte-order mark at the start of each file written here and in
        // WriteCsvAsync.
        await File.WriteAllTextAsync(vatPath, vat201Csv, Encoding.UTF8, ct).ConfigureAwait(false);
        files.Add(vatPath);

        // This one call supplies all six remaining lists, and each list is read once below.
        var additional = await _additionalReports.ExecuteAsync(vatFrom, vatTo, vatAdjustments, ct).ConfigureAwait(false);

        files.Add(await WriteCsvAsync(
            outputDirectory,
            $"DWT001_{vatFrom:yyyyMM}_{vatTo:yyyyMM}.csv",
            BuildDwtCsv(additional.Dwt001),
            ct).ConfigureAwait(false));

        files.Add(await WriteCsvAsync(
            outputDirectory,
            $"IT3b_{vatFrom:yyyyMM}_{vatTo:yyyyMM}.csv",
            BuildIt3Csv("IT3(b) - Interest", additional.It3b),
            ct).ConfigureAwait(false));

        files.Add(await WriteCsvAsync(
            outputDirectory,
            $"IT3c_{vatFrom:yyyyMM}_{vatTo:yyyyMM}.csv",
            BuildIt3Csv("IT3(c) - Royalties", additional.It3c),
            ct).ConfigureAwait(false));

        files.Add(await WriteCsvAsync(
            outputDirectory,
            $"IT14SD_{vatFrom:yyyyMM}_{vatTo:yyyyMM}.csv",
            BuildIt14SdCsv(additional.It14Sd),
            ct).ConfigureAwait(false));

        files.Add(await WriteCsvAsync(
            outputDirectory,
            $"DocumentRegister_{vatFrom:yyyyMM}_{vatTo:yyyyMM}.csv",
            BuildDocumentRegisterCsv(additional.DocumentRegister),
            ct).ConfigureAwait(false));

        files.Add(await WriteCsvAsync(
            outputDirectory,
            $"IntercompanySchedule_{vatFrom:yyyyMM}_{vatTo:yyyyMM}.csv",
            BuildIntercompanyCsv(additional.IntercompanySchedule),
            ct).ConfigureAwait(false));

        var readmePath = Path.Combine(outputDirectory, "README_efiling_upload.txt");
        var readme = new StringBuilder();
        readme.AppendLine("Silica Accounts Lite SARS eFiling Export Pack");
        // Local clock time, not the VAT period, marks when the pack was produced.
        readme.AppendLine($"Generated: {DateTime.Now:yyyy-MM-dd HH:mm}");
        readme.AppendLine();
        readme.AppendLine("Upload these files manually via SARS eFiling.");
        readme.AppendLine("VAT201 CSV: use values when completing the VAT201 return.");
        readme.AppendLine("Additional schedules included: DWT-001, IT3(b), IT3(c), IT14SD, Document Register, Intercompany Schedule.");
        readme.AppendLine();
        readme.AppendLine("Payroll SARS reports (EMP201, EMP501, IRP5) are not included in Silica Accounts Lite. Use your payroll application separately.");
        await File.WriteAllTextAsync(readmePath, readme.ToString(), Encoding.UTF8, ct).ConfigureAwait(false);
        files.Add(readmePath);

        // The returned list holds the VAT201 file, the six schedules and the readme in that order,
        // eight paths in all.
        return new EfilingExportResultDto(outputDirectory, files);
    }

    /// <summary>
    /// Returns the combined path so the caller can record it once the write has finished.
    /// </summary>
    private static async Task<string> WriteCsvAsync(string folder, string fileName, string content, CancellationToken ct)
    {
        var path = Path.Combine(folder, fileName);
        await File.WriteAllTextAsync(path, content, Encoding.UTF8, ct).ConfigureAwait(false);
        return path;
    }

    /// <summary>
    /// An empty list yields a file containing only the header row; rates are written like money, so
    /// 15 becomes 15.00.
    /// </summary>
    private static string BuildDwtCsv(IReadOnlyList<DwtWithholdingLineDto> rows)
    {
        var sb = new StringBuilder();
        sb.AppendLine("DocumentDate,Reference,Counterparty,IncomeType,GrossAmount,WithholdingRatePercent,WithholdingAmount,NetAmount");
        foreach (var row in rows)
        {
            sb.AppendLine(string.Join(",",
                row.DocumentDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                Escape(row.Reference),
                Escape(row.Counterparty),
                Escape(row.IncomeType),
                Format(row.GrossAmount),
                Format(row.WithholdingRatePercent),
                Format(row.WithholdingAmount),
                Format(row.NetAmount)));
        }

        return sb.ToString();
    }

    /// <summary>
    /// The title goes on the first line above the column header, so these two files, unlike the
    /// others, do not begin with their header row.
    /// </summary>
    private static string BuildIt3Csv(string title, IReadOnlyList<ThirdPartyReturnLineDto> rows)
    {
        var sb = new StringBuilder();
        sb.AppendLine(title);
        sb.AppendLine("DocumentDate,Reference,Counterparty,CounterpartyTaxNumber,Amount,Notes");
        foreach (var row in rows)
        {
            sb.AppendLine(string.Join(",",
                row.DocumentDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                Escape(row.Reference),
                Escape(row.Counterparty),
                Escape(row.CounterpartyTaxNumber),
                Format(row.Amount),
                Escape(row.Notes)));
        }

        return sb.ToString();
    }

    /// <summary>
    /// Section and notes are text and may be quoted; Variance is copied from the row as given
    /// rather than computed here from the other two amounts.
    /// </summary>
    private static string BuildIt14SdCsv(IReadOnlyList<It14SdVarianceLineDto> rows)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Section,ReturnAmount,LedgerAmount,Variance,Notes");
        foreach (var row in rows)
        {
            sb.AppendLine(string.Join(",",
                Escape(row.Section),
                Format(row.ReturnAmount),
                Format(row.LedgerAmount),
                Format(row.Variance),
                Escape(row.Notes)));
        }

        return sb.ToString();
    }

    private static string BuildDocumentRegisterCsv(IReadOnlyList<DocumentRegisterLineDto> rows)
    {
        var sb = new StringBuilder();
        sb.AppendLine("DocumentDate,DocumentType,DocumentNumber,Counterparty,AmountExcl,VatAmount,AmountIncl,Source");
        foreach (var row in rows)
        {
            sb.AppendLine(string.Join(",",
                row.DocumentDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                Escape(row.DocumentType),
                Escape(row.DocumentNumber),
                Escape(row.Counterparty),
                Format(row.AmountExcl),
                Format(row.VatAmount),
                Format(row.AmountIncl),
                Escape(row.Source)));
        }

        return sb.ToString();
    }

    private static string BuildIntercompanyCsv(IReadOnlyList<IntercompanyScheduleLineDto> rows)
    {
        var sb = new StringBuilder();
        sb.AppendLine("TransactionDate,Reference,Counterparty,Description,Debit,Credit,NetBalance");
        foreach (var row in rows)
        {
            sb.AppendLine(string.Join(",",
                row.TransactionDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                Escape(row.Reference),
                Escape(row.Counterparty),
                Escape(row.Description),
                Format(row.Debit),
                Format(row.Credit),
                Format(row.NetBalance)));
        }

        return sb.ToString();
    }

    /// <summary>
    /// Two decimals with a point separator and no grouping, whatever the machine culture: 1234.5
    /// becomes 1234.50 and -0.126 becomes -0.13.
    /// </summary>
    private static string Format(decimal value) =>
        value.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Plain text is returned unchanged. A value is wrapped in double quotes only when it holds a
    /// comma, quote, carriage return or line feed, and inner quotes are doubled, so a,"b" becomes
    /// "a,""b""". Null and empty both give an empty field.
    /// </summary>
    private static string Escape(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        if (!value.Contains(',') && !value.Contains('"') && !value.Contains('\n') && !value.Contains('\r'))
        {
            return value;
        }

        return "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    }
}
