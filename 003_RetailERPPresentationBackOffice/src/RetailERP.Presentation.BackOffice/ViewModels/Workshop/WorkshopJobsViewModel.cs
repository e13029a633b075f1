/*
 * Holds the fields of one workshop job for data binding and submits them as a single create
 * command. Each setter stores its value and raises PropertyChanged. CreateJobAsync sends the
 * current values through a handler from WorkshopBootstrap. It reports progress and failure through
 * IsBusy and LastError instead of throwing.
 */
using RetailERP.Application.UseCases.Workshop;
using RetailERP.Presentation.BackOffice.Bootstrap;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace RetailERP.Presentation.BackOffice.ViewModels.Workshop;

public sealed class WorkshopJobsViewModel : INotifyPropertyChanged
{
    private string _jobNumber = string.Empty;
    private Guid _customerId = Guid.Empty;
    private string _customerName = string.Empty;
    private string _assetDescription = string.Empty;
    private string _status = "New";
    private string _priority = "Normal";
    /// <summary>
    /// Captured when the view model is constructed, not when the job is submitted, so a form left
    /// open keeps its original creation time unless CreatedUtc is set again.
    /// </summary>
    private DateTime _createdUtc = DateTime.UtcNow;
    private DateTime? _dueUtc;
    private string? _notes;
    private bool _isBusy;
    private string _lastError = string.Empty;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Null is stored as an empty string so the command never receives null for these text fields.
    /// PropertyChanged fires on every set, even when the value is unchanged.
    /// </summary>
    public string JobNumber { get => _jobNumber; set { _jobNumber = value ?? string.Empty; OnPropertyChanged(); } }
    public Guid CustomerId { get => _customerId; set { _customerId = value; OnPropertyChanged(); } }
    public string CustomerName { get => _customerName; set { _customerName = value ?? string.Empty; OnPropertyChanged(); } }
    public string AssetDescription { get => _assetDescription; set { _assetDescription = value ?? string.Empty; OnPropertyChanged(); } }
    public string Status { get => _status; set { _status = value ?? string.Empty; OnPropertyChanged(); } }
    public string Priority { get => _priority; set { _priority = value ?? string.Empty; OnPropertyChanged(); } }
    public DateTime CreatedUtc { get => _createdUtc; set { _createdUtc = value; OnPropertyChanged(); } }
    public DateTime? DueUtc { get => _dueUtc; set { _dueUtc = value; OnPropertyChanged(); } }
    public string? Notes { get => _notes; set { _notes = value; OnPropertyChanged(); } }

    public bool IsBusy { get => _isBusy; private set { _isBusy = value; OnPropertyChanged(); } }
    public string LastError { get => _lastError; private set { _lastError = value ?? string.Empty; OnPropertyChanged(); } }

    public async Task<bool> CreateJobAsync(CancellationToken ct = default)
    {
        // A plain flag check: a call made while another is still awaiting returns false at once
        // instead of creating the job twice.
        if (IsBusy) return false;

        IsBusy = true;
        // Cleared before the attempt so an earlier failure message does not survive a successful
        // retry.
        LastError = string.Empty;

        try
        {
            var handler = WorkshopBootstrap.CreateCreateWorkshopJobHandler();
            var cmd = new CreateWorkshopJobCommand(
                JobNumber,
                CustomerId,
                CustomerName,
                AssetDescription,
                Status,
                Priority,
                CreatedUtc,
                DueUtc,
                Notes);

            // With ConfigureAwait(false), the catch and finally below may run off the caller's
            // context, and so may the PropertyChanged events they raise.
            await handler.HandleAsync(cmd, ct).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex)
        {
            // Every exception, including cancellation through ct, ends here: its message becomes
            // LastError and the caller gets false.
            LastError = ex.Message;
            return false;
        }
        finally
        {
            // Runs on success, failure and cancellation alike, so the next call is never blocked
            // by a stale busy flag.
            IsBusy = false;
        }
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
