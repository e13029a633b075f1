/*
 * Maps dates onto a financial year that starts in a configurable month, and every entry point
 * first passes the start month through Normalize.
 */
namespace RetailERP.Application.Accounting;

public static class FinancialYearCalendar
{
    public const int DefaultStartMonth = 3;

    /// <summary>
    /// Out-of-range months such as 0 or 13 become the default March start rather than failing.
    /// </summary>
    public static int Normalize(int startMonth) =>
        startMonth is >= 1 and <= 12 ? startMonth : DefaultStartMonth;

    public static int EndMonth(int startMonth) =>
        Normalize(startMonth) == 1 ? 12 : Normalize(startMonth) - 1;

    public static int FinancialYearFor(DateTime date, int startMonth)
    {
        var m = Normalize(startMonth);
        return date.Month >= m ? date.Year : date.Year - 1;
    }

    /// <summary>1-based month index within the financial year.</summary>
    public static int PeriodNumberFor(DateTime date, int startMonth)
    {
        var m = Normalize(startMonth);
        // Adding 12 before the modulo keeps the result positive: with a March start, February
        // gives (2-3+12)%12+1 = 12 and March gives 1.
        return (date.Month - m + 12) % 12 + 1;
    }

    public static (DateTime Start, DateTime End) YearRange(int financialYear, int startMonth)
    {
        var m = Normalize(startMonth);
        var start = new DateTime(financialYear, m, 1);
        return (start, start.AddYears(1).AddDays(-1));
    }

    public static string MonthName(int month) =>
        System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat.GetMonthName(Normalize(month));

    public static string Describe(int startMonth) =>
        $"{MonthName(startMonth)} to {MonthName(EndMonth(startMonth))}";
}
