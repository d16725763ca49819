/*
 * Reindexes saved content in the portal search index by awaiting the indexer's Index call
 * directly, with no background job.
 */
using GALREVAN.Framework.Business;
using GALREVAN.NewsMng.Business.Models;
using System;
using System.Threading.Tasks;

namespace GALREVAN.PortalMng.SearchBusiness.NewsInterceptors
{
    public class IndexContentBaseAfterSavedInterceptor<T, Q> where T : ContentBaseModel where Q : ContentQueryModel
    {
        private readonly IContentBaseIndexer<T, Q> _contentIndexer;

        public virtual int Order { get; set; } = 997;

        public IndexContentBaseAfterSavedInterceptor(IContentBaseIndexer<T, Q> contentIndexer)
        {
            _contentIndexer = contentIndexer;
        }

        public virtual async Task Intercept(Guid applicationId, T oldContentModel, T contentModel, RequestUser actor)
        {
            // Only the new model is indexed, and the save pipeline waits until indexing returns.
            await _contentIndexer.Index(applicationId, contentModel);
        }
    }
}
