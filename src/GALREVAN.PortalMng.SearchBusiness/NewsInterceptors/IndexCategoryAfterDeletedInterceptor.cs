/*
 * Removes a deleted category from the portal search index by binding the generic after-deleted
 * interceptor to the category model, query and indexer types.
 */
using GALREVAN.NewsMng.Business;
using GALREVAN.NewsMng.Business.Models;

namespace GALREVAN.PortalMng.SearchBusiness.NewsInterceptors
{
    public class IndexCategoryAfterDeletedInterceptor : IndexContentBaseAfterDeletedInterceptor<CategoryBaseModel, CategoryQueryModel>, ICategoryAfterDeletedInterceptor
    {
        public IndexCategoryAfterDeletedInterceptor(IContentBaseIndexer<CategoryBaseModel, CategoryQueryModel> contentIndexer) : base(contentIndexer)
        {
        }
    }
}
