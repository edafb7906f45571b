// Seed data of the stand-in host: two stores, customers (one without an e-mail), products with SKU / GTIN / MPN,
// attribute combinations, a grouped product, a product without SKU, and orders in several states.
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Data;

namespace NopHost;

public static class Seed
{
    public static NopDataStore Create()
    {
        var data = new NopDataStore();
        data.Insert(data.Stores, new Store { Name = "MelveVo Demo Store", Url = "http://127.0.0.1:5080/" });
        data.Insert(data.Stores, new Store { Name = "Second Store", Url = "http://store2.localhost:5080/" });
        data.Insert(data.Countries, new Country { Name = "United Kingdom", TwoLetterIsoCode = "GB" });
        data.Insert(data.Countries, new Country { Name = "Germany", TwoLetterIsoCode = "DE" });
        data.Insert(data.EmailAccounts, new EmailAccount { Email = "shop@example.com", DisplayName = "MelveVo Demo Store" });
        data.Insert(data.Settings, new Setting { Name = "emailaccountsettings.defaultemailaccountid", Value = "1" });

        void Customer(string first, string last, string email, int countryId)
        {
            data.Insert(data.Customers, new Customer { FirstName = first, LastName = last, Email = email });
            data.Insert(data.Addresses, new Address { FirstName = first, LastName = last, Email = email, CountryId = countryId });
        }

        Customer("Jane", "Smith", "jane.smith@example.com", 1);
        Customer("Max", "Muster", "max.muster@example.com", 2);
        Customer("Guest", "", null, 1);

        data.Insert(data.Categories, new Category { Name = "Clothing" });
        data.Insert(data.Categories, new Category { Name = "Kitchen" });
        data.Insert(data.Manufacturers, new Manufacturer { Name = "MelveVo" });

        void Product(string name, string seName, string sku, string gtin, string mpn, decimal price, int categoryId,
            ProductType type = ProductType.SimpleProduct, int parentId = 0)
        {
            var product = data.Insert(data.Products, new Product
            {
                Name = name, SeName = seName, Sku = sku, Gtin = gtin, ManufacturerPartNumber = mpn, Price = price,
                ProductType = type, ParentGroupedProductId = parentId
            });
            data.Insert(data.ProductCategories, new ProductCategory { ProductId = product.Id, CategoryId = categoryId });
            data.Insert(data.ProductManufacturers, new ProductManufacturer { ProductId = product.Id, ManufacturerId = 1 });
            data.Insert(data.Pictures, new Picture { ProductId = product.Id, SeoFilename = seName });
        }

        Product("Classic T-Shirt", "classic-t-shirt", "TS-001", "4006381333931", "MPN-TS-001", 19.90m, 1);
        Product("Leather Wallet", "leather-wallet", "WL-002", "4006381333948", "MPN-WL-002", 39.00m, 1);
        Product("Mug Gift Set", "mug-gift-set", "GS-003", null, null, 24.00m, 2, ProductType.GroupedProduct);
        Product("Mug Red", "mug-red", "MG-004-R", "4006381333955", "MPN-MG-R", 12.00m, 2, parentId: 3);
        Product("Mug Blue", "mug-blue", "MG-004-B", "4006381333962", "MPN-MG-B", 12.00m, 2, parentId: 3);
        Product("Sticker Pack", "sticker-pack", null, null, null, 3.50m, 2);
        foreach (var size in new[] { "S", "M", "L" })
            data.Insert(data.Combinations, new ProductAttributeCombination { ProductId = 1, Sku = "TS-001-" + size });

        void Order(int storeId, int customerId, PaymentStatus paymentStatus, OrderStatus orderStatus, int daysAgo, params int[] productIds)
        {
            var order = data.Insert(data.Orders, new Order
            {
                StoreId = storeId, CustomerId = customerId, BillingAddressId = customerId, CustomerLanguageId = 1,
                PaymentStatus = paymentStatus, OrderStatus = orderStatus, ShippingStatus = ShippingStatus.NotYetShipped,
                CreatedOnUtc = DateTime.UtcNow.AddDays(-daysAgo)
            });
            order.CustomOrderNumber = order.Id.ToString();
            foreach (var productId in productIds)
            {
                data.Insert(data.OrderItems, new OrderItem { OrderId = order.Id, ProductId = productId, Quantity = 1 });
                // Order totals are only the sum of item prices at quantity one, with no tax,
                // shipping or discounts, unlike totals that nopCommerce's checkout computes.
                order.OrderTotal += data.Products[productId - 1].Price;
            }
        }

        Order(1, 1, PaymentStatus.Pending, OrderStatus.Pending, 10, 1, 2);
        Order(1, 1, PaymentStatus.Paid, OrderStatus.Processing, 5, 4, 5, 6);
        Order(1, 3, PaymentStatus.Pending, OrderStatus.Pending, 3, 2);
        Order(2, 2, PaymentStatus.Paid, OrderStatus.Complete, 20, 1);
        Order(1, 2, PaymentStatus.Pending, OrderStatus.Pending, 1, 4);
        Order(1, 1, PaymentStatus.Paid, OrderStatus.Complete, 40, 1, 2);
        Order(1, 2, PaymentStatus.Voided, OrderStatus.Cancelled, 15, 6);
        return data;
    }
}
