/*
 * Queues an article for search indexing after it is saved. It binds the generic after-saved
 * interceptor to the article types and sets Order to 98 instead of the base 997.
 */
using Hangfire;
using GALREVAN.Framework.Business;
using GALREVAN.NewsMng.Business;
using GALREVAN.NewsMng.Business.Models;

namespace GALREVAN.NewsMng.SearchBusiness.NewsInterceptors
{
    public class IndexArticleAfterSavedInterceptor : IndexContentBaseAfterSavedInterceptor<ArticleBaseModel, ArticleQueryModel>, IArticleAfterSavedInterceptor
    {
        public override int Order { get; set; } = 98;

        public IndexArticleAfterSavedInterceptor(IContentBaseIndexer<ArticleBaseModel, ArticleQueryModel> contentIndexer) : base(contentIndexer)
        {
        }
    }
}
