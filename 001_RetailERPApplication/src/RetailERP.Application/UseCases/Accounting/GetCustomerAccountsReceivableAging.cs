using System;

using System.Collections.Generic;

using System.Linq;

using System.Threading;

using System.Threading.Tasks;

using RetailERP.Application.Abstractions.Persistence;

using RetailERP.Application.Dtos.Accounting;

using RetailERP.Application.Dtos.Customers;

namespace RetailERP.Application.UseCases.Accounting;

/// <summary>

/// Computes an aging breakdown for a customer based on UNSETTLED INVOICE balances.

/// Buckets are measured from invoice date up to a chosen as-of date.

///

/// Constraints:

/// - Uses Customer Ledger (CustomerOutstandingInvoices), not General Ledger balances

/// - Does not modify any ledger / stock tables

/// </summary>

public sealed class GetCustomerAccountsReceivableAging

{

    private readonly IAccountingRepository _accounting;

    private readonly ICustomerRepository _customers;



    public GetCustomerAccountsReceivableAging(

        IAccountingRepository accounting,

        ICustomerRepository customers)

    {

        _accounting = accounting ?? throw new ArgumentNullException(nameof(accounting));

        _customers = customers ?? throw new ArgumentNullException(nameof(customers));

    }



    /// <summary>

    /// Computes the aging breakdown for the given customer.

    ///

    /// as-of-date rule

    /// - Uses the period END date as the maximum as-of cutoff (so future-dated receipts/invoices are excluded)

    /// - If no as-of date is supplied (or if it's beyond the period end), the period end is used

    /// </summary>

    public async Task<Result> ExecuteAsync(

        string customerCode,

        string accountsReceivableAccountCode = "1200",

        DateTime? asOfUtc = null,

        int bucket1Days = 30,

        int bucket2Days = 60,

        int bucket3Days = 90,

        int bucket4Days = 120,

        CancellationToken ct = default)

    {

        if (string.IsNullOrWhiteSpace(customerCode))

            throw new ArgumentException("customerCode is required.", nameof(customerCode));



        if (string.IsNullOrWhiteSpace(accountsReceivableAccountCode))

            throw new ArgumentException("accountsReceivableAccountCode is required.", nameof(accountsReceivableAccountCode));



        // Four increasing boundaries give five buckets; the fifth is everything beyond the last boundary.

        if (bucket1Days <= 0 || bucket2Days <= bucket1Days || bucket3Days <= bucket2Days || bucket4Days <= bucket3Days)

            throw new ArgumentException("Bucket day boundaries must be increasing (e.g. 30,60,90,120).");



        string custCode = customerCode.Trim();

        string arCode = accountsReceivableAccountCode.Trim();



        // Determine the maximum as-of cutoff from the current financial period end.

        // This prevents viewing/aggregating using posting dates beyond the period window.

        FinancialPeriodDto? period = await _accounting.GetCurrentFinancialPeriodAsync(ct).ConfigureAwait(false);

        if (period == null)

            throw new InvalidOperationException("No active financial period found. Customer aging cannot be generated.");



        DateTime periodEndUtc = period.EndDate.Date;

        DateTime requestedOrDefault = (asOfUtc ?? periodEndUtc).Date;

        DateTime clamped = requestedOrDefault > periodEndUtc ? periodEndUtc : requestedOrDefault;

        DateTime asOfDate = clamped.Date;



        // Guard: only compute aging if the control account exists in Chart of Accounts.

        AccountDto? ar = await _accounting.GetAccountByCodeAsync(arCode, ct).ConfigureAwait(false);

        if (ar == null)

            throw new InvalidOperationException($"Accounts Receivable control account ({arCode}) not found in Chart of Accounts.");



        // Resolve customer

        IReadOnlyList<CustomerDto> customers = await _customers.SearchAsync(custCode, ct).ConfigureAwait(false);

        CustomerDto? exact = customers.FirstOrDefault(c =>

            string.Equals((c.CustomerCode ?? string.Empty).Trim(), custCode, StringComparison.OrdinalIgnoreCase));



        CustomerDto? customer = exact ?? customers.FirstOrDefault();

        if (customer == null)

            throw new InvalidOperationException($"Customer not found by code: '{custCode}'.");



        // Pull all outstanding invoices for this customer as-of the effective cutoff date.

        IReadOnlyList<CustomerOutstandingInvoiceDto> invoices =

            await _accounting.GetCustomerOutstandingInvoicesAsync(customer.Id, asOfDate, ct).ConfigureAwait(false);



        decimal b0_30 = 0m;

        decimal b31_60 = 0m;

        decimal b61_90 = 0m;

        decimal b91_120 = 0m;

        decimal over120 = 0m;



        foreach (CustomerOutstandingInvoiceDto inv in invoices)

        {

            if (inv.OutstandingAmount <= 0m)

                continue;



            // Age is measured at day granularity, based on invoice date vs as-of date.

            int ageDays = (asOfDate - inv.InvoiceDate.Date).Days;

            if (ageDays < 0)

                continue;



            // Buckets are "upper bound inclusive".

            // Example: age = 30 => bucket 0-30; age = 31 => bucket 31-60.

            if (ageDays <= bucket1Days)

            {

                b0_30 += inv.OutstandingAmount;

            }

            else if (ageDays <= bucket2Days)

            {

                b31_60 += inv.OutstandingAmount;

            }

            else if (ageDays <= bucket3Days)

            {

                b61_90 += inv.OutstandingAmount;

            }

            else if (ageDays <= bucket4Days)

            {

                b91_120 += inv.OutstandingAmount;

            }

            else

            {

                over120 += inv.OutstandingAmount;

            }

        }



        // Round after aggregation.

        b0_30 = Math.Round(b0_30, 2, MidpointRounding.AwayFromZero);

        b31_60 = Math.Round(b31_60, 2, MidpointRounding.AwayFromZero);

        b61_90 = Math.Round(b61_90, 2, MidpointRounding.AwayFromZero);

        b91_120 = Math.Round(b91_120, 2, MidpointRounding.AwayFromZero);

        over120 = Math.Round(over120, 2, MidpointRounding.AwayFromZero);



        decimal invoiceTotal = b0_30 + b31_60 + b61_90 + b91_120 + over120;



        decimal owedToCustomer = await GetMoneyOwedToCustomerAsync(

            customer.Id,

            custCode,

            asOfDate,

            ct).ConfigureAwait(false);



        decimal net = Math.Round(invoiceTotal - owedToCustomer, 2, MidpointRounding.AwayFromZero);



        return new Result(b0_30, b31_60, b61_90, b91_120, over120, net, owedToCustomer);

    }



