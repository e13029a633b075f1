/*
 * A single const message, joined from two literals at compile time, saying that payroll reports
 * are not included.
 */
namespace RetailERP.Application.UseCases.Compliance;

public static class PayrollComplianceUnavailable
{
    public const string Message =
        "Payroll SARS reports (EMP201, EMP501, IRP5) are not included in Silica Accounts Lite. " +
        "Use your payroll application separately.";
}
