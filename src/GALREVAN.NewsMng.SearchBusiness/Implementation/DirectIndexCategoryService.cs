/*
 * Overrides the conversion step of EsCategoryRepository so that each search document response
 * becomes a CategoryBaseModel through the injected ISearchDocumentConverter. The remaining
 * dependencies go to the base constructor.
 */
using GALREVAN.Framework.Cache;
using GALREVAN.NewsMng.Business;
using GALREVAN.NewsMng.Business.Models;
using GALREVAN.NewsMng.SearchBusiness.Helpers;
using GALREVAN.SearchService.Business;
using System.Collections.Generic;
using System.Threading.Tasks;
using GALREVAN.Framework.Common;
using GALREVAN.SearchService.Entities;
using System;
using GALREVAN.FileManagementService.Business;
using GALREVAN.NodeMng.Business;

namespace GALREVAN.NewsMng.SearchBusiness.Implementation
{
    public class DirectIndexCategoryService : EsCategoryRepository
    {
        /// <summary>
        /// Converter applied to each search document in the override below.
        /// </summary>
        private readonly ISearchDocumentConverter<CategoryBaseModel> _searchDocumentConverter;
        public DirectIndexCategoryService(SearchEngine searchEngine, INodeService nodeService,IFlatNodeService flatNodeService, ICategoryModelFactory categoryModelFactory,IArticleModelFactory articleModelFactory, ICacheService cacheService, ISearchDocumentConverter<CategoryBaseModel> searchDocumentConverter, IElasticSearchSettingResolver searchSettingResolver) : base(searchEngine, nodeService, flatNodeService, categoryModelFactory, articleModelFactory, cacheService, searchSettingResolver)
        {
            _searchDocumentConverter = searchDocumentConverter;
        }

        /// <summary>
        /// applicationId is not read. Conversion is per document through SelectAsync.
        /// </summary>
        protected override async Task<IEnumerable<CategoryBaseModel>> ConvertSearchDocumentsToCategoryBaseModel(Guid applicationId, IEnumerable<SearchDocumentResponseModel> searchDocuments)
        {
            return await searchDocuments.SelectAsync(x => _searchDocumentConverter.ConvertToObject(x));
        }
    }
}
