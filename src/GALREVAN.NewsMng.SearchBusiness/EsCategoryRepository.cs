/*
 * Routes category list, page and count queries to a search index when the query and the
 * application's settings allow it, and otherwise to the inherited CategoryRepository. Each query
 * goes through the same steps. An explicit UseSearchEngine of false, missing settings for the
 * application or a disabled engine sends it to the base query. Otherwise the query is converted to
 * a node query, IndexHelper returns matching CategoryBaseModel documents, their GUID ids are
 * reloaded as full models through the base class, and the models are sorted in memory.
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
    public class EsCategoryRepository : CategoryRepository, ICategoryRepository
    {
        private const string CachePrefix = "NewsCategory";
        private readonly SearchEngine _searchEngine;
        private readonly INodeService _nodeService;
        private readonly IFlatNodeService _flatNodeService;
        private readonly IArticleModelFactory _articleModelFactory;
        private readonly ICacheService _cacheService;
        private readonly IElasticSearchSettingResolver _searchSettingResolver;

        /// <summary>
        /// Only the node services and the category factory go to the base repository; the engine
        /// switch and the settings resolver are used here for routing.
        /// </summary>
        public EsCategoryRepository(SearchEngine searchEngine, INodeService nodeService, IFlatNodeService flatNodeService, ICategoryModelFactory categoryModelFactory, IArticleModelFactory articleModelFactory, ICacheService cacheService, IElasticSearchSettingResolver searchSettingResolver) :
            base(nodeService, flatNodeService, categoryModelFactory)
        {
            _nodeService = nodeService;
            _searchEngine = searchEngine;
            _flatNodeService = flatNodeService;
            _articleModelFactory = articleModelFactory;
            _cacheService = cacheService;
            _searchSettingResolver = searchSettingResolver;
        }

        public override async Task<IEnumerable<CategoryBaseModel>> ListAllAsync(Guid applicationId, CategoryQueryModel queryModel)
        {
            // A null flag leaves the choice to settings; only an explicit false skips the index
            // for this call.
            if (queryModel.UseSearchEngine.HasValue)
            {
                if (!queryModel.UseSearchEngine.Value)
                {
                    return await base.ListAllAsync(applicationId, queryModel);
                }
            }

            var searchSettings = _searchSettingResolver.GetSetting(applicationId.ToString());
            // Without settings for this application, or with the engine switched off, the base
            // query runs even if the caller set UseSearchEngine to true.
            if (searchSettings == null || !_searchEngine.UseSearchEngine)
            {
                return await base.ListAllAsync(applicationId, queryModel);
            }

            var nodeQueryModel = ConvertCategoryQueryModelToNodeQueryModel(queryModel);
            var result = await IndexHelper.GetAllSearchDocumentAsync(applicationId, nodeQueryModel, nameof(CategoryBaseModel), searchSettings);
            // This method parses ids inline rather than calling
            // ConvertSearchDocumentsToCategoryBaseModel, so overriding that hook changes
            // GetAllAsync but not ListAllAsync. Ids that are not GUIDs are skipped.
            var ids = result.Content.Where(x => Guid.TryParse(x.Id, out _)).Select(x => Guid.Parse(x.Id)).ToList();
            var models = await base.ListByIdsAsync(applicationId, ids);

            var sorts = BuildSortExpression(queryModel);
            // The models are sorted in memory after loading, so the returned order follows the
            // query's Sort and not the order ListByIdsAsync gives back.
            var results = models.AsQueryable().ApplySorting(sorts);
            return results;
        }

        public override async Task<Pagination<CategoryBaseModel>> GetAllAsync(Guid applicationId, CategoryQueryModel queryModel)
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

            var nodeQueryModel = ConvertCategoryQueryModelToNodeQueryModel(queryModel);
            var result = await IndexHelper.GetAllSearchDocumentAsync(applicationId, nodeQueryModel, nameof(CategoryBaseModel), searchSettings);
            // This goes through the overridable conversion hook, so a subclass can change how hits
            // become models for paged results.
            var models = await ConvertSearchDocumentsToCategoryBaseModel(applicationId, result.Content);

            var sorts = BuildSortExpression(queryModel);
            var results = models.AsQueryable().ApplySorting(sorts);
            // The page metadata comes from the search result, so TotalRecords counts index hits
            // and can exceed the number of models actually loaded.
            return new Pagination<CategoryBaseModel>(results, result.TotalRecords, result.CurrentPage, result.PageSize);
        }

        public override async Task<int> GetCountAsync(Guid applicationId, CategoryQueryModel queryModel)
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

            var nodeQueryModel = ConvertCategoryQueryModelToNodeQueryModel(queryModel);
            // The count comes from the index alone, without loading any categories.
            return await IndexHelper.CountAllSearchDocumentAsync(applicationId, nodeQueryModel, nameof(CategoryBaseModel), searchSettings);
        }

        /// <summary>
        /// For categories the default sort is "-Order", not the article default of "-Sort".
        /// "+SortOrder" maps to "+Order" because Sort[0] is '+' and char plus string concatenates;
        /// any other value goes through FormatSortInput.
        /// </summary>
        protected virtual string BuildSortExpression(CategoryQueryModel queryModel)
        {
            if (string.IsNullOrWhiteSpace(queryModel.Sort)) return "-Order";
            if (queryModel.Sort == "-SortOrder" || queryModel.Sort == "+SortOrder") return queryModel.Sort[0] + "Order";
            return queryModel.Sort.FormatSortInput();
        }

        protected virtual async Task<IEnumerable<CategoryBaseModel>> ConvertSearchDocumentsToCategoryBaseModel(Guid applicationId, IEnumerable<SearchDocumentResponseModel> searchDocuments)
        {
            // Non-GUID ids are filtered out before parsing, so Guid.Parse never receives an
            // invalid value, and the remaining ids are loaded in one base call.
            var ids = searchDocuments.Where(x => Guid.TryParse(x.Id, out _)).Select(x => Guid.Parse(x.Id)).ToList();
            var models = await base.ListByIdsAsync(applicationId, ids);
            return models;
        }
    }
}
