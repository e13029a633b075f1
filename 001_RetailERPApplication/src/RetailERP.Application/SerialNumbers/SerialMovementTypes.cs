/*
 * Upper-case movement-kind codes where each value is its member name in capitals, so Grv is stored
 * as "GRV".
 */
namespace RetailERP.Application.SerialNumbers;

public static class SerialMovementTypes
{
    public const string Grv = "GRV";
    public const string Sale = "SALE";
    public const string Return = "RETURN";
    public const string Workshop = "WORKSHOP";
    public const string Faulty = "FAULTY";
    public const string Scrap = "SCRAP";
    public const string Adjustment = "ADJUSTMENT";
}
