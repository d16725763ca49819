/*
 * Queues a category for reindexing after it is saved, through the generic after-saved interceptor
 * bound to the category model, query and indexer types.
 */
using GALREVAN.NewsMng.Business;
using GALREVAN.NewsMng.Business.Models;

namespace GALREVAN.NewsMng.SearchBusiness.NewsInterceptors
{
    public class IndexCategoryBaseAfterSavedInterceptor : IndexContentBaseAfterSavedInterceptor<CategoryBaseModel, CategoryQueryModel>,ICategoryAfterSavedInterceptor
    {
        public IndexCategoryBaseAfterSavedInterceptor(IContentBaseIndexer<CategoryBaseModel, CategoryQueryModel> contentIndexer) : base(contentIndexer)
        {
        }
    }
}
