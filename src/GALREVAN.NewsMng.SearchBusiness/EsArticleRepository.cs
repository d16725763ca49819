/*
 * Serves article list, page and count queries from a search index when one is available for the
 * application, and otherwise falls back to the inherited ArticleRepository queries. Each query
 * method first honours an explicit UseSearchEngine flag on the query, then checks the
 * per-application search settings and the global engine switch. Only when all of these allow it
 * does the method convert the query, get matching documents from IndexHelper, reload full models
 * by id through the base class and sort them in memory.
 */
using Nest;

using Newtonsoft.Json;

using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Common.Extensions;
using GALREVAN.Framework.ElasticSearch;
using GALREVAN.Framework.Hangfire;
using GALREVAN.NewsMng.Business;
using GALREVAN.NewsMng.Business.Models;
using GALREVAN.NewsMng.Entities;
using GALREVAN.NewsMng.SearchBusiness.Helpers;
using GALREVAN.NodeMng.Business;
using GALREVAN.SearchService.Business;
using GALREVAN.SearchService.Entities;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GALREVAN.NewsMng.SearchBusiness
{
    public class EsArticleRepository : ArticleRepository, IArticleRepository
    {
        private const string CachePrefix = "NewsArticle";
        private readonly SearchEngine _searchEngine;
        private readonly INodeService _nodeService;
        private readonly IFlatNodeService _flatNodeService;
        private readonly IArticleModelFactory _articleModelFactory;
        private readonly ICacheService _cacheService;
        private readonly IElasticSearchSettingResolver _searchSettingResolver;

        /// <summary>
        /// Hands the shared dependencies to the base repository, which runs both the fallback
        /// queries and the id lookups; the engine switch and the settings resolver are used here
        /// only for routing.
        /// </summary>
        public EsArticleRepository(INodeService nodeService, SearchEngine searchEngine, IFlatNodeService flatNodeService, IArticleModelFactory articleModelFactory, ICacheService cacheService, IWorkContentService workContentService, IElasticSearchSettingResolver searchSettingResolver) :
            base(nodeService, flatNodeService, articleModelFactory, cacheService, workContentService)
        {
            _nodeService = nodeService;
            _searchEngine = searchEngine;
            _flatNodeService = flatNodeService;
            _articleModelFactory = articleModelFactory;
            _cacheService = cacheService;
            _searchSettingResolver = searchSettingResolver;
        }

        public override async Task<IEnumerable<ArticleBaseModel>> ListAllAsync(Guid applicationId, ArticleQueryModel queryModel)
        {
            // A null flag means no preference, so only an explicit false forces the base query;
            // true still has to pass the settings check below.
            if (queryModel.UseSearchEngine.HasValue)
            {
                if (!queryModel.UseSearchEngine.Value)
                {
                    return await base.ListAllAsync(applicationId, queryModel);
                }
            }

            // Settings are resolved per application from its id string; missing settings or a
            // globally disabled engine override a query that asked for the index.
            var searchSettings = _searchSettingResolver.GetSetting(applicationId.ToString());
            if (searchSettings == null || !_searchEngine.UseSearchEngine)
            {
                return await base.ListAllAsync(applicationId, queryModel);
            }

            var flatNodeQueryModel = ConvertArticleQueryModelToFlatNodeQueryModel(queryModel);
            // Only the hit ids are used from the ArticleBaseModel documents, because full models
            // are reloaded from the base repository in the next step.
            var documents = await IndexHelper.GetAllSearchDocumentAsync(applicationId, flatNodeQueryModel, nameof(ArticleBaseModel), searchSettings);
            var models = await ConvertSearchDocumentsToArticleBaseModel(applicationId, documents.Content);
            var sorts = BuildSortExpression(queryModel);
            // The models are sorted again here so the result follows the query's Sort, whatever
            // order ListByIdsAsync returns them in.
            var results = models.AsQueryable().ApplySorting(sorts);
            return results;
        }

        public override async Task<Pagination<ArticleBaseModel>> GetAllAsync(Guid applicationId, ArticleQueryModel queryModel)
        {
            if (queryModel.UseSearchEngine.HasValue)
            {
                if (!queryModel.UseSearchEngine.Value)
                {
                    return await base.GetAllAsync(applicationId, queryModel);
                }
            }

            var searchSettings = _searchSettingResolver.GetSetting(applicationId.ToString());
            if (searchSettings == null || !_searchEngine.UseSearchEngine)
            {
                return await base.GetAllAsync(applicationId, queryModel);
            }

            var flatNodeQueryModel = ConvertArticleQueryModelToFlatNodeQueryModel(queryModel);
            var documents = await IndexHelper.GetAllSearchDocumentAsync(applicationId, flatNodeQueryModel, nameof(ArticleBaseModel), searchSettings);
            var models = await ConvertSearchDocumentsToArticleBaseModel(applicationId, documents?.Content);
            var sorts = BuildSortExpression(queryModel);
            var results = models.AsQueryable().ApplySorting(sorts);
            // Totals and paging come from the search response, so TotalRecords counts index hits
            // even when a hit with an invalid id produces no model.
            return new Pagination<ArticleBaseModel>(results, documents.TotalRecords, documents.CurrentPage, documents.PageSize);
        }

        public override async Task<int> GetCountAsync(Guid applicationId, ArticleQueryModel queryModel)
        {
            if (queryModel.UseSearchEngine.HasValue)
            {
                if (!queryModel.UseSearchEngine.Value)
                {
                    return await base.GetCountAsync(applicationId, queryModel);
                }
            }

            var searchSettings = _searchSettingResolver.GetSetting(applicationId.ToString());
            if (searchSettings == null || !_searchEngine.UseSearchEngine)
            {
                return await base.GetCountAsync(applicationId, queryModel);
            }

            var flatNodeQueryModel = ConvertArticleQueryModelToFlatNodeQueryModel(queryModel);
            // The count comes straight from the index, without loading any models.
            return await IndexHelper.CountAllSearchDocumentAsync(applicationId, flatNodeQueryModel, nameof(ArticleBaseModel), searchSettings);
        }

        /// <summary>
        /// Turns the query's Sort text into the form ApplySorting takes. Empty or blank gives
        /// "-Sort". "-SortOrder" and "+SortOrder" keep their sign and become "-Order" and "+Order",
        /// since Sort[0] is the char '-' or '+' and char plus string concatenates. Anything else
        /// goes through FormatSortInput.
        /// </summary>
        protected virtual string BuildSortExpression(ArticleQueryModel queryModel)
        {
            if (string.IsNullOrWhiteSpace(queryModel.Sort)) return "-Sort";
            if (queryModel.Sort == "-SortOrder" || queryModel.Sort == "+SortOrder") return queryModel.Sort[0] + "Order";
            return queryModel.Sort.FormatSortInput();
        }

        protected virtual async Task<IEnumerable<ArticleBaseModel>> ConvertSearchDocumentsToArticleBaseModel(Guid applicationId, IEnumerable<SearchDocumentResponseModel> searchDocuments)
        {
            // A hit whose id is not a valid GUID, such as "abc", is dropped instead of failing the
            // call; the remaining ids are loaded in a single ListByIdsAsync call.
            var ids = searchDocuments.Where(x => Guid.TryParse(x.Id, out _)).Select(x => Guid.Parse(x.Id)).ToList();
            var models = await base.ListByIdsAsync(applicationId, ids);
            return models;
        }
    }
}
