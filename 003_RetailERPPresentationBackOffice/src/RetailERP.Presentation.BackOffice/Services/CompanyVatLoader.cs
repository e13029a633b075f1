using Microsoft.Data.Sqlite;

namespace RetailERP.Presentation.BackOffice.Services;

/// <summary>
/// Helper غیر UI برای بارگذاری وضعیت مالیات ارزش افزوده.
/// </summary>
public static class CompanyVatLoader
{
    /// <summary>
    /// وضعیت مالیاتی <see cref="GlAccountService.Current"/> را از دیتابیس تازه‌سازی می‌کند
    /// و یک <see cref="CompanyVatSnapshot"/> از جدیدترین مقادیر برمی‌گرداند.
    /// </summary>
    public static async Task<CompanyVatSnapshot> RefreshAsync(CancellationToken ct = default)
    {
        try
        {
            var connectionString = BackOfficeConnection.Resolve(null);
            await GlAccountService.RefreshAsync(connectionString).ConfigureAwait(false);

            var gl = GlAccountService.Current;
            return new CompanyVatSnapshot(gl.IsVatRegistered, gl.VatRateDecimal);
        }
        catch
        {
            // خطاهای مربوط به اتصال بانک در اینجا بی‌صدا رد می‌شوند و مقدار پیش‌فرض
            // «ثبت‌نشده» برگردانده می‌شود.
            return new CompanyVatSnapshot(false, 0m);
        }
    }

    /// <summary>
    /// علاوه بر <see cref="RefreshAsync"/>، در صورت ثبت‌نام مالیاتی، اگر نرخ VAT از
    /// <see cref="GlAccountService"/> صفر باشد، از نرخ پیش‌فرض فعال جدول TaxRates استفاده می‌کند.
    /// </summary>
    public static async Task<CompanyVatSnapshot> RefreshWithTaxRateFallbackAsync(CancellationToken ct = default)
    {
        var snapshot = await RefreshAsync(ct).ConfigureAwait(false);

        if (!snapshot.IsRegistered || snapshot.VatRateDecimal > 0m)
            return snapshot;

        try
        {
            var connectionString = BackOfficeConnection.Resolve(null);
            await using var conn = new SqliteConnection(connectionString);
            await conn.OpenAsync(ct).ConfigureAwait(false);

            await using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
                SELECT RatePercent
                FROM TaxRates
                WHERE IsDefault = 1
                  AND IsActive = 1
                ORDER BY Code
                LIMIT 1;";

            var result = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
            if (result is null || result is DBNull)
                return snapshot;

            var ratePercent = Convert.ToDecimal(result, System.Globalization.CultureInfo.InvariantCulture);
            if (ratePercent <= 0m)
                return snapshot;

            return snapshot with { VatRateDecimal = ratePercent / 100m };
        }
        catch
        {
            // در صورت بروز خطا، همان snapshot قبلی برگردانده می‌شود (بدون VAT).
            return snapshot;
        }
    }
}
