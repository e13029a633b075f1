/*
 * Holds one editable journal line for data binding, and each setter raises a change notification.
 * IsBlank, GetSignedAmountOrNull and ToValueOrNull each read the same four fields in a different
 * way. ToValueOrNull gives a JournalLineValue only when there is an account and a non-zero amount.
 * TryResolveSearchSelection sets Account from typed search text, matched against a list of picks.
 */
using System.Collections.ObjectModel;
using RetailERP.Presentation.BackOffice.Services;

namespace RetailERP.Presentation.BackOffice.Views.Accounting;

public sealed class JournalLineRow : BindableBase
{
    private AccountPick? _account;
    private string? _description;
    private decimal? _debit;
    private decimal? _credit;

    public AccountPick? Account
    {
        get => _account;
        set { _account = value; OnPropertyChanged(); }
    }

    public string? Description
    {
        get => _description;
        set { _description = value; OnPropertyChanged(); }
    }

    public decimal? Debit
    {
        get => _debit;
        set { _debit = value; OnPropertyChanged(); }
    }

    public decimal? Credit
    {
        get => _credit;
        set { _credit = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Null and zero amounts count the same here. A row with 0 debit, 0 credit, no account and a
    /// whitespace description is blank.
    /// </summary>
    public bool IsBlank =>
        Account is null &&
        string.IsNullOrWhiteSpace(Description) &&
        (Debit ?? 0m) == 0m &&
        (Credit ?? 0m) == 0m;

    /// <summary>
    /// Returns null only when both amounts are null; otherwise it returns debit minus credit. For
    /// example, Debit null and Credit 40 gives -40, while Debit 0 with Credit null gives 0, not
    /// null.
    /// </summary>
    public decimal? GetSignedAmountOrNull()
    {
        if (Debit is null && Credit is null)
            return null;

        return (Debit ?? 0m) - (Credit ?? 0m);
    }

    public JournalLineValue? ToValueOrNull()
    {
        var debit = Debit ?? 0m;
        var credit = Credit ?? 0m;
        // A row with no account, or with both amounts null or zero, yields null. A row with both
        // amounts non-zero passes both through unchanged.
        if (Account is null || (debit == 0m && credit == 0m))
            return null;

        return new JournalLineValue(
            Account.PostingAccountId,
            debit,
            credit,
            string.IsNullOrWhiteSpace(Description) ? null : Description.Trim(),
            Account.TargetKind,
            Account.TargetCode,
            Account.TargetName);
    }

    public void TryResolveSearchSelection(string? typed, ObservableCollection<AccountPick> source)
    {
        var text = (typed ?? string.Empty).Trim();
        if (text.Length == 0)
        {
            Account = null;
            return;
        }

        // The comparison ignores case, and the first pick in list order wins.
        var exact = source.FirstOrDefault(a =>
            string.Equals(a.Display, text, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(a.TargetCode, text, StringComparison.OrdinalIgnoreCase));
        if (exact is not null)
        {
            Account = exact;
            return;
        }

        // Take(2) is enough to tell one match from several. Zero matches or two or more matches
        // clear Account; for example, typing 100 when both 1000 and 1001 contain it leaves no
        // account selected.
        var matches = source
            .Where(a =>
                a.Display.Contains(text, StringComparison.OrdinalIgnoreCase) ||
                a.TargetCode.Contains(text, StringComparison.OrdinalIgnoreCase) ||
                a.TargetName.Contains(text, StringComparison.OrdinalIgnoreCase))
            .Take(2)
            .ToList();

        Account = matches.Count == 1 ? matches[0] : null;
    }
}
