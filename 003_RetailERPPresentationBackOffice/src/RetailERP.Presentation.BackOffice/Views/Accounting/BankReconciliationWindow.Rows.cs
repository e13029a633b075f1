/*
 * Holds the row types used by the bank reconciliation window: items for the bank account list, and
 * journal line rows that carry both raw values and preformatted date and amount text for display.
 */
using System.Windows;

namespace RetailERP.Presentation.BackOffice.Views.Accounting;

public partial class BankReconciliationWindow : Window
{
    private List<BankAccountItem> _bankAccountItems = new();

    private sealed class BankAccountItem
    {
        public Guid Id { get; set; }
        public Guid GLAccountId { get; set; }
        public string Name { get; set; } = string.Empty;
        public string AccountNumber { get; set; } = string.Empty;
        public string BankName { get; set; } = string.Empty;

        /// <summary>
        /// For example, Name "Main", BankName "Bank" and AccountNumber "123" show as "Main — Bank
        /// 123".
        /// </summary>
        public string DisplayLabel => $"{Name} — {BankName} {AccountNumber}";
    }

    private sealed class JournalLineRow
    {
        public Guid JournalEntryId { get; set; }
        public Guid JournalLineId { get; set; }
        public DateTime EntryDate { get; set; }
        public string Reference { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public decimal Amount { get; set; }
        public string DateDisplay { get; set; } = string.Empty;
        public string AmountDisplay { get; set; } = string.Empty;
    }
}
