/*
 * Decides which ledger control account a payment method posts to and checks account codes against
 * that choice. Cash on hand is exactly 1100, and bank is 1110 or any code starting with 111. Each
 * check treats null as empty, trims the code and ignores case. CASH goes to cash and other methods
 * go to bank, though validation rejects methods it does not list.
 */
using RetailERP.Domain.Enums;

namespace RetailERP.Application.Dtos.Accounting;

/// <summary>Control-account rules for payment journals: cash vs bank accounts.</summary>
public static class PaymentAccountCodes
{
    public const string CashOnHand = "1100";
    public const string BankCurrentAccount = "1110";

    /// <summary>
    /// An unlisted method falls to the bank account here, while ValidateAccountForMethod throws for
    /// it.
    /// </summary>
    public static string GetDefaultAccountCode(PaymentMethod paymentMethod) =>
        paymentMethod switch
        {
            PaymentMethod.CASH => CashOnHand,
            _ => BankCurrentAccount
        };

    public static bool IsCashAccount(string? accountCode) =>
        string.Equals((accountCode ?? string.Empty).Trim(), CashOnHand, StringComparison.OrdinalIgnoreCase);

    public static bool IsBankAccount(string? accountCode)
    {
        var code = (accountCode ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(code))
            return false;
        if (IsCashAccount(code))
            return false;

        // The prefix test widens the match: "1115" counts as bank, but "1200" and "1100" do not.
        return string.Equals(code, BankCurrentAccount, StringComparison.OrdinalIgnoreCase)
               || code.StartsWith("111", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Throws InvalidOperationException when the code fails the method's check, and label only
    /// shapes the message; for example, CARD with "1100" fails.
    /// </summary>
    public static void ValidateAccountForMethod(string? accountCode, PaymentMethod paymentMethod, string label)
    {
        var code = (accountCode ?? string.Empty).Trim();

        switch (paymentMethod)
        {
            case PaymentMethod.CASH:
                if (!IsCashAccount(code))
                    throw new InvalidOperationException(
                        $"Invalid cash {label} account ({CashOnHand} — Cash on Hand required).");
                break;
            case PaymentMethod.CARD:
            case PaymentMethod.BANK:
                if (!IsBankAccount(code))
                    throw new InvalidOperationException(
                        $"Invalid {paymentMethod} {label} account ({BankCurrentAccount} — Bank Current Account required).");
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(paymentMethod));
        }
    }

    /// <summary>Filter GL account list for a payment method (dropdown UX).</summary>
    public static IReadOnlyList<T> FilterAccountsForMethod<T>(
        IEnumerable<T> accounts,
        PaymentMethod paymentMethod,
        Func<T, string?> codeSelector)
    {
        // Returns a new list in input order, using the same cash/bank split as
        // GetDefaultAccountCode.
        return paymentMethod switch
        {
            PaymentMethod.CASH => accounts.Where(a => IsCashAccount(codeSelector(a))).ToList(),
            _ => accounts.Where(a => IsBankAccount(codeSelector(a))).ToList()
        };
    }
}
