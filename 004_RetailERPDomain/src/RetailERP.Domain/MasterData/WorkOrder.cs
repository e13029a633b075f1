/*
 * Tracks a workshop job for a customer, optionally tied to one of their assets, with a title,
 * fault description, status, priority and creation time. The constructor validates the customer
 * and title, trims the text and always starts the job in the Logged status. After that, status and
 * priority change only through the two methods, which accept any enum value. So any status can
 * follow any other, and closing or cancelling is not enforced here.
 */
using RetailERP.Domain.Common;

namespace RetailERP.Domain.Workshop
{
    public sealed class WorkOrder : EntityBase
    {
        public WorkOrder(
            Guid customerId,
            string title,
            WorkOrderPriority priority = WorkOrderPriority.Normal,
            Guid? customerAssetId = null,
            string? faultDescription = null,
            DateTime? utcCreated = null)
        {
            if (customerId == Guid.Empty)
                throw new BusinessException("CustomerId is required.");
            if (string.IsNullOrWhiteSpace(title))
                throw new BusinessException("Work order title is required.");

            CustomerId = customerId;
            CustomerAssetId = customerAssetId;
            Title = title.Trim();
            // A blank fault description is stored as null, not as an empty string.
            FaultDescription = string.IsNullOrWhiteSpace(faultDescription) ? null : faultDescription.Trim();
            Priority = priority;
            Status = WorkOrderStatus.Logged;
            // When no time is passed, DateTime.UtcNow is read directly, not through IClock, so
            // tests that need a fixed time must pass utcCreated.
            UtcCreated = utcCreated ?? DateTime.UtcNow;
        }

        public Guid CustomerId { get; private set; }
        public Guid? CustomerAssetId { get; private set; }
        public string Title { get; private set; }
        public string? FaultDescription { get; private set; }
        public WorkOrderStatus Status { get; private set; }
        public WorkOrderPriority Priority { get; private set; }
        public DateTime UtcCreated { get; private set; }

        public void ChangeStatus(WorkOrderStatus newStatus)
        {
            // The new status is assigned as given, so Completed can go back to Logged, and a cast
            // number outside the enum is accepted too.
            Status = newStatus;
        }

        public void ChangePriority(WorkOrderPriority newPriority)
        {
            Priority = newPriority;
        }
    }

    /// <summary>
    /// Numbering starts at 1, so default(WorkOrderStatus), which is 0, matches no named status; the
    /// constructor avoids it by setting Logged.
    /// </summary>
    public enum WorkOrderStatus
    {
        Logged = 1,
        Diagnosing = 2,
        Quoted = 3,
        Approved = 4,
        InProgress = 5,
        WaitingForParts = 6,
        ReadyForCollection = 7,
        Completed = 8,
        Cancelled = 9
    }

    /// <summary>
    /// Also numbered from 1, so the constructor's default of Normal is 2 and not the enum's zero
    /// value.
    /// </summary>
    public enum WorkOrderPriority
    {
        Low = 1,
        Normal = 2,
        High = 3,
        Critical = 4
    }
}
