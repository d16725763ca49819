/*
 * Reindexes articles after their category relations are saved. Intercept enqueues a Hangfire job
 * that runs Interceptor. Interceptor lists the articles named by the updated relations and sends
 * them to IArticleIndexer.IndexList. The old relations and the actor travel with the job but are
 * not read.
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

    public class IndexArticleAfterSaveArticleCategoryRelationInterceptor : IArticleCategoryRelationAfterSavedInterceptor
    {
        private readonly IArticleIndexer _articleIndexer;
        private readonly IArticleService _articleService;



        public int Order { get; set; } = 100;

        public IndexArticleAfterSaveArticleCategoryRelationInterceptor(IArticleService articleService, IArticleIndexer articleIndexer)
        {
            _articleIndexer = articleIndexer;
            _articleService = articleService;
        }

        public async Task Intercept(Guid applicationId, IEnumerable<ArticleObjectRelationResponseModel> oldarticleObjectRelationResponseModels, IEnumerable<ArticleObjectRelationResponseModel> updateArticleObjectRelationResponseModels, RequestUser actor)
        {
            // Hangfire serializes all four arguments, including the unused old relations, and
            // calls Interceptor later. That method must therefore stay public.
            BackgroundJob.Enqueue(() => Interceptor(applicationId, oldarticleObjectRelationResponseModels, updateArticleObjectRelationResponseModels, actor));
        }
        public async Task Interceptor(Guid applicationId, IEnumerable<ArticleObjectRelationResponseModel> oldarticleObjectRelationResponseModels, IEnumerable<ArticleObjectRelationResponseModel> updateArticleObjectRelationResponseModels, RequestUser actor)
        {
            // Only the updated relations supply article ids, so an article that appears only in
            // the old relations is not reindexed here.
            var articles = await _articleService.ListAllAsync(applicationId, new ArticleQueryModel
            {
                ListId = updateArticleObjectRelationResponseModels.Select(x => x.ArticleId).ToList(),
                UseSearchEngine = false,
            });
            // No articles means no indexing call.
            if (articles != null && articles.Any())
            {
                await _articleIndexer.IndexList(applicationId, articles);
            }
        }
    }
}
