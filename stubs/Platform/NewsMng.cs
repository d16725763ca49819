// Stand-in for the maker's GALREVAN.NewsMng.Business and GALREVAN.NewsMng.Entities libraries (not published): models, interceptor contracts and the CMS's in-memory store.
using System.Collections.Concurrent;
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Business.Interceptors;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Common.Extensions;
using GALREVAN.Framework.Entities;
using GALREVAN.Framework.Entities.Enums;
using GALREVAN.Framework.Entities.Interfaces;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Framework.Models;
using GALREVAN.Metadata.Models;
using GALREVAN.NewsMng.Business.Models;
using GALREVAN.NewsMng.Business.Models.ArticleObjectRelations;
using GALREVAN.NewsMng.Entities;
using GALREVAN.NodeMng.Business;
using GALREVAN.Portal.Common;
using GALREVAN.Portal.Common.Enums.Articles;
using Mapster;

namespace GALREVAN.NewsMng.Entities
{
    public interface IArticleContentEntity
    {
        string ArticleContent { get; set; }
        ArticleContentType ContentTypeObj { get; set; }
    }

    public class ArticleCategoryRelationEntity : ArticleObjectRelation
    {
        public Guid ApplicationId { get; set; }
    }
}

namespace GALREVAN.NewsMng.Business.Models
{
    public class ContentBaseModel : BaseACLEntity, IIdEntity, IApplicationEntity, IOwnerEntity, IImageEntity, IACLBaseEntity, ILabelObjectsEntity, ITitleEntity
    {
        public string Title { get; set; }
        public string Type { get; set; }
        public Guid? ParentId { get; set; }
        public Guid? OwnerId { get; set; }
        public string ImageUrl { get; set; }
        public bool IsPublish { get; set; }
        public bool IsDeleted { get; set; }
        public bool? IsSearchable { get; set; }
        public StatusEnum StatusObj { get; set; }
        public string CompletePath { get; set; }
        public string CompleteCode { get; set; }
        public string CompleteName { get; set; }
        public string SeoTitle { get; set; }
        public string SeoUri { get; set; }
        public string SeoDescription { get; set; }
        public string SeoKeywords { get; set; }
        public DateTime? PublishStartDate { get; set; }
        public DateTime? PublishOnDate { get; set; }
        public DateTime? PublishEndDate { get; set; }
        public Guid? PageContentId { get; set; }
        public string PageContentCode { get; set; }
        public string PageContentName { get; set; }
        public string PageContentUri { get; set; }
        public int? Order { get; set; }
        public List<RelatedObj> LabelsObjs { get; set; }
        public List<MetadataObj> MetadataContentObjs { get; set; }
    }

