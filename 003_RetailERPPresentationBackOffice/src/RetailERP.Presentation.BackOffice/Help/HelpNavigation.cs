/*
 * Opens the help guide as a modal window and holds the table of help topics and the section ids
 * callers use to point into it. A caller passes an owner window plus an optional section id or
 * search text to Open, which hands both unchanged to HelpWindow. HelpWindow can read the topic
 * table through GetTopics. Each topic pairs an id with a display title and a string of search
 * words. The ids in the table are meant to match the constants in Sections, so the two lists must
 * be edited together.
 */
using System.Linq;
using System.Windows;
using RetailERP.Presentation.BackOffice.Views.Help;

namespace RetailERP.Presentation.BackOffice.Help;

/// <summary>
/// Opens the help guide (<see cref="HelpWindow"/>), optionally at a section or with a search query.
/// </summary>
public static class HelpNavigation
{
    /// <summary>
    /// Owner may be null, in which case the help window is shown without an owner. sectionId and
    /// searchQuery both default to null, so Open(owner) opens the guide with no section or search
    /// requested.
    /// </summary>
    public static void Open(Window? owner, string? sectionId = null, string? searchQuery = null)
    {
        // Both optional values go straight to the HelpWindow constructor. This method does not
        // check that sectionId names a known topic, and does not decide what happens when both
        // values are given.
        var window = new HelpWindow(sectionId, searchQuery)
        {
            Owner = owner
        };
        // ShowDialog is modal and blocks the calling code until the user closes the help window,
        // so anything after a call to Open runs only after help is dismissed.
        window.ShowDialog();
    }

    /// <summary>
    /// Returns the static Topics array itself rather than a copy, so each call yields the same
    /// instance in the same order.
    /// </summary>
    internal static HelpTopic[] GetTopics() => Topics;

    /// <summary>A help topic shown in <see cref="HelpWindow"/> navigation.</summary>
    internal sealed class HelpTopic
    {
        /// <summary>
        /// The constructor stores the three strings as given, with no null or format checks. The
        /// read-only properties make a topic immutable after construction.
        /// </summary>
        public HelpTopic(string id, string title, string keywords)
        {
            Id = id;
            Title = title;
            Keywords = keywords;
        }

        public string Id { get; }
        public string Title { get; }
        /// <summary>
        /// Keywords is one space-separated string, for example "payment receipt allocate invoice".
        /// Matching a search query against it is left to the code that reads the topics.
        /// </summary>
        public string Keywords { get; }

        /// <summary>
        /// ToString returns the title, so any control or string formatting that falls back on
        /// ToString shows text such as "7.2 Quotation" rather than the type name.
        /// </summary>
        public override string ToString() => Title;
    }

