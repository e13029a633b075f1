/*
 * Upper-case unit states with underscores between words. "FAULTY" matches a movement-type value,
 * but "SCRAPPED" differs from the "SCRAP" movement.
 */
namespace RetailERP.Application.SerialNumbers;

public static class SerialNumberStatuses
{
    public const string InStock = "IN_STOCK";
    public const string Sold = "SOLD";
    public const string Returned = "RETURNED";
    public const string Faulty = "FAULTY";
    public const string Scrapped = "SCRAPPED";
    public const string InWorkshop = "IN_WORKSHOP";
}
