// Stand-in for nopCommerce's service interfaces the plug-in calls, each with a plain in-memory implementation
// over Nop.Data.NopDataStore.
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Data;

namespace Nop.Data
{
    public class Setting : BaseEntity
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public int StoreId { get; set; }
    }

    public class GenericAttribute : BaseEntity
    {
        public string KeyGroup { get; set; }
        public int EntityId { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
        public int StoreId { get; set; }
    }

    public class LocaleStringResource : BaseEntity
    {
        public string ResourceName { get; set; }
        public string ResourceValue { get; set; }
    }

    /// <summary>The host's tables, kept in memory</summary>
    public class NopDataStore
    {
        public List<Store> Stores { get; } = new();
        public List<Setting> Settings { get; } = new();
        public List<GenericAttribute> GenericAttributes { get; } = new();
        public List<LocaleStringResource> LocaleStringResources { get; } = new();
        public List<Customer> Customers { get; } = new();
        public List<Address> Addresses { get; } = new();
        public List<Country> Countries { get; } = new();
        public List<Product> Products { get; } = new();
        public List<ProductAttributeCombination> Combinations { get; } = new();
        public List<Category> Categories { get; } = new();
        public List<ProductCategory> ProductCategories { get; } = new();
        public List<Manufacturer> Manufacturers { get; } = new();
        public List<ProductManufacturer> ProductManufacturers { get; } = new();
        public List<Picture> Pictures { get; } = new();
        public List<Order> Orders { get; } = new();
        public List<OrderItem> OrderItems { get; } = new();
        public List<OrderNote> OrderNotes { get; } = new();
        public List<QueuedEmail> QueuedEmails { get; } = new();
        public List<EmailAccount> EmailAccounts { get; } = new();
        public List<Log> Logs { get; } = new();

        /// <summary>Adds an entity to its table under the next id; the tables are shared by every request</summary>
        public T Insert<T>(List<T> table, T entity) where T : BaseEntity
        {
            lock (table)
            {
                entity.Id = table.Count == 0 ? 1 : table.Max(e => e.Id) + 1;
                table.Add(entity);
            }

            return entity;
        }

        public List<T> Query<T>(List<T> table)
        {
            lock (table)
                return table.ToList();
        }
    }
}

namespace Nop.Services.Configuration
{
    public static class NopSettingsDefaults
    {
        public static Nop.Core.Caching.CacheKey SettingsAllAsDictionaryCacheKey => new("Nop.setting.all.dictionary.");
    }

    public interface ISettingService
    {
        Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new();
        Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new();
        Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new();
        Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new();
        Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new();
        Task DeleteSettingAsync<T>() where T : ISettings, new();
        Task<T> GetSettingByKeyAsync<T>(string key, T defaultValue = default, int storeId = 0, bool loadSharedValueIfNotFound = false);
        Task SetSettingAsync<T>(string key, T value, int storeId = 0, bool clearCache = true);
        Task ClearCacheAsync();
    }

    /// <summary>Settings by "class.property" key, a store's value overriding the shared one (store 0)</summary>
    public class SettingService(NopDataStore data) : ISettingService
    {
        private static string Key<T>(PropertyInfo property) => (typeof(T).Name + "." + property.Name).ToLowerInvariant();

        private static string Key<T, TPropType>(Expression<Func<T, TPropType>> keySelector) =>
            Key<T>((PropertyInfo)((MemberExpression)keySelector.Body).Member);

        private static string ToText(object value) =>
            value is IEnumerable<string> list && value is not string ? string.Join(",", list) : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);

