/*
 * Tests SerialCaptureValidator.Validate against one shared pair of lines: a phone at quantity 2
 * that tracks serials, and a cable at quantity 5 that does not. Only the captured serials, keyed
 * by product id, change between tests.
 */
using RetailERP.Application.UseCases.SerialNumbers;

namespace RetailERP.Tests;

public class SerialCaptureValidatorTests
{
    private static readonly Guid Phone = Guid.NewGuid();
    private static readonly Guid Cable = Guid.NewGuid();

    private static readonly SerialCaptureLine[] Lines =
    [
        new(Phone, "PH-01", "Phone", 2, TrackSerialNumbers: true),
        new(Cable, "CB-01", "Cable", 5, TrackSerialNumbers: false)
    ];

    [Fact]
    public void PassesWhenEveryTrackedLineHasOneSerialPerUnit()
    {
        var serials = new Dictionary<Guid, IReadOnlyList<string>> { [Phone] = ["SN1", "SN2"] };

        // There is no assertion, so the test passes if Validate throws nothing, even with no entry
        // for the untracked cable.
        SerialCaptureValidator.Validate(Lines, serials);
    }

    [Fact]
    public void RejectsShortCountNamingTheSku()
    {
        var serials = new Dictionary<Guid, IReadOnlyList<string>> { [Phone] = ["SN1"] };

        var ex = Assert.Throws<InvalidOperationException>(() => SerialCaptureValidator.Validate(Lines, serials));
        // The message carries the line's quantity, 2, and its code, PH-01.
        Assert.Equal("Enter 2 serial number(s) for PH-01.", ex.Message);
    }

    [Fact]
    public void RejectsTrackedLineWithNoSerialsCaptured()
    {
        // Only the cable has serials, so the tracked phone has none.
        var serials = new Dictionary<Guid, IReadOnlyList<string>> { [Cable] = ["X"] };

        Assert.Throws<InvalidOperationException>(() => SerialCaptureValidator.Validate(Lines, serials));
    }
}
