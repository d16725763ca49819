// Stand-in for the maker's GALREVAN.Framework libraries (not published): the types and members the module uses.
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq.Expressions;
using System.Text;
using GALREVAN.Framework.Entities.Enums;
using GALREVAN.Framework.ElasticSearch.Configs;
using Hangfire.Client;
using Hangfire.Common;
using Hangfire.Server;
using Mapster;
using Nest;

namespace GALREVAN.Framework.Business
{
    public class RequestUser
    {
    }
}

namespace GALREVAN.Framework.Business.Interceptors
{
    public interface IInterceptor
    {
        int Order { get; set; }
    }
}

namespace GALREVAN.Framework.Cache
{
    public interface ICacheService
    {
    }

    public class CacheService : ICacheService
    {
    }
}

namespace GALREVAN.Framework.Common
{
    public class Pagination<T>
    {
        public Pagination(IEnumerable<T> content, int totalRecords, int currentPage, int pageSize)
        {
            Content = content?.ToList() ?? new List<T>();
            TotalRecords = totalRecords;
            CurrentPage = currentPage;
            PageSize = pageSize;
        }

        public List<T> Content { get; set; }
        public int TotalRecords { get; set; }
        public int CurrentPage { get; set; }
        public int PageSize { get; set; }
        public int TotalPages => PageSize > 0 ? (TotalRecords + PageSize - 1) / PageSize : 1;
    }

    public static class AutoMapperUtils
    {
        public static TDestination AutoMap<TSource, TDestination>(TSource source)
        {
            return source.Adapt<TDestination>();
        }

        public static List<TDestination> AutoMap<TSource, TDestination>(List<TSource> source)
        {
            return source.Adapt<List<TDestination>>();
        }
    }

    public static class CommonExtensions
    {
        public static string RemoveVietnameseSign(this string text)
        {
            var decomposed = text.Replace('đ', 'd').Replace('Đ', 'D').Normalize(NormalizationForm.FormD);
            var kept = decomposed.Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark);
            return new string(kept.ToArray()).Normalize(NormalizationForm.FormC);
        }

        public static async Task<IEnumerable<TResult>> SelectAsync<TSource, TResult>(this IEnumerable<TSource> source, Func<TSource, Task<TResult>> selector)
        {
            var results = new List<TResult>();
            foreach (var item in source)
            {
                results.Add(await selector(item));
            }
            return results;
        }
    }
}

namespace GALREVAN.Framework.Common.Extensions
{
    public static class SortingExtensions
    {
        // "+Name,-Order" (a field without a sign sorts ascending) to the form ApplySorting reads.
        public static string FormatSortInput(this string sort)
        {
            var fields = (sort ?? string.Empty).Split(',').Select(x => x.Trim()).Where(x => x.Length > 0);
            return string.Join(",", fields.Select(x => x[0] == '-' || x[0] == '+' ? x : "+" + x));
        }

        // Sorts by the named properties; a name that T lacks is ignored.
        public static IQueryable<T> ApplySorting<T>(this IQueryable<T> source, string sort)
        {
            IOrderedQueryable<T> ordered = null;
            foreach (var field in FormatSortInput(sort).Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                var property = typeof(T).GetProperty(field.Substring(1), System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase);
                if (property == null)
                {
                    continue;
                }
                var parameter = Expression.Parameter(typeof(T));
                var key = Expression.Lambda<Func<T, object>>(Expression.Convert(Expression.Property(parameter, property), typeof(object)), parameter);
                var descending = field[0] == '-';
                ordered = ordered == null
                    ? (descending ? source.OrderByDescending(key) : source.OrderBy(key))
                    : (descending ? ordered.ThenByDescending(key) : ordered.ThenBy(key));
            }
            return ordered ?? source;
        }
    }
}

namespace GALREVAN.Framework.Entities
{
    public class BaseEntity
    {
        public Guid Id { get; set; }
        public Guid? CreatedByUserId { get; set; }
        public DateTime? CreatedOnDate { get; set; }
        public Guid? LastModifiedByUserId { get; set; }
        public DateTime? LastModifiedOnDate { get; set; }
    }

    public class BaseApplicationEntity : BaseEntity
    {
        public Guid ApplicationId { get; set; }
    }

    public class BaseACLEntity : BaseApplicationEntity
    {
        public ACLObject ACLObject { get; set; }
    }

