/*
 * Extends the portal search documents for content models with searchability and deletion flags.
 * For article-type models it also adds keywords from the HTML-stripped body and the content type.
 */
using GALREVAN.NewsMng.Business.Models;
using GALREVAN.SearchService.Business;
using GALREVAN.SearchService.Entities;
using GALREVAN.Framework.Common;
using GALREVAN.Portal.Common;

namespace GALREVAN.PortalMng.SearchBusiness
{
    public class ContentBaseSearchDocumentConverter<T> : SearchDocumentConverter<T>, ISearchDocumentConverter<T> where T : ContentBaseModel
    {
        protected override void BuildAdditionProperties(SearchDocument doc, T item)
        {
            base.BuildAdditionProperties(doc, item);
            var props = doc.AdditionProperties;
            // IsSearchable takes the IsPublish value, so publication state decides searchability.
            TryAddProps(props, "IsSearchable", item.IsPublish);
            TryAddProps(props, "IsDeleted", item.IsDeleted);
        }

        protected override string BuildSearchKeyword(SearchDocument document, T item)
        {
            var returnResult = base.BuildSearchKeyword(document, item);
            // Only IArticleContentEntity models with non-empty ArticleContent add keywords; others
            // keep the base keyword, trimmed.
            if (item is IArticleContentEntity content)
            {
                if (!string.IsNullOrEmpty(content.ArticleContent))
                {
                    var strippedHtmlValue = Utils.StripHTML(content.ArticleContent);

                    returnResult = AddKeyword(returnResult, strippedHtmlValue);
                    returnResult = AddKeyword(returnResult, content.ContentTypeObj.ToString());
                }
            }

            return returnResult.Trim();
        }
    }
}
