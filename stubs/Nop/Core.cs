// Stand-in for nopCommerce's core library: the helpers, contexts, caching and engine the plug-in calls.
using System.Collections.Concurrent;
using System.Net.Mail;
using AutoMapper;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Vendors;

namespace Nop.Core
{
    public static class CommonHelper
    {
        public static bool IsValidEmail(string email)
        {
            // Rejects an address with surrounding spaces or no dot and tests it with MailAddress,
            // unlike nopCommerce, which trims the address and matches it against a regular
            // expression, so some addresses are judged differently.
            if (string.IsNullOrWhiteSpace(email) || email.Trim() != email)
                return false;

            return MailAddress.TryCreate(email, out var address) && address.Address == email && email.Contains('.');
        }
    }

    public static class MimeTypes
    {
        public const string ApplicationJson = "application/json";
        public const string TextPlain = "text/plain";
    }

    public interface IPagedList<T> : IList<T>
    {
        int TotalCount { get; }
    }

    public class PagedList<T> : List<T>, IPagedList<T>
    {
        public PagedList(IEnumerable<T> source, int pageIndex, int pageSize)
        {
            var all = source.ToList();
            TotalCount = all.Count;
            AddRange(all.Skip(pageIndex * pageSize).Take(pageSize));
        }

        public int TotalCount { get; }
    }

    public interface IWebHelper
    {
        string GetStoreLocation();
        string GetCurrentRequestProtocol();
    }

    public interface IStoreContext
    {
        Task<Store> GetCurrentStoreAsync();
        Task<int> GetActiveStoreScopeConfigurationAsync();
    }

    public interface IWorkContext
    {
        Task<Vendor> GetCurrentVendorAsync();
        Task<Language> GetWorkingLanguageAsync();
    }
}

namespace Nop.Core.Caching
{
    public class CacheKey
    {
        public CacheKey(string key)
        {
            Key = key;
        }

        public string Key { get; }

        /// <summary>Minutes the entry stays</summary>
        public int CacheTime { get; set; } = 60;
    }

    public interface IStaticCacheManager
    {
        CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters);
        Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire);
        Task<T> GetAsync<T>(CacheKey key, T defaultValue = default);
        Task SetAsync<T>(CacheKey key, T data);
        Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters);
        Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters);
    }

    /// <summary>In-memory cache whose entries expire after their key's CacheTime</summary>
    public class MemoryCacheManager : IStaticCacheManager
    {
        private readonly ConcurrentDictionary<string, (object Value, DateTime ExpiresUtc)> _entries = new();

        public CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters) =>
            new(string.Format(cacheKey.Key, cacheKeyParameters)) { CacheTime = cacheKey.CacheTime };

        public async Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire)
        {
            if (_entries.TryGetValue(key.Key, out var entry) && entry.ExpiresUtc > DateTime.UtcNow)
                return (T)entry.Value;

            var value = await acquire();
            if (value != null)
                await SetAsync(key, value);

            return value;
        }

        public Task<T> GetAsync<T>(CacheKey key, T defaultValue = default) =>
            Task.FromResult(_entries.TryGetValue(key.Key, out var entry) && entry.ExpiresUtc > DateTime.UtcNow
                ? (T)entry.Value
                : defaultValue);

        public Task SetAsync<T>(CacheKey key, T data)
        {
            if (key.CacheTime > 0)
                _entries[key.Key] = (data, DateTime.UtcNow.AddMinutes(key.CacheTime));

            return Task.CompletedTask;
        }

        public Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters)
        {
            _entries.TryRemove(PrepareKeyForDefaultCache(cacheKey, cacheKeyParameters).Key, out _);
            return Task.CompletedTask;
        }

        public Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters)
        {
            prefix = string.Format(prefix, prefixParameters);
            foreach (var key in _entries.Keys.Where(k => k.StartsWith(prefix, StringComparison.InvariantCultureIgnoreCase)))
                _entries.TryRemove(key, out _);

            return Task.CompletedTask;
        }
    }
}

namespace Nop.Core.Infrastructure
{
    public interface INopStartup
    {
        void ConfigureServices(IServiceCollection services, IConfiguration configuration);
        void Configure(IApplicationBuilder application);
        int Order { get; }
    }

    public interface INopFileProvider
    {
        bool DirectoryExists(string path);
        string[] GetFiles(string directoryPath, string searchPattern = "", bool topDirectoryOnly = true);
        string GetFileName(string path);
        string MapPath(string path);
    }

    /// <summary>Files relative to the host's output folder, where the plug-in's data files are copied</summary>
    public class NopFileProvider : INopFileProvider
    {
        public bool DirectoryExists(string path) => Directory.Exists(path);

        public string[] GetFiles(string directoryPath, string searchPattern = "", bool topDirectoryOnly = true) =>
            Directory.GetFiles(directoryPath, string.IsNullOrEmpty(searchPattern) ? "*" : searchPattern,
                topDirectoryOnly ? SearchOption.TopDirectoryOnly : SearchOption.AllDirectories);

        public string GetFileName(string path) => Path.GetFileName(path);

        /// <summary>
        /// Maps under AppContext.BaseDirectory, the build output folder, unlike nopCommerce, which
        /// maps under the application's content root, so ~/App_Data points to a different folder
        /// here.
        /// </summary>
        public string MapPath(string path) =>
            Path.Combine(AppContext.BaseDirectory, path.Replace("~/", "").TrimStart('/').Replace('\\', '/'));
    }

    public interface IEngine
    {
        T Resolve<T>() where T : class;
    }

    /// <summary>Resolves from the current request's scope, else from the root provider</summary>
    public class NopEngine(IServiceProvider services) : IEngine
    {
        public T Resolve<T>() where T : class
        {
            var context = services.GetService<IHttpContextAccessor>()?.HttpContext;
            return (context?.RequestServices ?? services).GetRequiredService<T>();
        }
    }

    public static class EngineContext
    {
        public static IEngine Current { get; private set; }

        public static void Create(IServiceProvider services) => Current = new NopEngine(services);
    }
}

namespace Nop.Core.Infrastructure.Mapper
{
    public interface IOrderedMapperProfile
    {
        int Order { get; }
    }

    public static class AutoMapperConfiguration
    {
        public static IMapper Mapper { get; private set; }

        public static void Init(MapperConfiguration config) => Mapper = config.CreateMapper();
    }
}
