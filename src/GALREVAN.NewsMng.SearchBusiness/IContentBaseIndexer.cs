/*
 * Declares the indexing operations that the news interceptors call, either directly or through an
 * enqueued Hangfire job. Callers depend on this contract instead of on the concrete
 * ContentBaseIndexer subclasses registered for it.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using GALREVAN.Framework.Business;
using GALREVAN.NewsMng.Business.Models;

namespace GALREVAN.NewsMng.SearchBusiness
{
    public interface IContentBaseIndexer<T, Q>
        where T : ContentBaseModel
        where Q : ContentQueryModel
    {
        Task Index(Guid applicationId, T content);
        Task IndexByApplication(Guid applicationId);
        Task IndexList(Guid applicationId, IEnumerable<T> contents);
        Task IndexByQuery(Guid applicationId, Q queryModel);
        Task IndexByPagination(Guid applicationId, int currentPage, int pageSize, string sort);
        Task DeleteIndexed(Guid applicationId, Guid id);
        Task DeleteAllByApplication(Guid applicationId);
    }
}