    public class CategoryBaseModel : ContentBaseModel, INameEntity, ICodeEntity, IDescriptionEntity, IMetadataObjs
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string Detail { get; set; }
        public string Description { get; set; }
        public bool IsActive { get; set; }
        public int c_left { get; set; }
        public int c_right { get; set; }
        public int c_level { get; set; }
        public List<MetadataObj> MetadataObjs { get; set; }
    }

    public class ArticleBaseModel : ContentBaseModel, IArticleContentEntity
    {
        public const string CategoryRelation = "Category";
        public const string LinkRelation = "Link";
        public const string VideoLinkRelation = "VideoLink";
        public const string MediaFileRelation = "MediaFile";
        public const string ArticleRelation = "Article";
        public const string EventRelation = "Event";
        public const string HighLightCategoryRelation = "HighLightCategory";

        public string ArticleContent { get; set; }
        public ArticleContentType ContentTypeObj { get; set; }
        public Guid? MainCategoryId { get; set; }
        public string MainCategoryAlias { get; set; }
        public string MainCategoryName { get; set; }
        public Guid? StorylineType { get; set; }
        public string StorylineTypeName { get; set; }
        public string TitleWithoutVietnameseCharacter { get; set; }
        public string SubTitle { get; set; }
        public string Lead { get; set; }
        public string ImageTitle { get; set; }
        public string ImageTitleWithoutVietnameseCharacter { get; set; }
        public string ImageTitleDescription { get; set; }
        public int IsLiveShow { get; set; }
        public int HasImage { get; set; }
        public int HasVideo { get; set; }
        public int HasTimer { get; set; }
        public int HasAttachment { get; set; }
        public int HasAudio { get; set; }
        public string Audio { get; set; }
        public int NumberOfLike { get; set; }
        public int NumberOfComment { get; set; }
        public int NumberOfVisited { get; set; }
        public int NumberOfDownload { get; set; }
        public int CommentAllowed { get; set; }
        public int ReviewAllowed { get; set; }
        public List<Author> Authors { get; set; }
        public string Source { get; set; }
        public string SourceUrl { get; set; }
        public string Language { get; set; }
        public bool IsLocking { get; set; }
        public int LockStatus { get; set; }
        public Guid? LastLockedByUserID { get; set; }
        public DateTime? LastLockedOnDate { get; set; }
        public int PageViews { get; set; }
        public int WordCount { get; set; }
        public int ImageCount { get; set; }
        public int VideoCount { get; set; }
        public int AlbumCount { get; set; }
        public int PlaylistCount { get; set; }
        public int NumberOfMobileVisited { get; set; }
        public string WorkflowState { get; set; }
        public string WorkflowStateCode { get; set; }
        public string WorkflowStateColor { get; set; }
        public string WorkflowStatus { get; set; }
        public string WorkflowCode { get; set; }
        public string LastModifiedName { get; set; }
        public string PublisherId { get; set; }
        public string PublisherName { get; set; }
        public string CreatedByUserName { get; set; }
        public string MigrationId { get; set; }
        public int LayoutRenderType { get; set; }
        public int ConstraintCount { get; set; }
        public bool IsShowImageTopInPortalView { get; set; }
        public StatusEnum Status { get; set; }
        public int? PriorityObj { get; set; }
        public string Ref { get; set; }
        public string RelatedRoleCode { get; set; }
        public List<ArticleObjectRelation> ObjectRelations { get; set; } = new List<ArticleObjectRelation>();

        public List<ArticleObjectRelation> GetRelatedCategories() => GetRelations(CategoryRelation);
        public List<ArticleObjectRelation> GetRelatedLinks() => GetRelations(LinkRelation);
        public List<ArticleObjectRelation> GetVideoLinks() => GetRelations(VideoLinkRelation);
        public List<ArticleObjectRelation> GetRelatedMediaFiles() => GetRelations(MediaFileRelation);
        public List<ArticleObjectRelation> GetRelatedArticles() => GetRelations(ArticleRelation);
        public List<ArticleObjectRelation> GetRelatedEvents() => GetRelations(EventRelation);
        public List<ArticleObjectRelation> GetRelatedHighLightCategories() => GetRelations(HighLightCategoryRelation);

        public void SetRelatedCategories(List<ArticleObjectRelation> relations) => SetRelations(CategoryRelation, relations);
        public void SetRelatedLinks(List<ArticleObjectRelation> relations) => SetRelations(LinkRelation, relations);
        public void SetVideoLinks(List<ArticleObjectRelation> relations) => SetRelations(VideoLinkRelation, relations);
        public void SetRelatedMediaFiles(List<ArticleObjectRelation> relations) => SetRelations(MediaFileRelation, relations);
        public void SetRelatedArticles(List<ArticleObjectRelation> relations) => SetRelations(ArticleRelation, relations);
        public void SetRelatedEvents(List<ArticleObjectRelation> relations) => SetRelations(EventRelation, relations);

        private List<ArticleObjectRelation> GetRelations(string relationType)
        {
            return (ObjectRelations ?? new List<ArticleObjectRelation>()).Where(x => x.RelationType == relationType).OrderBy(x => x.Order).ToList();
        }

        private void SetRelations(string relationType, List<ArticleObjectRelation> relations)
        {
            ObjectRelations = (ObjectRelations ?? new List<ArticleObjectRelation>()).Where(x => x.RelationType != relationType)
                .Concat(relations.Select(x => { x.RelationType = relationType; return x; })).ToList();
        }
    }

    public class ContentQueryModel : FlatNodeQueryModel
    {
        public bool? UseSearchEngine { get; set; }
    }

    public class ArticleQueryModel : ContentQueryModel
    {
    }

    public class CategoryQueryModel : ContentQueryModel
    {
        public StatusEnum? Status { get; set; }
        public string Name { get; set; }
        public List<string> Codes { get; set; }
    }

    public class ArticleObjectRelationQueryModel
    {
        public IEnumerable<Guid> ArticleIds { get; set; }
    }
}

namespace GALREVAN.NewsMng.Business.Models.ArticleObjectRelations
{
    public class ArticleObjectRelationResponseModel : ArticleObjectRelation
    {
    }
}

namespace GALREVAN.NewsMng.Business.Helpers
{
    public static class NewsHelper
    {
        public static string StripHtml(string html) => Utils.StripHTML(html);
    }
}

namespace GALREVAN.NewsMng.Business
{
    public interface IArticleAfterSavedInterceptor : IInterceptor
    {
        Task Intercept(Guid applicationId, ArticleBaseModel oldContentModel, ArticleBaseModel contentModel, RequestUser actor);
    }

    public interface ICategoryAfterSavedInterceptor : IInterceptor
    {
        Task Intercept(Guid applicationId, CategoryBaseModel oldContentModel, CategoryBaseModel contentModel, RequestUser actor);
    }

    public interface IArticleAfterDeletedInterceptor : IInterceptor
    {
        Task Intercept(Guid applicationId, ArticleBaseModel contentModel, RequestUser actor);
    }

