/*
 * Removes a deleted article from the portal search index by binding the generic after-deleted
 * interceptor to the article model, query and indexer types.
 */
using GALREVAN.NewsMng.Business;
using GALREVAN.NewsMng.Business.Models;

namespace GALREVAN.PortalMng.SearchBusiness.NewsInterceptors
{
    public class IndexArticleAfterDeletedInterceptor : IndexContentBaseAfterDeletedInterceptor<ArticleBaseModel, ArticleQueryModel>, IArticleAfterDeletedInterceptor
    {
        public IndexArticleAfterDeletedInterceptor(IContentBaseIndexer<ArticleBaseModel, ArticleQueryModel> contentIndexer) : base(contentIndexer)
        {
        }
    }
}