    /// <summary>
    /// The order of this array is the order topics are returned by GetTopics. The numbering in
    /// titles such as "9.2 GRV" is literal text, not derived from position, so moving an entry does
    /// not renumber it. Each id must equal a Sections constant for links to that section to find
    /// the topic. Every id here has a matching constant, but Pos, Optional, SerialTracking and
    /// KeyboardPos in Sections have no entry in this list. The readonly modifier stops the field
    /// being reassigned but not its elements being replaced.
    /// </summary>
    internal static readonly HelpTopic[] Topics =
    [
        new("intro", "1. Introduction", "introduction overview welcome start guide"),
        new("packages", "2. What Lite includes & your licence", "licence key cipc register activate lite free upgrade one company one user"),
        new("first-run", "3. First run & setup", "install startup login database localdb admin password"),
        new("company-setup", "3.3 Company Setup", "company vat number login password setup"),
        new("navigation", "4. How to navigate", "menu flyout module navigation multiple windows taskbar minimize"),
        new("master-data", "5. Master Data", "products customers suppliers import email smtp audit trail"),
        new("email-setup", "5.1 Email / SMTP setup", "email smtp gmail app password google 2-step verification invoice statement"),
        new("product-pricing", "Product pricing", "calculate pricing markup cost sell vat save product"),
        new("inventory", "6. Inventory", "stock take adjustment transfer price list on hand purchase price correction cost markup margin sku"),
        new("sales", "7. Sales", "sales quotation order invoice proforma pipeline email"),
        new("sales-quotation", "7.2 Quotation", "quotation quote price customer convert proforma"),
        new("import-supplier-quote", "Import Supplier Quote", "supplier quote excel csv import quotation markup unitpr cost used vat"),
        new("sales-order", "7.3 Sales Order", "sales order delivery import quotation"),
        new("sales-proforma", "7.4 Proforma Invoice", "proforma pf invoice convert quotation bypass sales order delete admin"),
        new("sales-invoice", "7.5 Invoice", "invoice tax print accept stock debtors email"),
        new("reprint-document", "Reprint Document", "reprint quotation sales order proforma invoice credit note print preview email"),
        new("sales-register", "Sales Register", "sales register report from to date single day period"),
        new("debtors", "8. Debtors", "debtor customer account statement aging credit note"),
        new("debtors-payment", "Customer payment", "payment receipt allocate invoice"),
        new("debtors-cancel-payment", "Cancel customer payment", "reverse receipt duplicate payment cancel cash card eft bank"),
        new("allocate-payments", "Allocate Payments", "allocate unallocated receipt credit open invoices"),
        new("debtors-statement", "Customer Statement", "customer statement credit note cn credit column balance ledger email"),
        new("debtors-account-recon", "Debtor account reconciliation", "customer recon outstanding credit note receipt formula"),
        new("suppliers", "9. Suppliers / Creditors", "supplier creditor purchase pay account enquiry"),
        new("creditor-account-recon", "Creditor account reconciliation", "supplier recon grv debit note payment formula outstanding"),
        new("general-ledger-help", "General Ledger", "ledger account movements coa chart transactions"),
        new("purchase-order", "9.1 Purchasing pipeline", "purchase order po grv srv"),
        new("grv", "9.2 GRV", "goods received voucher stock supplier invoice capital asset"),
        new("srv", "9.3 SRV", "service receipt expense non-stock"),
        new("fixed-assets", "9b. Fixed Assets", "asset register depreciation disposal capital furniture equipment 1500"),
        new("fixed-assets-register", "Register fixed asset", "register asset acquisition opening balance category"),
        new("fixed-assets-depreciation", "Run depreciation", "depreciation monthly accumulated expense expense"),
        new("fixed-assets-disposal", "Dispose asset", "sell scrap disposal gain loss"),
        new("fixed-assets-tax", "Fixed assets & tax", "capital allowances sars tax worksheet depreciation"),
        new("accounting-basics", "10. Accounting basics", "beginner non-accountant double entry debit credit plain english"),
        new("basics-what-is-double-entry", "What is double-entry?", "dual entry bookkeeping two sides balance journal"),
        new("basics-debit-credit", "Debits and credits", "debit credit dr cr asset liability income expense"),
        new("basics-what-system-posts", "What Silica Accounts Lite posts", "invoice grv srv payment journal automatic ledger"),
        new("basics-month-end", "Month-end checklist", "close period trial balance bank reconcile vat month end"),
        new("basics-opening-balances", "Opening balances", "start new year go live opening balance stock debtors"),
        new("accounting", "10b. Accounting menu", "journal ledger trial balance general ledger journal entries period close year-end bank csv import email"),
        new("monthly-budget", "10c. Monthly Budget", "budget vs actual monthly budget drawings directors loans variance p1 p12"),
        new("bank-transfers", "Bank Transfers", "transfer between bank accounts journal from to petty cash"),
        new("month-end-howto", "Month-End How-To", "month end close period bank reconcile csv auto-match trial balance checklist"),
        new("year-end-howto", "Year-End How-To", "year end close period 12 retained earnings preview execute"),
        new("basics-bank-recon", "Bank reconciliation", "bank statement reconcile csv import fnb capitec absa nedbank auto-match email"),
        new("sars", "11. SARS Compliance", "vat201 irp6 tax worksheet efiling sars"),
        new("sars-vat", "11.1 VAT tab", "vat output input schedule reconciliation csv"),
        new("vat-periods", "VAT periods (Category A / B)", "vat summary period category a b two-monthly bi-monthly dec jan feb mar monthly"),
        new("backup", "12. Backup & restore", "backup restore usb database five years sars records"),
        new("permissions", "13. Your login", "login password change admin forgot recovery"),
        new("keyboard", "14. Keyboard shortcuts", "keyboard tab enter f2 shortcut navigation grid column resize"),
        new("keyboard-grid", "14.1 Transaction grids", "grid tab enter arrow line item data entry"),
        new("troubleshooting", "15. Troubleshooting", "error problem fix licence localdb startup email smtp gmail app password backup"),
        new("appendix", "Appendix", "quick reference workflow file locations email budget"),
    ];