    /// <summary>

    /// Net money the business owes the customer (client ledger credit balance).

    /// Combines unused customer take-on credit and unallocated receipts.

    /// </summary>

    private async Task<decimal> GetMoneyOwedToCustomerAsync(

        Guid customerId,

        string customerCode,

        DateTime asOfDate,

        CancellationToken ct)

    {

        decimal takeOnLeft = await _accounting

            .GetCustomerTakeOnCreditRemainingAsync(customerId, asOfDate, ct)

            .ConfigureAwait(false);



        IReadOnlyList<CustomerReceiptSummaryDto> receipts =

            await _customers.SearchCustomerReceiptsAsync(customerCode, false, null, ct).ConfigureAwait(false);



        decimal unallocatedReceipts = 0m;

        foreach (CustomerReceiptSummaryDto receipt in receipts)

        {

            if (receipt.IsReversed || receipt.CustomerId != customerId)

                continue;

            if (receipt.ReceiptDateUtc.Date > asOfDate)

                continue;



            IReadOnlyList<CustomerReceiptAllocationDto> allocations =

                (await _customers

                        .GetCustomerReceiptAllocationsByReferenceAsync(customerId, receipt.ReceiptReference, ct)

                        .ConfigureAwait(false))

                    .Where(a => a.InvoiceDate.Date <= asOfDate)

                    .ToList();



            decimal allocatedTotal = allocations.Sum(a => a.PaidAmount + a.DiscountAmount);

            decimal leftOnReceipt = receipt.TotalAmount - allocatedTotal;

            if (leftOnReceipt > 0.005m)

                unallocatedReceipts += leftOnReceipt;

        }



        return Math.Round(takeOnLeft + unallocatedReceipts, 2, MidpointRounding.AwayFromZero);

    }



    public sealed record Result(

        decimal Bucket0To30,

        decimal Bucket31To60,

        decimal Bucket61To90,

        decimal Bucket91To120,

        decimal BucketOver120,

        decimal Total,

        decimal OwedToCustomer = 0m);

}
