/*
 * Two product classes with fixed underlying values: NonStock is 0 and Stock is 1.
 */
namespace RetailERP.Application.Dtos.Products;

public enum ProductClass
{
    NonStock = 0,
    Stock = 1
}
