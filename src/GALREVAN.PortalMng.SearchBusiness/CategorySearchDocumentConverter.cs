/*
 * Adds a Breadcrumb list to category search documents, built from the category's slash-separated
 * CompletePath, CompleteCode and CompleteName, with a URL lookup for each ancestor.
 */
using System.Collections.Generic;
using GALREVAN.NewsMng.Business.Models;
using GALREVAN.SearchService.Business;
using GALREVAN.SearchService.Entities;
using GALREVAN.UrlMng.Business;
using GALREVAN.PortalNewsMng.Business.Models;

namespace GALREVAN.PortalMng.SearchBusiness
{
    public class CategorySearchDocumentConverter : ContentBaseSearchDocumentConverter<CategoryBaseModel>, ISearchDocumentConverter<CategoryBaseModel>
    {
        private readonly IUrlMngService _urlMngService;

        public CategorySearchDocumentConverter(IUrlMngService urlMngService)
        {
            _urlMngService = urlMngService;
        }
        protected override void BuildAdditionProperties(SearchDocument doc, CategoryBaseModel item)
        {
            base.BuildAdditionProperties(doc, item);

            var props = doc.AdditionProperties;

            // Build breadcrumb
            var breadCrumbs = new List<PortalCategoryBreadcrumbModel>();
            // The three strings must split into the same number of segments, so that index i names
            // the same level in each. A null in any of them leaves the breadcrumb empty. Example:
            // CompletePath p1/p2/p3 makes p1 and p2 ancestors, looked up with Order 0 and 1, and
            // then adds p3 as the last entry.
            var names = item.CompleteName?.Split("/");
            var codes = item.CompleteCode?.Split("/");
            var paths = item.CompletePath?.Split("/");
            if (names != null && codes != null && paths != null)
            {
                for (var i = 0; i < paths.Length - 1; i++)
                {
                    // Blocks on the async lookup, using the path segment as the related object id.
                    // An ancestor without an OK URL is left out.
                    var categoryUrl = _urlMngService.FindByRelatedObjectIdAndResponseOkResultAsync(item.ApplicationId, paths[i]).GetAwaiter().GetResult();
                    if (categoryUrl != null)
                    {
                        breadCrumbs.Add(new PortalCategoryBreadcrumbModel
                        {
                            Id = paths[i],
                            Code = codes[i],
                            Name = names[i],
                            Url = categoryUrl.Uri,
                            Order = i
                        });
                    }
                }

                // The last segment is the category itself, added with an empty Url and no Order.
                breadCrumbs.Add(new PortalCategoryBreadcrumbModel
                {
                    Id = paths[^1],
                    Code = codes[^1],
                    Name = names[^1],
                    Url = string.Empty
                });
            }

            TryAddProps(props, "Breadcrumb", breadCrumbs);
        }
    }
}
