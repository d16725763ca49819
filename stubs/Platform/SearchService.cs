// Stand-in for the maker's GALREVAN.SearchService libraries (not published): documents, converters and the indexing service on NEST.
using GALREVAN.Framework.Common;
using GALREVAN.Framework.ElasticSearch;
using GALREVAN.Framework.ElasticSearch.Configs;
using GALREVAN.Framework.Entities;
using GALREVAN.Framework.Entities.Interfaces;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Metadata.Models;
using GALREVAN.Portal.Common;
using GALREVAN.SearchService.Entities;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nest;

namespace GALREVAN.SearchService.Entities
{
    public class SearchDocument
    {
        public string Id { get; set; }
        public string ApplicationId { get; set; }
        public string OriginalType { get; set; }
        public string ObjectType { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string Content { get; set; }
        public string SearchKeyword { get; set; }
        public string Code { get; set; }
        public string ImageUrl { get; set; }
        public string OwnerId { get; set; }
        public List<string> ParentIds { get; set; }
        public ACLObject ACLObject { get; set; }
        public List<RelatedObj> LabelsObjs { get; set; }
        public IDictionary<string, object> Metadata { get; set; } = new Dictionary<string, object>();
        public IDictionary<string, object> AdditionProperties { get; set; } = new Dictionary<string, object>();
    }

    public class SearchDocumentResponseModel : SearchDocument
    {
    }
}

namespace GALREVAN.SearchService.Business.Core
{
    public static class ElasticClientExtensions
    {
        public static async Task<Pagination<T>> GetPagedAsync<T>(this IElasticClient client, SearchRequest<SearchDocument> request, NodeBaseQueryModel query) where T : class
        {
            var pageSize = query.PageSize ?? 10000;
            var currentPage = query.PageSize.HasValue ? Math.Max(query.CurrentPage ?? 1, 1) : 1;
            request.From = (currentPage - 1) * pageSize;
            request.Size = pageSize;
            var response = await client.SearchAsync<T>(request);
            var total = (int)response.Total;
            return new Pagination<T>(response.Documents, total, currentPage, query.PageSize ?? total);
        }
    }
}

namespace GALREVAN.SearchService.Business
{
    public interface ISearchObjectGetterService<T>
    {
        Task<T> FindSearchObjectAsync(string applicationId, string id);
    }

    public interface ISearchDocumentBuilder<T>
    {
        Task<SearchDocumentResponseModel> Build(T item);
    }

    public interface ISearchDocumentConverter<T>
    {
        Task<SearchDocumentResponseModel> ConvertToDocument(T item);
        Task<T> ConvertToObject(SearchDocumentResponseModel document);
    }

    public interface ISearchObjectService<T>
    {
        Task<SearchDocumentResponseModel> IndexAsync(Guid applicationId, T item);
        Task<IEnumerable<SearchDocumentResponseModel>> IndexAsync(Guid applicationId, IEnumerable<T> items);
        Task<string> DeleteAsync(Guid applicationId, Guid id);
        Task<long?> DeleteAllAsync(string applicationId);
    }

    public interface IElasticSearchSettingResolver
    {
        ElasticSearchSettings GetSetting(string applicationId);
    }

    // Reads the Elasticsearch address and index name from configuration ("ElasticSearch:Url", "ElasticSearch:IndexName").
    public class ConfigurationElasticSearchSettingResolver : IElasticSearchSettingResolver
    {
        private readonly IConfiguration _configuration;

        public ConfigurationElasticSearchSettingResolver(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        public ElasticSearchSettings GetSetting(string applicationId)
        {
            var url = _configuration["ElasticSearch:Url"];
            var indexName = _configuration["ElasticSearch:IndexName"];
            if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(indexName))
            {
                return null;
            }
            return new ElasticSearchSettings { Url = url, IndexName = indexName };
        }
    }

    public static class SearchServiceCollectionExtensions
    {
        public static IServiceCollection RegisterSearchComponents(this IServiceCollection services, IConfiguration configuration)
        {
            services.AddSingleton<IElasticSearchSettingResolver>(new ConfigurationElasticSearchSettingResolver(configuration));
            return services;
        }
    }

    public class DefaultSearchDocumentBuilder<T> : ISearchDocumentBuilder<T>
    {
        public Task<SearchDocumentResponseModel> Build(T item)
        {
            var title = (item as ITitleEntity)?.Title;
            var doc = new SearchDocumentResponseModel
            {
                Id = (item as IIdEntity)?.Id.ToString(),
                ApplicationId = (item as IApplicationEntity)?.ApplicationId.ToString(),
                OriginalType = typeof(T).Name,
                ObjectType = typeof(T).Name,
                Title = string.IsNullOrEmpty(title) ? (item as INameEntity)?.Name : title,
                Description = (item as IDescriptionEntity)?.Description,
                Content = (item as IContentEntity)?.Content,
                Code = (item as ICodeEntity)?.Code,
                ImageUrl = (item as IImageEntity)?.ImageUrl,
                OwnerId = (item as IOwnerEntity)?.OwnerId?.ToString(),
                ACLObject = (item as IACLBaseEntity)?.ACLObject,
                LabelsObjs = (item as ILabelObjectsEntity)?.LabelsObjs
            };
            return Task.FromResult(doc);
        }
    }

    public class DefaultSearchDocumentConverter<T> : ISearchDocumentConverter<T>
    {
        private readonly ISearchDocumentBuilder<T> _searchDocumentBuilder;
        private readonly ISearchObjectGetterService<T> _searchObjectGetterService;

