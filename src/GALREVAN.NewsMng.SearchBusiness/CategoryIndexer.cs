/*
 * Indexes category-like content through ContentBaseIndexer, with the paged queries it builds
 * limited to five category and event type codes.
 */
using Microsoft.Extensions.Logging;
using GALREVAN.NewsMng.Business;
using GALREVAN.NewsMng.Business.Models;
using GALREVAN.SearchService.Business;

namespace GALREVAN.NewsMng.SearchBusiness
{
    public class CategoryIndexer : ContentBaseIndexer<CategoryBaseModel, CategoryQueryModel>, IContentBaseIndexer<CategoryBaseModel, CategoryQueryModel>, ICategoryIndexer
    {
        public CategoryIndexer(
            ISearchObjectService<CategoryBaseModel> searchService,
            IContentBaseRepository<CategoryBaseModel, CategoryQueryModel> contentRepository,
            ILogger<CategoryIndexer> logger) : base(searchService, contentRepository, logger)
        {
        }

        /// <summary>
        /// This runs on each query built by IndexByPagination and IndexByApplication and replaces
        /// its Types. Content whose type is not in this list is left out of bulk reindexing.
        /// </summary>
        protected override void SetQueryModelTypes(ContentQueryModel queryModel)
        {
            queryModel.Types = new System.Collections.Generic.List<string>
            {
                "news-category",
                "highlight-category",
                "events",
                "newspaper-category",
                "NewspaperPublicationsCategory"
            };
        }
    }
}