        private static object FromText(string text, Type type) =>
            type == typeof(List<string>)
                ? text.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList()
                : TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text);

        private Setting Find(string key, int storeId) =>
            data.Query(data.Settings).FirstOrDefault(s => s.Name == key.ToLowerInvariant() && s.StoreId == storeId);

        public Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new()
        {
            var settings = new T();
            foreach (var property in typeof(T).GetProperties().Where(p => p.CanWrite))
            {
                // A stored value that cannot be converted throws here, unlike nopCommerce, which
                // skips such a property and leaves its default.
                var setting = Find(Key<T>(property), storeId) ?? (storeId > 0 ? Find(Key<T>(property), 0) : null);
                if (setting != null)
                    property.SetValue(settings, FromText(setting.Value, property.PropertyType));
            }

            return Task.FromResult(settings);
        }

        public async Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new()
        {
            foreach (var property in typeof(T).GetProperties().Where(p => p.CanRead && p.CanWrite))
                await SetSettingAsync(Key<T>(property), property.GetValue(settings), storeId);
        }

        public Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new() =>
            SetSettingAsync(Key(keySelector), keySelector.Compile()(settings), storeId);

        public async Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new()
        {
            if (overrideForStore || storeId == 0)
                await SaveSettingAsync(settings, keySelector, storeId);
            else if (Find(Key(keySelector), storeId) is { } setting)
                lock (data.Settings)
                    data.Settings.Remove(setting);
        }

        public Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new() =>
            Task.FromResult(Find(Key(keySelector), storeId) != null);

        public Task DeleteSettingAsync<T>() where T : ISettings, new()
        {
            var prefix = typeof(T).Name.ToLowerInvariant() + ".";
            lock (data.Settings)
                data.Settings.RemoveAll(s => s.Name.StartsWith(prefix));

            return Task.CompletedTask;
        }

        /// <summary>
        /// Matches the key lowercased but untrimmed, unlike nopCommerce, which also trims it, so a
        /// key with surrounding spaces finds nothing here.
        /// </summary>
        public Task<T> GetSettingByKeyAsync<T>(string key, T defaultValue = default, int storeId = 0, bool loadSharedValueIfNotFound = false)
        {
            var setting = Find(key, storeId) ?? (loadSharedValueIfNotFound && storeId > 0 ? Find(key, 0) : null);
            return Task.FromResult(setting == null ? defaultValue : (T)FromText(setting.Value, typeof(T)));
        }

        public Task SetSettingAsync<T>(string key, T value, int storeId = 0, bool clearCache = true)
        {
            var text = ToText(value) ?? "";
            lock (data.Settings)
            {
                if (Find(key, storeId) is { } setting)
                    setting.Value = text;
                else
                    data.Insert(data.Settings, new Setting { Name = key.ToLowerInvariant(), Value = text, StoreId = storeId });
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Does nothing, and the clearCache arguments are ignored: this stub reads the settings
        /// list on every call, unlike nopCommerce, which caches all settings and clears that cache
        /// here.
        /// </summary>
        public Task ClearCacheAsync() => Task.CompletedTask;
    }
}

namespace Nop.Services.Common
{
    public interface IAddressService
    {
        Task<Address> GetAddressByIdAsync(int addressId);
    }

    public interface IGenericAttributeService
    {
        Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default);
        Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0);
    }

    public interface IMiscPlugin : Nop.Services.Plugins.IPlugin
    {
    }

    public class AddressService(NopDataStore data) : IAddressService
    {
        public Task<Address> GetAddressByIdAsync(int addressId) =>
            Task.FromResult(data.Query(data.Addresses).FirstOrDefault(a => a.Id == addressId));
    }

    public class GenericAttributeService(NopDataStore data) : IGenericAttributeService
    {
        private GenericAttribute Find(BaseEntity entity, string key, int storeId) =>
            data.Query(data.GenericAttributes).FirstOrDefault(a => a.KeyGroup == entity.GetType().Name &&
                a.EntityId == entity.Id && a.Key == key && a.StoreId == storeId);

        public Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default)
        {
            var attribute = Find(entity, key, storeId);
            return Task.FromResult(attribute == null
                ? defaultValue
                : (TPropType)TypeDescriptor.GetConverter(typeof(TPropType)).ConvertFromInvariantString(attribute.Value));
        }

        public Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0)
        {
            var text = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
            lock (data.GenericAttributes)
            {
                if (Find(entity, key, storeId) is { } attribute)
                    attribute.Value = text;
                else
                    data.Insert(data.GenericAttributes, new GenericAttribute
                    {
                        KeyGroup = entity.GetType().Name, EntityId = entity.Id, Key = key, Value = text, StoreId = storeId
                    });
            }

            return Task.CompletedTask;
        }
    }
}

namespace Nop.Services.Customers
{
    public interface ICustomerService
    {
        Task<Customer> GetCustomerByIdAsync(int customerId);
        Task<string> GetCustomerFullNameAsync(Customer customer);
    }

    public class CustomerService(NopDataStore data) : ICustomerService
    {
        public Task<Customer> GetCustomerByIdAsync(int customerId) =>
            Task.FromResult(data.Query(data.Customers).FirstOrDefault(c => c.Id == customerId));

