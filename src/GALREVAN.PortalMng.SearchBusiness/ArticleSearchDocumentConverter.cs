/*
 * Turns an article into a search document by extending the base converter's additional properties
 * with a category breadcrumb. It loads the article's category relations, takes the one flagged as
 * main, resolves that category's URL and stores the result under "CategoryBreadcrumb". The
 * repository and URL lookups are async but are waited on synchronously.
 */
using GALREVAN.NewsMng.Business.Models;
using GALREVAN.SearchService.Business;
using GALREVAN.SearchService.Entities;
using System.Collections.Generic;
using GALREVAN.Framework.Common;
using System.Linq;
using GALREVAN.UrlMng.Business;
using GALREVAN.PortalNewsMng.Business.Models;
using GALREVAN.NewsMng.Business;

namespace GALREVAN.PortalMng.SearchBusiness
{
    public class ArticleSearchDocumentConverter : ContentBaseSearchDocumentConverter<ArticleBaseModel>, ISearchDocumentConverter<ArticleBaseModel>
    {
        private readonly IArticleCategoryRelationRepository _articleCategoryRelationRepository;
        private readonly IUrlMngService _urlMngService;

        public ArticleSearchDocumentConverter(IArticleCategoryRelationRepository articleCategoryRelationRepository,
            IUrlMngService urlMngService)
        {
            _articleCategoryRelationRepository = articleCategoryRelationRepository;
            _urlMngService = urlMngService;
        }

        protected override void BuildAdditionProperties(SearchDocument doc, ArticleBaseModel item)
        {
            base.BuildAdditionProperties(doc, item);

            var props = doc.AdditionProperties;

            // Build breadcrumb
            var categoryBreadcrumbs = new List<PortalCategoryBreadcrumbModel>();
            // The override is synchronous, so the lookup blocks the calling thread, and
            // GetAwaiter().GetResult() rethrows the original exception rather than an
            // AggregateException. The query holds only this article's id.
            var articleCategoryRelations = _articleCategoryRelationRepository.ListAllAsync(item.ApplicationId,
                new ArticleObjectRelationQueryModel { ArticleIds = (new[] { item.Id }) }).GetAwaiter().GetResult();
            if (articleCategoryRelations != null && articleCategoryRelations.Any())
            {
                // Only the first relation flagged as main is used, and any others are ignored.
                // With no main relation the breadcrumb stays empty.
                var mainArticleCategoryRelation = articleCategoryRelations.FirstOrDefault(x => x.IsMainCategory == true);
                if (mainArticleCategoryRelation != null)
                {
                    var categoryUrl = _urlMngService.FindByRelatedObjectIdAndResponseOkResultAsync(item.ApplicationId, mainArticleCategoryRelation.ObjectId.ToString()).GetAwaiter().GetResult();
                    // A category without a URL adds no entry, so the breadcrumb holds zero or one
                    // item.
                    if (categoryUrl != null)
                    {
                        categoryBreadcrumbs.Add(new PortalCategoryBreadcrumbModel
                        {
                            Id = mainArticleCategoryRelation.ObjectId.ToString(),
                            Code = mainArticleCategoryRelation.RelatedObj2.ObjectCode,
                            Name = mainArticleCategoryRelation.RelatedObj2.ObjectName,
                            Url = categoryUrl.Uri
                        });
                    }
                }
            }

            // The list is passed to TryAddProps even when it is empty.
            TryAddProps(props, "CategoryBreadcrumb", categoryBreadcrumbs);
        }
    }
}