    public interface ICategoryAfterDeletedInterceptor : IInterceptor
    {
        Task Intercept(Guid applicationId, CategoryBaseModel contentModel, RequestUser actor);
    }

    public interface IArticleIndexer
    {
        Task IndexList(Guid applicationId, IEnumerable<ArticleBaseModel> contents);
    }

    public interface ICategoryIndexer
    {
    }

    public interface IArticleModelFactory
    {
    }

    public class ArticleModelFactory : IArticleModelFactory
    {
    }

    public interface ICategoryModelFactory
    {
    }

    public class CategoryModelFactory : ICategoryModelFactory
    {
    }

    public interface IContentBaseRepository<T, Q> where T : ContentBaseModel where Q : ContentQueryModel
    {
        Task<IEnumerable<T>> ListAllAsync(Guid applicationId, Q queryModel);
        Task<Pagination<T>> GetAllAsync(Guid applicationId, Q queryModel);
        Task<int> GetCountAsync(Guid applicationId, Q queryModel);
        Task<IEnumerable<T>> ListByIdsAsync(Guid applicationId, List<Guid> ids);
        Task<T> FindAsync(Guid applicationId, Guid id);
    }

    public interface IArticleRepository : IContentBaseRepository<ArticleBaseModel, ArticleQueryModel>
    {
    }

    public interface ICategoryRepository : IContentBaseRepository<CategoryBaseModel, CategoryQueryModel>
    {
    }

    // Reads the CMS's in-memory store, honouring ListId, Types, paging and sort.
    public abstract class ContentRepository<T, Q> : IContentBaseRepository<T, Q> where T : ContentBaseModel where Q : ContentQueryModel
    {
        private readonly INodeStore<T> _store;

        protected ContentRepository(INodeStore<T> store)
        {
            _store = store;
        }

        public virtual Task<IEnumerable<T>> ListAllAsync(Guid applicationId, Q queryModel)
        {
            var items = Query(applicationId, queryModel);
            if (queryModel.PageSize.HasValue)
            {
                items = items.Skip((Math.Max(queryModel.CurrentPage ?? 1, 1) - 1) * queryModel.PageSize.Value).Take(queryModel.PageSize.Value);
            }
            return Task.FromResult<IEnumerable<T>>(items.ToList());
        }

        public virtual async Task<Pagination<T>> GetAllAsync(Guid applicationId, Q queryModel)
        {
            var total = Query(applicationId, queryModel).Count();
            var items = await ListAllAsync(applicationId, queryModel);
            return new Pagination<T>(items, total, queryModel.CurrentPage ?? 1, queryModel.PageSize ?? total);
        }

        public virtual Task<int> GetCountAsync(Guid applicationId, Q queryModel)
        {
            return Task.FromResult(Query(applicationId, queryModel).Count());
        }

        public virtual Task<IEnumerable<T>> ListByIdsAsync(Guid applicationId, List<Guid> ids)
        {
            var items = _store.ListAll(applicationId).ToDictionary(x => x.Id);
            return Task.FromResult<IEnumerable<T>>(ids.Where(items.ContainsKey).Select(x => items[x]).ToList());
        }

        public virtual Task<T> FindAsync(Guid applicationId, Guid id)
        {
            return Task.FromResult(_store.ListAll(applicationId).FirstOrDefault(x => x.Id == id));
        }

        private IQueryable<T> Query(Guid applicationId, Q queryModel)
        {
            var items = _store.ListAll(applicationId).Where(x => !x.IsDeleted);
            if (queryModel.ListId != null && queryModel.ListId.Any())
            {
                items = items.Where(x => queryModel.ListId.Contains(x.Id));
            }
            if (queryModel.Types != null && queryModel.Types.Any())
            {
                items = items.Where(x => queryModel.Types.Contains(x.Type));
            }
            return items.AsQueryable().ApplySorting(queryModel.Sort);
        }
    }

    public class ArticleRepository : ContentRepository<ArticleBaseModel, ArticleQueryModel>, IArticleRepository
    {
        public ArticleRepository(INodeService nodeService, IFlatNodeService flatNodeService, IArticleModelFactory articleModelFactory, ICacheService cacheService, IWorkContentService workContentService)
            : base(flatNodeService)
        {
        }

        protected FlatNodeQueryModel ConvertArticleQueryModelToFlatNodeQueryModel(ArticleQueryModel queryModel)
        {
            var result = queryModel.Adapt<FlatNodeQueryModel>();
            result.Sort ??= string.Empty;
            return result;
        }
    }

    public class CategoryRepository : ContentRepository<CategoryBaseModel, CategoryQueryModel>, ICategoryRepository
    {
        public CategoryRepository(INodeService nodeService, IFlatNodeService flatNodeService, ICategoryModelFactory categoryModelFactory)
            : base(nodeService)
        {
        }