        public Task<string> GetCustomerFullNameAsync(Customer customer) =>
            Task.FromResult($"{customer.FirstName} {customer.LastName}".Trim());
    }
}

namespace Nop.Services.Directory
{
    public interface ICountryService
    {
        Task<Country> GetCountryByIdAsync(int countryId);
    }

    public class CountryService(NopDataStore data) : ICountryService
    {
        public Task<Country> GetCountryByIdAsync(int countryId) =>
            Task.FromResult(data.Query(data.Countries).FirstOrDefault(c => c.Id == countryId));
    }
}

namespace Nop.Services.Stores
{
    public interface IStoreService
    {
        Task<Store> GetStoreByIdAsync(int storeId);
    }

    public class StoreService(NopDataStore data) : IStoreService
    {
        public Task<Store> GetStoreByIdAsync(int storeId) =>
            Task.FromResult(data.Query(data.Stores).FirstOrDefault(s => s.Id == storeId));
    }
}

namespace Nop.Services.Catalog
{
    public interface IProductService
    {
        Task<Product> GetProductByIdAsync(int productId);
        Task<IList<Product>> GetAssociatedProductsAsync(int parentGroupedProductId);
    }

    public interface IProductAttributeService
    {
        Task<IList<ProductAttributeCombination>> GetAllProductAttributeCombinationsAsync(int productId);
    }

    public interface ICategoryService
    {
        Task<IList<ProductCategory>> GetProductCategoriesByProductIdAsync(int productId);
        Task<Category> GetCategoryByIdAsync(int categoryId);
    }

    public interface IManufacturerService
    {
        Task<IList<ProductManufacturer>> GetProductManufacturersByProductIdAsync(int productId);
        Task<Manufacturer> GetManufacturerByIdAsync(int manufacturerId);
    }

    public class CatalogService(NopDataStore data) : IProductService, IProductAttributeService, ICategoryService, IManufacturerService
    {
        public Task<Product> GetProductByIdAsync(int productId) =>
            Task.FromResult(data.Query(data.Products).FirstOrDefault(p => p.Id == productId));

        public Task<IList<Product>> GetAssociatedProductsAsync(int parentGroupedProductId) =>
            Task.FromResult<IList<Product>>(data.Query(data.Products).Where(p => p.ParentGroupedProductId == parentGroupedProductId && !p.Deleted).ToList());

        public Task<IList<ProductAttributeCombination>> GetAllProductAttributeCombinationsAsync(int productId) =>
            Task.FromResult<IList<ProductAttributeCombination>>(data.Query(data.Combinations).Where(c => c.ProductId == productId).ToList());

        public Task<IList<ProductCategory>> GetProductCategoriesByProductIdAsync(int productId) =>
            Task.FromResult<IList<ProductCategory>>(data.Query(data.ProductCategories).Where(c => c.ProductId == productId).ToList());

        public Task<Category> GetCategoryByIdAsync(int categoryId) =>
            Task.FromResult(data.Query(data.Categories).FirstOrDefault(c => c.Id == categoryId));

        public Task<IList<ProductManufacturer>> GetProductManufacturersByProductIdAsync(int productId) =>
            Task.FromResult<IList<ProductManufacturer>>(data.Query(data.ProductManufacturers).Where(m => m.ProductId == productId).ToList());

        public Task<Manufacturer> GetManufacturerByIdAsync(int manufacturerId) =>
            Task.FromResult(data.Query(data.Manufacturers).FirstOrDefault(m => m.Id == manufacturerId));
    }
}

namespace Nop.Services.Media
{
    public interface IPictureService
    {
        Task<IList<Picture>> GetPicturesByProductIdAsync(int productId, int recordsToReturn = 0);
        Task<(string Url, Picture Picture)> GetPictureUrlAsync(Picture picture, int targetSize = 0, bool showDefaultPicture = true, string storeLocation = null);
        Task<string> GetDefaultPictureUrlAsync(int targetSize = 0, string storeLocation = null);
    }

    public class PictureService(NopDataStore data, IWebHelper webHelper) : IPictureService
    {
        public Task<IList<Picture>> GetPicturesByProductIdAsync(int productId, int recordsToReturn = 0) =>
            Task.FromResult<IList<Picture>>(data.Query(data.Pictures).Where(p => p.ProductId == productId)
                .Take(recordsToReturn > 0 ? recordsToReturn : int.MaxValue).ToList());

