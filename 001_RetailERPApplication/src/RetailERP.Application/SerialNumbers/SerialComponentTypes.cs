namespace RetailERP.Application.SerialNumbers;

/// <summary>Common serial component types for desktop builds.</summary>
public static class SerialComponentTypes
{
    public static readonly string[] StandardTypes =
    [
        "MOTHERBOARD",
        "PSU",
        "CASE",
        "MEMORY",
        "CPU",
        "SSD"
    ];
}
