using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using GALREVAN.NewsMng.SearchBusiness.Models;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.ElasticSearch.Models;
using GALREVAN.NewsMng.Business.Models;
using SearchTagModel = GALREVAN.NewsMng.SearchBusiness.Models.SearchTagModel;
using GALREVAN.NewsMng.Business.SearchMovies;
using GALREVAN.NewsMng.Business.Services;
using GALREVAN.NewsMng.Business.Managements;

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
