/*
 * Reindexes articles after their category relations are deleted. Intercept only enqueues a
 * Hangfire job. That job, InterceptJob, lists the articles named by the deleted relations and
 * passes any it finds to IArticleIndexer.IndexList.
 */
using System.Linq;
using System.Threading.Tasks;
using Hangfire;
using GALREVAN.Framework.Business;
using GALREVAN.NewsMng.Business;
using GALREVAN.NewsMng.Business.Interceptors;
using GALREVAN.NewsMng.Business.Models.ArticleObjectRelations;
using System;
using System.Collections.Generic;
using GALREVAN.NewsMng.Business.Models;

namespace GALREVAN.NewsMng.SearchBusiness.NewsInterceptors
{

    public class IndexArticleAfterDeletedArticleCategoryRelationInterceptor : IArticleCategoryRelationAfterDeleteInterceptor
    {
        private readonly IArticleIndexer _articleIndexer;
        private readonly IArticleService _articleService;

        public int Order { get; set; } = 101;

        public IndexArticleAfterDeletedArticleCategoryRelationInterceptor(IArticleIndexer articleIndexer, IArticleService articleService)
        {
            _articleIndexer = articleIndexer;
            _articleService = articleService;
        }

        public async Task Intercept(Guid applicationId, IEnumerable<ArticleObjectRelationResponseModel> ArticleRelationModel, RequestUser actor)
        {
            // Hangfire serializes the arguments and invokes InterceptJob later, so that method
            // must stay public and its parameters serializable. This method returns as soon as the
            // job is enqueued.
            BackgroundJob.Enqueue(() => InterceptJob(applicationId, ArticleRelationModel, actor));


        }
        public async Task InterceptJob(Guid applicationId, IEnumerable<ArticleObjectRelationResponseModel> ArticleRelationModel, RequestUser actor)
        {
            // The article ids come from every deleted relation. Duplicates are passed along as
            // they are.
            var articles = await _articleService.ListAllAsync(applicationId, new ArticleQueryModel
            {
                ListId = ArticleRelationModel.Select(x => x.ArticleId).ToList(),
                UseSearchEngine = false,
            });
            // A null or empty listing skips the indexer call.
            if (articles != null && articles.Any())
            {
                await _articleIndexer.IndexList(applicationId, articles);
            }
        }
    }
}