        /// <summary>
        /// Ignores targetSize and showDefaultPicture and throws on a null picture, unlike
        /// nopCommerce, which puts the size in the thumbnail name and, when asked to, returns the
        /// default picture's URL for a missing picture.
        /// </summary>
        public Task<(string Url, Picture Picture)> GetPictureUrlAsync(Picture picture, int targetSize = 0, bool showDefaultPicture = true, string storeLocation = null) =>
            Task.FromResult(($"{storeLocation ?? webHelper.GetStoreLocation()}images/thumbs/{picture.Id:0000000}_{picture.SeoFilename}.jpeg", picture));

        public Task<string> GetDefaultPictureUrlAsync(int targetSize = 0, string storeLocation = null) =>
            Task.FromResult($"{storeLocation ?? webHelper.GetStoreLocation()}images/default-image.png");
    }
}

namespace Nop.Services.Seo
{
    public interface IUrlRecordService
    {
        Task<string> GetSeNameAsync<T>(T entity, int? languageId = null) where T : BaseEntity;
    }

    public class UrlRecordService(NopDataStore data) : IUrlRecordService
    {
        /// <summary>
        /// Reads Product.SeName and ignores languageId, giving an empty text for any other entity
        /// type, unlike nopCommerce, which looks up the URL record for any entity and language.
        /// </summary>
        public Task<string> GetSeNameAsync<T>(T entity, int? languageId = null) where T : BaseEntity =>
            Task.FromResult(data.Query(data.Products).FirstOrDefault(p => p.Id == entity.Id && entity is Product)?.SeName ?? "");
    }
}

namespace Nop.Services.Orders
{
    public interface IOrderService
    {
        Task<Order> GetOrderByIdAsync(int orderId);
        Task<IList<OrderItem>> GetOrderItemsAsync(int orderId);
        Task InsertOrderNoteAsync(OrderNote orderNote);
        Task<IPagedList<Order>> SearchOrdersAsync(int storeId = 0, DateTime? createdFromUtc = null, DateTime? createdToUtc = null,
            List<int> osIds = null, List<int> psIds = null, int pageIndex = 0, int pageSize = int.MaxValue);
    }

    public class OrderService(NopDataStore data) : IOrderService
    {
        public Task<Order> GetOrderByIdAsync(int orderId) =>
            Task.FromResult(data.Query(data.Orders).FirstOrDefault(o => o.Id == orderId));

        public Task<IList<OrderItem>> GetOrderItemsAsync(int orderId) =>
            Task.FromResult<IList<OrderItem>>(data.Query(data.OrderItems).Where(i => i.OrderId == orderId).ToList());

        public Task InsertOrderNoteAsync(OrderNote orderNote)
        {
            data.Insert(data.OrderNotes, orderNote);
            return Task.CompletedTask;
        }

        public Task<IPagedList<Order>> SearchOrdersAsync(int storeId = 0, DateTime? createdFromUtc = null, DateTime? createdToUtc = null,
            List<int> osIds = null, List<int> psIds = null, int pageIndex = 0, int pageSize = int.MaxValue)
        {
            var orders = data.Query(data.Orders).Where(o => !o.Deleted
                && (storeId == 0 || o.StoreId == storeId)
                && (createdFromUtc == null || o.CreatedOnUtc >= createdFromUtc)
                && (createdToUtc == null || o.CreatedOnUtc <= createdToUtc)
                && (osIds == null || osIds.Count == 0 || osIds.Contains((int)o.OrderStatus))
                && (psIds == null || psIds.Count == 0 || psIds.Contains((int)o.PaymentStatus)))
                .OrderByDescending(o => o.CreatedOnUtc);

            return Task.FromResult<IPagedList<Order>>(new PagedList<Order>(orders, pageIndex, pageSize));
        }
    }
}

namespace Nop.Services.Messages
{
    public static class NopMessageDefaults
    {
        public const string EmailTemplateCacheKey = "Nop.messagetemplate.";
    }

    public interface IQueuedEmailService
    {
        Task InsertQueuedEmailAsync(QueuedEmail queuedEmail);
    }

    public interface IEmailAccountService
    {
        Task<EmailAccount> GetEmailAccountByIdAsync(int emailAccountId);
        Task<IList<EmailAccount>> GetAllEmailAccountsAsync();
    }

