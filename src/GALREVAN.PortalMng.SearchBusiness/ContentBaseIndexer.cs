/*
 * Base class that pushes content of type T into a search index and removes it, reading from the
 * content repository and writing through the search object service. Whole-application indexing
 * counts the pages once, then passes each page through pagination, query and list indexing in
 * turn. The single-item and delete methods log failures and swallow them. List, query and
 * application indexing log failures and rethrow them, so their callers see the exception.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Hangfire;
using GALREVAN.NewsMng.Business;
using GALREVAN.NewsMng.Business.Models;
using GALREVAN.SearchService.Business;
using System.Collections.Generic;

namespace GALREVAN.PortalMng.SearchBusiness
{
    /// <summary>
    /// Subclasses fix T and its query type Q; Q has to be mappable from ContentQueryModel for the
    /// paging methods to work.
    /// </summary>
    public abstract class ContentBaseIndexer<T, Q>
    where T : ContentBaseModel where Q : ContentQueryModel
    {
        protected readonly IContentBaseRepository<T, Q> ContentRepository;
        protected readonly ISearchObjectService<T> SearchService;
        protected readonly ILogger<ContentBaseIndexer<T, Q>> Logger;

        protected ContentBaseIndexer(ISearchObjectService<T> searchService, IContentBaseRepository<T, Q> contentRepository,
            ILogger<ContentBaseIndexer<T, Q>> logger)
        {
            this.SearchService = searchService;
            ContentRepository = contentRepository;
            Logger = logger;
        }

        [DisableMultipleQueuedItemsFilter]
        public virtual async Task Index(Guid applicationId, T content)
        {
            try
            {
                // A null result from the search service counts as failure and becomes an
                // exception, which the catch below logs, so indexing failures never reach the
                // caller.
                var result = await SearchService.IndexAsync(applicationId, content);
                if (result == null)
                    throw new Exception($"Cannot index content {content.Title}");
            }
            catch (Exception e)
            {
                Logger.LogError(e, "FailedToIndex" + typeof(T).ToString());
            }

        }

        [DisableMultipleQueuedItemsFilter]
        public virtual async Task IndexList(Guid applicationId, IEnumerable<T> contents)
        {
            try
            {
                // Exceptions are logged with the content type name and rethrown, so IndexByQuery
                // logs them a second time before passing them on.
                await SearchService.IndexAsync(applicationId, contents);
            }
            catch (Exception e)
            {
                Logger.LogError(e, "FailedToIndex" + typeof(T).ToString());
                throw;
            }
        }

        [DisableMultipleQueuedItemsFilter]
        public virtual async Task IndexByPagination(Guid applicationId, int currentPage, int pageSize, string sort)
        {
            var baseQueryModel = new ContentQueryModel
            {
                PageSize = pageSize,
                CurrentPage = currentPage,
                Sort = sort
            };
            // Copies the paging fields onto the subclass query type Q so the repository receives
            // its own query model.
            var queryModel = AutoMapperUtils.AutoMap<ContentQueryModel, Q>(baseQueryModel);

            await this.IndexByQuery(applicationId, queryModel);
        }


        [DisableMultipleQueuedItemsFilter]
        public virtual async Task IndexByApplication(Guid applicationId)
        {
            this.Logger.LogInformation("Indexing the " + typeof(T).ToString() + "...");
            try
            {
                var pageSize = 100;
                var baseQueryModel = new ContentQueryModel
                {
                    PageSize = 100,
                    CurrentPage = 1
                };
                var queryModel = AutoMapperUtils.AutoMap<ContentQueryModel, Q>(baseQueryModel);

                // This first call only learns TotalPages for a page size of 100; page 1 is fetched
                // again inside the loop.
                var paginatedResult = await this.ContentRepository.GetAllAsync(applicationId, queryModel);
                var totalPage = paginatedResult.TotalPages;

                // Example: if the repository reports 3 total pages, pages 1, 2 and 3 are indexed
                // one after another with size 100 and an empty sort, while zero total pages
                // indexes nothing. A failing page stops the loop and the exception is rethrown.
                for (var currentPage = 1; currentPage <= totalPage; currentPage++)
                {
                    await this.IndexByPagination(applicationId, currentPage, pageSize, "");
                }
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Failed to index the " + typeof(T).ToString() + ".");
                throw;
            }
            this.Logger.LogInformation("Finish indexing " + typeof(T).ToString() + ".");
        }

        [DisableMultipleQueuedItemsFilter]
        public virtual async Task IndexByQuery(Guid applicationId, Q queryModel)
        {
            try
            {
                // Lists the content matching the query, including its paging, and sends the whole
                // list to IndexList in one call.
                var list = await this.ContentRepository.ListAllAsync(applicationId, queryModel);
                await this.IndexList(applicationId, list);
            }
            catch (Exception e)
            {
                // The log text shows a null CurrentPage as 1; the exception is then rethrown.
                Logger.LogError(e, "Failed to index the " + typeof(T).ToString() + ". Current page: " +
                    "" + (queryModel.CurrentPage ?? 1) +
                    ", " +
                    "page size " + queryModel.PageSize + ".");
                throw;
            }
            this.Logger.LogInformation(
                "Finish indexing " + typeof(T).ToString() + ". Current page: " +
                    "" + (queryModel.CurrentPage ?? 1) +
                    "," +
                    " page size " + queryModel.PageSize + ".");
        }

        [DisableMultipleQueuedItemsFilter]
        public virtual async Task DeleteIndexed(Guid applicationId, Guid id)
        {
            try
            {
                // As with Index, a null result counts as failure, and every error is logged rather
                // than thrown.
                var result = await SearchService.DeleteAsync(applicationId, id);
                if (result == null)
                    throw new Exception($"Cannot delete index {id}");
            }
            catch (Exception e)
            {
                Logger.LogError(e, "FailedToDeleteIndex" + typeof(T).ToString());
            }

        }

        [DisableMultipleQueuedItemsFilter]
        public virtual async Task DeleteAllByApplication(Guid applicationId)
        {
            try
            {
                // Removes everything indexed under the application, passing its id in string form.
                var result = await SearchService.DeleteAllAsync(applicationId.ToString());
                if (result == null)
                    throw new Exception($"Cannot delete index by application {applicationId}");
            }
            catch (Exception e)
            {
                Logger.LogError(e, "FailedToDeleteIndexByApplication" + typeof(T).ToString());
            }
        }
    }
}