        public DefaultSearchDocumentConverter(ISearchDocumentBuilder<T> searchDocumentBuilder, ISearchObjectGetterService<T> searchObjectGetterService)
        {
            _searchDocumentBuilder = searchDocumentBuilder;
            _searchObjectGetterService = searchObjectGetterService;
        }

        public virtual async Task<SearchDocumentResponseModel> ConvertToDocument(T item)
        {
            var doc = await _searchDocumentBuilder.Build(item);
            await BuildAdditionProperties(doc, item);
            await BuildMetadataContent(doc, item);
            doc.SearchKeyword = await BuildSearchKeyword(doc, item);
            return doc;
        }

        public virtual async Task<T> ConvertToObject(SearchDocumentResponseModel document)
        {
            return await _searchObjectGetterService.FindSearchObjectAsync(document.ApplicationId, document.Id);
        }

        protected virtual Task BuildAdditionProperties(SearchDocumentResponseModel doc, T item)
        {
            if (item is BaseEntity entity)
            {
                TryAddProps(doc.AdditionProperties, nameof(entity.CreatedOnDate), entity.CreatedOnDate);
                TryAddProps(doc.AdditionProperties, nameof(entity.LastModifiedOnDate), entity.LastModifiedOnDate);
                TryAddProps(doc.AdditionProperties, nameof(entity.CreatedByUserId), entity.CreatedByUserId);
                TryAddProps(doc.AdditionProperties, nameof(entity.LastModifiedByUserId), entity.LastModifiedByUserId);
            }
            return Task.CompletedTask;
        }

        protected virtual Task BuildMetadataContent(SearchDocumentResponseModel doc, T item)
        {
            if (item is IMetadataObjs objInfo && objInfo.MetadataObjs != null)
            {
                doc.Metadata = objInfo.MetadataObjs.ToDictionary(x => x.FieldName, x => (object)x.FieldValues);
            }
            return Task.CompletedTask;
        }

        protected virtual Task<string> BuildSearchKeyword(SearchDocumentResponseModel document, T item)
        {
            var keyword = AddKeyword(string.Empty, document.Title);
            return Task.FromResult(AddKeyword(keyword, document.Description));
        }

        protected void TryAddProps(IDictionary<string, object> props, string key, object value)
        {
            key = ElasticUtils.BuildKey(key);
            if (value != null && !props.ContainsKey(key))
            {
                props.Add(key, value);
            }
        }

        protected string AddKeyword(string keyword, string value)
        {
            return string.IsNullOrWhiteSpace(value) ? keyword : $"{keyword} {value}";
        }
    }

    public class DefaultSearchObjectService<T> : ISearchObjectService<T>
    {
        private readonly ISearchDocumentConverter<T> _searchDocumentConverter;
        private readonly IElasticSearchSettingResolver _searchSettingResolver;

        public DefaultSearchObjectService(ISearchDocumentConverter<T> searchDocumentConverter, IElasticSearchSettingResolver searchSettingResolver)
        {
            _searchDocumentConverter = searchDocumentConverter;
            _searchSettingResolver = searchSettingResolver;
        }

        public async Task<SearchDocumentResponseModel> IndexAsync(Guid applicationId, T item)
        {
            var settings = _searchSettingResolver.GetSetting(applicationId.ToString());
            if (settings == null)
            {
                return null;
            }
            var doc = await _searchDocumentConverter.ConvertToDocument(item);
            var response = await ElasticUtils.BuildClient(settings).IndexAsync(doc, x => x.Index(ElasticUtils.BuildIndexName(settings)).Id(doc.Id));
            return response.IsValid ? doc : null;
        }

        public async Task<IEnumerable<SearchDocumentResponseModel>> IndexAsync(Guid applicationId, IEnumerable<T> items)
        {
            var settings = _searchSettingResolver.GetSetting(applicationId.ToString());
            if (settings == null || !items.Any())
            {
                return null;
            }
            var docs = (await items.SelectAsync(x => _searchDocumentConverter.ConvertToDocument(x))).ToList();
            var response = await ElasticUtils.BuildClient(settings).BulkAsync(b => b.Index(ElasticUtils.BuildIndexName(settings)).IndexMany(docs, (d, doc) => d.Id(doc.Id)));
            return response.IsValid ? docs : null;
        }

        public async Task<string> DeleteAsync(Guid applicationId, Guid id)
        {
            var settings = _searchSettingResolver.GetSetting(applicationId.ToString());
            if (settings == null)
            {
                return null;
            }
            var response = await ElasticUtils.BuildClient(settings).DeleteAsync(new DeleteRequest(ElasticUtils.BuildIndexName(settings), id.ToString()));
            return response.IsValid ? response.Id : null;
        }

        public async Task<long?> DeleteAllAsync(string applicationId)
        {
            var settings = _searchSettingResolver.GetSetting(applicationId);
            if (settings == null)
            {
                return null;
            }
            var response = await ElasticUtils.BuildClient(settings).DeleteByQueryAsync<SearchDocument>(d => d
                .Index(ElasticUtils.BuildIndexName(settings))
                .Query(q => q.Term(t => t.Field(x => x.ApplicationId.Suffix("keyword")).Value(applicationId))
                    && q.Term(t => t.Field(x => x.OriginalType.Suffix("keyword")).Value(typeof(T).Name))));
            return response.IsValid ? response.Deleted : null;
        }
    }
}
