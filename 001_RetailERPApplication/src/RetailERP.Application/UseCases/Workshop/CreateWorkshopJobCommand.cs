/*
 * Carries the details supplied to open a workshop job for a customer's asset.
 */
using System;

namespace RetailERP.Application.UseCases.Workshop;

public sealed record CreateWorkshopJobCommand(
    string JobNumber,
    Guid CustomerId,
    string CustomerName,
    string AssetDescription,
    string Status,
    string Priority,
    DateTime CreatedUtc,
    DateTime? DueUtc,
    string? Notes);
