/*
 * Pushes content items of one type into the search index and removes them again, for single items,
 * explicit lists, repository queries and a whole application. Bulk indexing runs from
 * IndexByApplication to IndexByPagination to IndexByQuery to IndexList and then into
 * SearchService. The SetQueryModelTypes hook lets subclasses limit each paged query to their own
 * content types. The single-item index and delete methods log failures and return normally, while
 * the list, query and application paths log and rethrow.
 */
using Microsoft.Extensions.Logging;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Hangfire;
using GALREVAN.NewsMng.Business;
using GALREVAN.NewsMng.Business.Models;
using GALREVAN.SearchService.Business;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GALREVAN.NewsMng.SearchBusiness
{
    /// <summary>
    /// T is the content model sent to the index. Q is the repository query type, which the mapping
    /// helper must be able to produce from a plain ContentQueryModel.
    /// </summary>
    public abstract class ContentBaseIndexer<T, Q> where T : ContentBaseModel where Q : ContentQueryModel
    {
        protected readonly IContentBaseRepository<T, Q> ContentRepository;
        protected readonly ISearchObjectService<T> SearchService;
        protected readonly ILogger<ContentBaseIndexer<T, Q>> Logger;

        public ContentBaseIndexer(
            ISearchObjectService<T> searchService,
            IContentBaseRepository<T, Q> contentRepository,
            ILogger<ContentBaseIndexer<T, Q>> logger
            )
        {
            this.SearchService = searchService;
            this.ContentRepository = contentRepository;
            this.Logger = logger;
        }

        [DisableMultipleQueuedItemsFilter]
        public virtual async Task Index(Guid applicationId, T content)
        {
            try
            {
                var result = await this.SearchService.IndexAsync(applicationId, content);
                // A null result from IndexAsync is turned into an exception so it is logged like a
                // thrown error. The catch swallows both, so callers such as the enqueued
                // background job see the call complete normally.
                if (result == null)
                {
                    throw new Exception($"Cannot index content {content.Title}");
                }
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
                await SearchService.IndexAsync(applicationId, contents);
            }
            catch (Exception e)
            {
                Logger.LogError(e, "FailedToIndex" + typeof(T).ToString());
                // Rethrown so a failing batch stops the caller: IndexByQuery logs it again with
                // the page number, and IndexByApplication stops its page loop.
                throw;
            }
        }

        [DisableMultipleQueuedItemsFilter]
        public virtual async Task IndexByPagination(Guid applicationId, int currentPage, int pageSize, string sort)
        {
            // Starts from a plain ContentQueryModel and maps it to Q, so the subclass-specific
            // query type carries the requested page, page size and sort.
            var queryModel = AutoMapperUtils.AutoMap<ContentQueryModel, Q>(new ContentQueryModel()
            {
                PageSize = pageSize,
                CurrentPage = currentPage,
                Sort = sort
            });
            // Applied to the mapped object, because that is the object sent to the repository.
            SetQueryModelTypes(queryModel);
            await IndexByQuery(applicationId, queryModel);
        }

        [DisableMultipleQueuedItemsFilter]
        public virtual async Task IndexByApplication(Guid applicationId)
        {
            Logger.LogInformation("Indexing the " + typeof(T).ToString() + "...");

            try
            {
                // Fixed page size for bulk reindexing. If the repository reports a TotalPages of
                // 3, pages 1, 2 and 3 are listed and indexed in turn.
                var pageSize = 100;
                var queryModel = AutoMapperUtils.AutoMap<ContentQueryModel, Q>(new ContentQueryModel()
                {
                    PageSize = pageSize,
                    CurrentPage = 1
                });
                SetQueryModelTypes(queryModel);
                // This first call is used only for TotalPages, and page 1 is fetched again inside
                // the loop. When TotalPages is 0 the loop body never runs, and only the start and
                // finish messages are logged.
                var result = await ContentRepository.GetAllAsync(applicationId, queryModel);

                var totalPages = result.TotalPages;
                for (var currentPage = 1; currentPage <= totalPages; currentPage++)
                {
                    // Pages are awaited one after another, and an empty string is passed instead
                    // of a sort expression.
                    await IndexByPagination(applicationId, currentPage, pageSize, "");
                }
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Failed to index the " + typeof(T).ToString() + ".");
                throw;
            }

            Logger.LogInformation("Finish indexing " + typeof(T).ToString() + ".");
        }

        [DisableMultipleQueuedItemsFilter]
        public virtual async Task IndexByQuery(Guid applicationId, Q queryModel)
        {
            try
            {
                // Lists the content matching queryModel and hands the whole result to IndexList as
                // one batch.
                var results = await ContentRepository.ListAllAsync(applicationId, queryModel);
                await IndexList(applicationId, results);
            }
            catch (Exception e)
            {
                // CurrentPage is nullable, so the log shows 1 when it is unset.
                Logger.LogError(e, $"Failed to index the {typeof(T).ToString()}. " +
                    $"Current page: {queryModel.CurrentPage ?? 1}, " +
                    $"page size {queryModel.PageSize}.");
                throw;
            }

            Logger.LogInformation($"Finish indexing {typeof(T).ToString()}. " +
                    $"Current page: {queryModel.CurrentPage ?? 1}," +
                    $" page size {queryModel.PageSize}.");
        }

        [DisableMultipleQueuedItemsFilter]
        public virtual async Task DeleteIndexed(Guid applicationId, Guid id)
        {
            try
            {
                // Same pattern as Index: a null result or an error is logged and not rethrown.
                var result = await SearchService.DeleteAsync(applicationId, id);
                if (result == null)
                {
                    throw new Exception($"Cannot delete index {id}");
                }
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
                // Passes the application id as text to DeleteAllAsync. As in DeleteIndexed,
                // failures are logged and swallowed.
                var result = await SearchService.DeleteAllAsync(applicationId.ToString());
                if (result == null)
                {
                    throw new Exception($"Cannot delete index by application {applicationId}");
                }
            }
            catch (Exception e)
            {
                Logger.LogError(e, "FailedToDeleteIndexByApplication" + typeof(T).ToString());
            }
        }

        /// <summary>
        /// No-op by default, so the query keeps the Types produced by the mapping. Subclasses
        /// override it to restrict bulk indexing to their content types.
        /// </summary>
        protected virtual void SetQueryModelTypes(ContentQueryModel queryModel) { }
    }
}