        protected NodeQueryModel ConvertCategoryQueryModelToNodeQueryModel(CategoryQueryModel queryModel)
        {
            var result = queryModel.Adapt<NodeQueryModel>();
            result.Sort ??= string.Empty;
            return result;
        }
    }

    public interface IArticleService
    {
        Task<IEnumerable<ArticleBaseModel>> ListAllAsync(Guid applicationId, ArticleQueryModel queryModel);
    }

    public class ArticleService : IArticleService
    {
        private readonly IArticleRepository _articleRepository;

        public ArticleService(IArticleRepository articleRepository)
        {
            _articleRepository = articleRepository;
        }

        public Task<IEnumerable<ArticleBaseModel>> ListAllAsync(Guid applicationId, ArticleQueryModel queryModel)
        {
            return _articleRepository.ListAllAsync(applicationId, queryModel);
        }
    }

    // The CMS's article-object relations, in memory.
    public interface IArticleCategoryRelationRepository
    {
        Task<IEnumerable<ArticleCategoryRelationEntity>> GetByArticleAsync(Guid applicationId, Guid articleId);
        Task<IEnumerable<ArticleCategoryRelationEntity>> ListAllAsync(Guid applicationId, ArticleObjectRelationQueryModel queryModel);
        Task SaveAsync(Guid applicationId, IEnumerable<ArticleCategoryRelationEntity> relations);
        Task DeleteAsync(Guid applicationId, IEnumerable<ArticleCategoryRelationEntity> relations);
    }

    public class ArticleCategoryRelationRepository : IArticleCategoryRelationRepository
    {
        private readonly ConcurrentDictionary<(Guid, Guid, Guid, string), ArticleCategoryRelationEntity> _relations = new ConcurrentDictionary<(Guid, Guid, Guid, string), ArticleCategoryRelationEntity>();

        public Task<IEnumerable<ArticleCategoryRelationEntity>> GetByArticleAsync(Guid applicationId, Guid articleId)
        {
            return ListAllAsync(applicationId, new ArticleObjectRelationQueryModel { ArticleIds = new[] { articleId } });
        }

        public Task<IEnumerable<ArticleCategoryRelationEntity>> ListAllAsync(Guid applicationId, ArticleObjectRelationQueryModel queryModel)
        {
            var result = _relations.Values.Where(x => x.ApplicationId == applicationId && (queryModel.ArticleIds == null || queryModel.ArticleIds.Contains(x.ArticleId)));
            return Task.FromResult<IEnumerable<ArticleCategoryRelationEntity>>(result.OrderBy(x => x.Order).ToList());
        }

        public Task SaveAsync(Guid applicationId, IEnumerable<ArticleCategoryRelationEntity> relations)
        {
            foreach (var relation in relations)
            {
                relation.ApplicationId = applicationId;
                _relations[(applicationId, relation.ArticleId, relation.ObjectId, relation.RelationType)] = relation;
            }
            return Task.CompletedTask;
        }

        public Task DeleteAsync(Guid applicationId, IEnumerable<ArticleCategoryRelationEntity> relations)
        {
            foreach (var relation in relations)
            {
                _relations.TryRemove((applicationId, relation.ArticleId, relation.ObjectId, relation.RelationType), out _);
            }
            return Task.CompletedTask;
        }
    }
}

namespace GALREVAN.NewsMng.Business.Interceptors
{
    public interface IArticleCategoryRelationAfterSavedInterceptor : IInterceptor
    {
        Task Intercept(Guid applicationId, IEnumerable<ArticleObjectRelationResponseModel> oldRelations, IEnumerable<ArticleObjectRelationResponseModel> updatedRelations, RequestUser actor);
    }

    public interface IArticleCategoryRelationAfterDeleteInterceptor : IInterceptor
    {
        Task Intercept(Guid applicationId, IEnumerable<ArticleObjectRelationResponseModel> relations, RequestUser actor);
    }

    // Removes a deleted article's relations from the relation store.
    public class ArticleCaregoryRelationBuilderAfterDeletedInterceptor : IArticleAfterDeletedInterceptor
    {
        private readonly IArticleCategoryRelationRepository _articleCategoryRelationRepository;

        public int Order { get; set; } = 100;

        public ArticleCaregoryRelationBuilderAfterDeletedInterceptor(IArticleCategoryRelationRepository articleCategoryRelationRepository)
        {
            _articleCategoryRelationRepository = articleCategoryRelationRepository;
        }

        public async Task Intercept(Guid applicationId, ArticleBaseModel contentModel, RequestUser actor)
        {
            var relations = await _articleCategoryRelationRepository.GetByArticleAsync(applicationId, contentModel.Id);
            await _articleCategoryRelationRepository.DeleteAsync(applicationId, relations);
        }
    }
}
