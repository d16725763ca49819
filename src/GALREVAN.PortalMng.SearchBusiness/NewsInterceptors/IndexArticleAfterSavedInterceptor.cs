/*
 * Reindexes an article after it is saved, using the portal's generic after-saved interceptor bound
 * to the article model and query types.
 */
using GALREVAN.NewsMng.Business;
using GALREVAN.NewsMng.Business.Models;

namespace GALREVAN.PortalMng.SearchBusiness.NewsInterceptors
{
    public class IndexArticleAfterSavedInterceptor : IndexContentBaseAfterSavedInterceptor<ArticleBaseModel, ArticleQueryModel>, IArticleAfterSavedInterceptor
    {
        public IndexArticleAfterSavedInterceptor(IContentBaseIndexer<ArticleBaseModel, ArticleQueryModel> contentIndexer) : base(contentIndexer)
        {
        }
    }
}
