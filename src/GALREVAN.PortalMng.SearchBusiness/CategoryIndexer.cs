/*
 * Category indexer for the portal search layer. It passes the category search service, repository
 * and logger to its ContentBaseIndexer base and declares no type filter of its own.
 */
using Microsoft.Extensions.Logging;
using GALREVAN.NewsMng.Business;
using GALREVAN.NewsMng.Business.Models;
using GALREVAN.SearchService.Business;

namespace GALREVAN.PortalMng.SearchBusiness
{
    public class CategoryIndexer :
        ContentBaseIndexer<CategoryBaseModel, CategoryQueryModel>, IContentBaseIndexer<CategoryBaseModel, CategoryQueryModel>, ICategoryIndexer
    {
        public CategoryIndexer(ISearchObjectService<CategoryBaseModel> searchService, IContentBaseRepository<CategoryBaseModel, CategoryQueryModel> contentRepository, ILogger<CategoryIndexer> logger) : base(searchService, contentRepository, logger)
        {
        }
    }
}
