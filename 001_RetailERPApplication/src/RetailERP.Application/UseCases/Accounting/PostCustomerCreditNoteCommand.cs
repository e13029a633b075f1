using System;
using System.Collections.Generic;

namespace RetailERP.Application.UseCases.Accounting
{
    /// <summary>One line of a customer credit note.</summary>
    public class CreditNoteLineRequest
    {
        /// <summary>Optional inventory product.</summary>
        public Guid? ProductId { get; init; }
        public string Description { get; init; } = string.Empty;
        public decimal Quantity { get; init; }
        public decimal UnitPrice { get; init; }
        public Guid? VatCodeId { get; init; }
        public decimal VatRate { get; init; }
    }

    public class PostCustomerCreditNoteCommand
    {
        public Guid CustomerId { get; init; }
        /// <summary>Optional original invoice.</summary>
        public Guid? OriginalInvoiceId { get; init; }
        public string Reason { get; init; } = string.Empty;
        public DateTime CreditNoteDate { get; init; }
        public string CreatedByUserId { get; init; } = string.Empty;
        public IReadOnlyList<CreditNoteLineRequest> Lines { get; init; } = Array.Empty<CreditNoteLineRequest>();
        /// <summary>When true, marks the linked invoice as “Fully credited” after posting.</summary>
        public bool MarkInvoiceFullyCredited { get; init; }

        /// <summary>
        /// Serialised items returned by inventory product (key = ProductId).
        /// </summary>
        public IReadOnlyDictionary<Guid, IReadOnlyList<string>>? SerialNumbersByProduct { get; init; }
    }
}
