/*
 * Overrides the conversion step of EsArticleRepository so that each search document response
 * becomes an ArticleBaseModel through the injected ISearchDocumentConverter. Every other
 * constructor dependency passes straight to the base class.
 */
using GALREVAN.Framework.Cache;
using GALREVAN.NewsMng.Business;
using GALREVAN.NewsMng.Business.Models;
using GALREVAN.NewsMng.SearchBusiness.Helpers;
using GALREVAN.SearchService.Business;
using GALREVAN.SearchService.Entities;
using System.Collections.Generic;
using System.Threading.Tasks;
using GALREVAN.Framework.Common;
using System;
using GALREVAN.FileManagementService.Business;
using GALREVAN.NodeMng.Business;

namespace GALREVAN.NewsMng.SearchBusiness.Implementation
{
    public class DirectIndexArticleService : EsArticleRepository
    {
        /// <summary>
        /// Converter used for every document handed to the override below.
        /// </summary>
        private readonly ISearchDocumentConverter<ArticleBaseModel> _searchDocumentConverter;
        public DirectIndexArticleService(ISearchDocumentConverter<ArticleBaseModel> searchDocumentConverter
            , INodeService nodeService, SearchEngine searchEngine, IFlatNodeService flatNodeService
            , IArticleModelFactory articleModelFactory, ICacheService cacheService
            , IWorkContentService workContentService, IElasticSearchSettingResolver searchSettingResolver) :
            base(nodeService,
                searchEngine, flatNodeService, articleModelFactory, cacheService, workContentService,
                searchSettingResolver)
        {
            _searchDocumentConverter = searchDocumentConverter;
        }

        /// <summary>
        /// applicationId is not used here. Each document is converted on its own through
        /// SelectAsync, and the awaited result is returned.
        /// </summary>
        protected override async Task<IEnumerable<ArticleBaseModel>> ConvertSearchDocumentsToArticleBaseModel(Guid applicationId, IEnumerable<SearchDocumentResponseModel> searchDocuments)
        {
            return await searchDocuments.SelectAsync(x => _searchDocumentConverter.ConvertToObject(x));
        }
    }
}
