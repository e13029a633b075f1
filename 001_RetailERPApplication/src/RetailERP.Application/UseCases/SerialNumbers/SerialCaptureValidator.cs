/*
 * Checks that each serial-tracked line has exactly as many serial numbers as its quantity,
 * throwing on the first mismatch.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RetailERP.Application.UseCases.SerialNumbers;

public sealed record SerialCaptureLine(
    Guid ProductId,
    string Sku,
    string Name,
    int Quantity,
    bool TrackSerialNumbers,
    bool TrackSubSerialNumbers = false);

public static class SerialCaptureValidator
{
    public static void Validate(
        IReadOnlyList<SerialCaptureLine> lines,
        IReadOnlyDictionary<Guid, IReadOnlyList<string>> serialsByProduct)
    {
        // Lines that don't track serials are skipped, so any serials entered for them are ignored.
        foreach (var line in lines.Where(l => l.TrackSerialNumbers))
        {
            // A missing product entry counts as a mismatch; for example, quantity 3 with two
            // serials throws.
            if (!serialsByProduct.TryGetValue(line.ProductId, out var serials) || serials.Count != line.Quantity)
                throw new InvalidOperationException(
                    $"Enter {line.Quantity} serial number(s) for {line.Sku}.");
        }
    }
}
