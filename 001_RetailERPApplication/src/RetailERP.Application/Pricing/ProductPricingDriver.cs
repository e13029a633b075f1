/*
 * Three pricing modes, where zero, the default value, is Markup.
 */
namespace RetailERP.Application.Pricing;

public enum ProductPricingDriver
{
    Markup = 0,
    Margin = 1,
    SellingPrice = 2
}