    public class ACLObject
    {
        public List<ACLItem> ACLItems { get; set; }
    }

    public class ACLItem
    {
        public string ObjectId { get; set; }
        public string ObjectCode { get; set; }
        public ObjectType ObjectType { get; set; }
    }
}

namespace GALREVAN.Framework.Entities.Enums
{
    public enum StatusEnum
    {
        Draft = 0,
        Active = 1,
        Inactive = 2
    }

    public enum ObjectType
    {
        User = 0,
        Role = 1
    }
}

namespace GALREVAN.Framework.Entities.Interfaces
{
    public interface IIdEntity
    {
        Guid Id { get; set; }
    }

    public interface IApplicationEntity
    {
        Guid ApplicationId { get; set; }
    }

    public interface IOwnerEntity
    {
        Guid? OwnerId { get; set; }
    }

    public interface IImageEntity
    {
        string ImageUrl { get; set; }
    }

    public interface IACLBaseEntity
    {
        Entities.ACLObject ACLObject { get; set; }
    }

    public interface ILabelObjectsEntity
    {
        List<GALREVAN.Portal.Common.RelatedObj> LabelsObjs { get; set; }
    }

    public interface IContentEntity
    {
        string Content { get; set; }
    }

    public interface INameEntity
    {
        string Name { get; set; }
    }

    public interface ITitleEntity
    {
        string Title { get; set; }
    }

    public interface ICodeEntity
    {
        string Code { get; set; }
    }

    public interface IDescriptionEntity
    {
        string Description { get; set; }
    }
}

namespace GALREVAN.Framework.Entities.Metadata
{
    public class MetadataObj
    {
        public string FieldName { get; set; }
        public string FieldValues { get; set; }
    }

    public interface IMetadataContentObjs
    {
        List<MetadataObj> MetadataContentObjs { get; set; }
    }
}

namespace GALREVAN.Framework.Entities.Metadata.Extensions
{
    public static class MetadataExtensions
    {
        public static string GetMetaFieldValue(this IEnumerable<MetadataObj> metadata, string fieldName)
        {
            return metadata?.FirstOrDefault(x => x.FieldName == fieldName)?.FieldValues;
        }
    }
}

namespace GALREVAN.Framework.ElasticSearch.Configs
{
    public class ElasticSearchSettings
    {
        public string Url { get; set; }
        public string IndexName { get; set; }
    }
}

namespace GALREVAN.Framework.ElasticSearch
{
    public static class ElasticUtils
    {
        // NEST's own default serializers: nested objects come back as IDictionary<string, object> with camelCase keys.
        public static IElasticClient BuildClient(ElasticSearchSettings settings)
        {
            return new ElasticClient(new ConnectionSettings(new Uri(settings.Url)));
        }

        public static string BuildIndexName(ElasticSearchSettings settings)
        {
            return settings.IndexName.ToLowerInvariant();
        }

        public static string BuildKey(string key)
        {
            return key.Trim();
        }
    }
}

namespace GALREVAN.Framework.Hangfire
{
    // Keeps an identical job (same type, method and arguments) from being queued again while one still waits.
    public class DisableMultipleQueuedItemsFilterAttribute : JobFilterAttribute, IClientFilter, IServerFilter
    {
        private const string FingerprintKey = "QueuedFingerprint";
        private static readonly ConcurrentDictionary<string, byte> Waiting = new ConcurrentDictionary<string, byte>();

        public void OnCreating(CreatingContext context)
        {
            var fingerprint = $"{context.Job.Type.FullName}.{context.Job.Method.Name}({SerializationHelper.Serialize(context.Job.Args, SerializationOption.User)})";
            if (!Waiting.TryAdd(fingerprint, 0))
            {
                context.Canceled = true;
                return;
            }
            context.SetJobParameter(FingerprintKey, fingerprint);
        }

        public void OnCreated(CreatedContext context)
        {
        }

        public void OnPerforming(PerformingContext context)
        {
            var fingerprint = context.GetJobParameter<string>(FingerprintKey);
            if (fingerprint != null)
            {
                Waiting.TryRemove(fingerprint, out _);
            }
        }

        public void OnPerformed(PerformedContext context)
        {
        }
    }
}

namespace GALREVAN.Framework.Models
{
    public class Author
    {
        public Guid? UserId { get; set; }
        public string AuthorName { get; set; }
        public string AuthorPseudonym { get; set; }
    }
}