    public class EmailService(NopDataStore data) : IQueuedEmailService, IEmailAccountService
    {
        public Task InsertQueuedEmailAsync(QueuedEmail queuedEmail)
        {
            data.Insert(data.QueuedEmails, queuedEmail);
            return Task.CompletedTask;
        }

        public Task<EmailAccount> GetEmailAccountByIdAsync(int emailAccountId) =>
            Task.FromResult(data.Query(data.EmailAccounts).FirstOrDefault(a => a.Id == emailAccountId));

        public Task<IList<EmailAccount>> GetAllEmailAccountsAsync() =>
            Task.FromResult<IList<EmailAccount>>(data.Query(data.EmailAccounts));
    }
}

namespace Nop.Services.Logging
{
    public interface ILogger
    {
        Task InsertLogAsync(LogLevel logLevel, string shortMessage, string fullMessage = "");
        Task WarningAsync(string message, Exception exception = null);
        Task ErrorAsync(string message, Exception exception = null);
    }

    public class DefaultLogger(NopDataStore data) : ILogger
    {
        public Task InsertLogAsync(LogLevel logLevel, string shortMessage, string fullMessage = "")
        {
            data.Insert(data.Logs, new Log { LogLevel = logLevel, ShortMessage = shortMessage, FullMessage = fullMessage, CreatedOnUtc = DateTime.UtcNow });
            return Task.CompletedTask;
        }

        public Task WarningAsync(string message, Exception exception = null) =>
            InsertLogAsync(LogLevel.Warning, message, exception?.ToString() ?? "");

        public Task ErrorAsync(string message, Exception exception = null) =>
            InsertLogAsync(LogLevel.Error, message, exception?.ToString() ?? "");
    }
}

namespace Nop.Services.Localization
{
    public interface ILocalizationService
    {
        Task<string> GetResourceAsync(string resourceKey);
        Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue, int? languageId = null) where TEnum : struct;
        Task<TPropType> GetLocalizedAsync<TEntity, TPropType>(TEntity entity, Expression<Func<TEntity, TPropType>> keySelector, int? languageId = null) where TEntity : BaseEntity;
        Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null);
        Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId = null);
    }

    /// <summary>One language; a missing resource reads as its own key</summary>
    public class LocalizationService(NopDataStore data) : ILocalizationService
    {
        public Task<string> GetResourceAsync(string resourceKey) =>
            Task.FromResult(data.Query(data.LocaleStringResources)
                .FirstOrDefault(r => r.ResourceName.Equals(resourceKey, StringComparison.InvariantCultureIgnoreCase))?.ResourceValue ?? resourceKey);

        public async Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue, int? languageId = null) where TEnum : struct
        {
            var key = $"Enums.{typeof(TEnum)}.{enumValue}";
            var text = await GetResourceAsync(key);
            // Falls back to the raw enum name, unlike nopCommerce, which splits the name into
            // separate words, so NotYetShipped stays as it is here.
            return text == key ? enumValue.ToString() : text;
        }

        /// <summary>
        /// Returns the entity's own value and ignores languageId, unlike nopCommerce, which returns
        /// a stored translation for the language when there is one.
        /// </summary>
        public Task<TPropType> GetLocalizedAsync<TEntity, TPropType>(TEntity entity, Expression<Func<TEntity, TPropType>> keySelector, int? languageId = null) where TEntity : BaseEntity =>
            Task.FromResult(keySelector.Compile()(entity));

        public Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null)
        {
            lock (data.LocaleStringResources)
                foreach (var (name, value) in resources)
                {
                    var resource = data.LocaleStringResources.FirstOrDefault(r => r.ResourceName.Equals(name, StringComparison.InvariantCultureIgnoreCase));
                    if (resource != null)
                        resource.ResourceValue = value;
                    else
                        data.Insert(data.LocaleStringResources, new LocaleStringResource { ResourceName = name, ResourceValue = value });
                }

            return Task.CompletedTask;
        }

        public Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId = null)
        {
            lock (data.LocaleStringResources)
                data.LocaleStringResources.RemoveAll(r => r.ResourceName.StartsWith(resourceNamePrefix, StringComparison.InvariantCultureIgnoreCase));

            return Task.CompletedTask;
        }
    }
}
