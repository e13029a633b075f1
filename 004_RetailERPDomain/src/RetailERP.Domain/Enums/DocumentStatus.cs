/*
 * Three document states with fixed stored values: 0, 1 and 2.
 */
namespace RetailERP.Domain.Enums
{
    public enum DocumentStatus
    {
        Draft = 0,
        Posted = 1,
        Voided = 2
    }
}