    /// <summary>Well-known section ids for <see cref="HelpWindow"/> navigation.</summary>
    public static class Sections
    {
        /// <summary>
        /// These are const fields, so C# copies their values into calling code at compile time.
        /// Changing a value here therefore needs the callers rebuilt, and the same value must also
        /// be changed in the matching Topics entry.
        /// </summary>
        public const string Intro = "intro";
        public const string Packages = "packages";
        public const string FirstRun = "first-run";
        public const string CompanySetup = "company-setup";
        public const string Navigation = "navigation";
        public const string MasterData = "master-data";
        public const string EmailSetup = "email-setup";
        public const string ProductPricing = "product-pricing";
        public const string Inventory = "inventory";
        public const string Sales = "sales";
        public const string SalesQuotation = "sales-quotation";
        public const string ImportSupplierQuote = "import-supplier-quote";
        public const string SalesOrder = "sales-order";
        public const string SalesProforma = "sales-proforma";
        public const string SalesInvoice = "sales-invoice";
        public const string ReprintDocument = "reprint-document";
        public const string SalesRegister = "sales-register";
        /// <summary>
        /// "pos" has no topic in the Topics array, so opening help at Pos relies on however
        /// HelpWindow treats an id with no topic.
        /// </summary>
        public const string Pos = "pos";
        public const string Debtors = "debtors";
        public const string DebtorsPayment = "debtors-payment";
        public const string DebtorsCancelPayment = "debtors-cancel-payment";
        public const string AllocatePayments = "allocate-payments";
        public const string DebtorsAccountRecon = "debtors-account-recon";
        public const string DebtorsStatement = "debtors-statement";
        public const string Suppliers = "suppliers";
        public const string CreditorAccountRecon = "creditor-account-recon";
        /// <summary>
        /// The value "general-ledger-help" differs from the constant name GeneralLedger. Callers
        /// should use the constant rather than a typed string so the two cannot drift apart.
        /// </summary>
        public const string GeneralLedger = "general-ledger-help";
        public const string PurchaseOrder = "purchase-order";
        public const string Grv = "grv";
        public const string Srv = "srv";
        public const string FixedAssets = "fixed-assets";
        public const string FixedAssetsRegister = "fixed-assets-register";
        public const string FixedAssetsDepreciation = "fixed-assets-depreciation";
        public const string FixedAssetsDisposal = "fixed-assets-disposal";
        public const string FixedAssetsTax = "fixed-assets-tax";
        public const string AccountingBasics = "accounting-basics";
        /// <summary>
        /// Several constant names are shorter than their ids, as with BasicsDoubleEntry for
        /// "basics-what-is-double-entry". The id string is what must match Topics, not the name.
        /// </summary>
        public const string BasicsDoubleEntry = "basics-what-is-double-entry";
        public const string BasicsDebitCredit = "basics-debit-credit";
        public const string BasicsWhatSystemPosts = "basics-what-system-posts";
        public const string BasicsMonthEnd = "basics-month-end";
        public const string BasicsOpeningBalances = "basics-opening-balances";
        public const string Accounting = "accounting";
        public const string MonthlyBudget = "monthly-budget";
        public const string BankTransfers = "bank-transfers";
        public const string MonthEndHowTo = "month-end-howto";
        public const string YearEndHowTo = "year-end-howto";
        /// <summary>
        /// BankRecon maps to "basics-bank-recon", which sits with the accounting-basics ids rather
        /// than under a bank prefix.
        /// </summary>
        public const string BankRecon = "basics-bank-recon";
        public const string Sars = "sars";
        public const string SarsVat = "sars-vat";
        public const string VatPeriods = "vat-periods";
        public const string Backup = "backup";
        /// <summary>
        /// "optional" and "serial-tracking" have no entries in the Topics array.
        /// </summary>
        public const string Optional = "optional";
        public const string SerialTracking = "serial-tracking";
        public const string Permissions = "permissions";
        public const string Keyboard = "keyboard";
        public const string KeyboardGrid = "keyboard-grid";
        /// <summary>
        /// "keyboard-pos" has no entry in the Topics array, while Keyboard and KeyboardGrid do.
        /// </summary>
        public const string KeyboardPos = "keyboard-pos";
        public const string Troubleshooting = "troubleshooting";
        /// <summary>
        /// Appendix is the last entry in both this class and the Topics array. Other entries follow
        /// a different order in the two lists, as with DebtorsAccountRecon and DebtorsStatement, so
        /// order here does not affect navigation order.
        /// </summary>
        public const string Appendix = "appendix";
    }
}
