/*
 * Article indexer for the portal search layer. It adds nothing of its own and hands the article
 * search service, repository and logger to its ContentBaseIndexer base.
 */
using Microsoft.Extensions.Logging;
using GALREVAN.NewsMng.Business;
using GALREVAN.NewsMng.Business.Models;
using GALREVAN.SearchService.Business;

namespace GALREVAN.PortalMng.SearchBusiness
{
    public class ArticleIndexer :
        ContentBaseIndexer<ArticleBaseModel, ArticleQueryModel>, IContentBaseIndexer<ArticleBaseModel, ArticleQueryModel>, IArticleIndexer
    {
        public ArticleIndexer(ISearchObjectService<ArticleBaseModel> searchService, IContentBaseRepository<ArticleBaseModel, ArticleQueryModel> contentRepository, ILogger<ArticleIndexer> logger) : base(searchService, contentRepository, logger)
        {
        }
    }
}
