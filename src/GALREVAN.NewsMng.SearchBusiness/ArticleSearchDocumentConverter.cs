/*
 * Turns news articles into search documents and back. BuildAdditionProperties first lets
 * ContentBaseSearchDocumentConverter write the common content fields. It then adds article text,
 * counters, lock, workflow and publisher fields. It loads the article's stored category relations
 * from the repository to derive the related lists and one combined category code list, and it
 * builds a main-category breadcrumb from the URL service. ConvertToObject reverses this: it takes
 * the base conversion and parses each article key back from AdditionProperties, leaving a property
 * untouched when its key is missing or unreadable. A value only comes back if both methods spell
 * its key the same way.
 */
using GALREVAN.SearchService.Business;
using GALREVAN.SearchService.Entities;
using GALREVAN.FileManagementService.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Models;
using GALREVAN.NewsMng.Business;
using GALREVAN.NewsMng.Business.Helpers;
using GALREVAN.NewsMng.Business.Models;
using GALREVAN.NewsMng.Entities;
using GALREVAN.NewsMng.SearchBusiness.Helpers;
using GALREVAN.Portal.Common;
using GALREVAN.Portal.Common.Enums.Articles;
using GALREVAN.PortalNewsMng.Business.Models;
using System.Linq;

namespace GALREVAN.NewsMng.SearchBusiness;

public class ArticleSearchDocumentConverter :
    ContentBaseSearchDocumentConverter<ArticleBaseModel>,
    ISearchDocumentConverter<ArticleBaseModel>
{
    /// <summary>
    /// Source of the stored article-to-category relations. It is read twice per document: once for
    /// the related lists and once for the breadcrumb.
    /// </summary>
    private readonly IArticleCategoryRelationRepository _articleCategoryRelationRepository;
    /// <summary>
    /// Looks up the OK-result URL of the main category for the breadcrumb entry.
    /// </summary>
    private readonly GALREVAN.UrlMng.Business.IUrlMngService _urlMngService;

    /// <summary>
    /// The repository and URL service are kept for BuildAdditionProperties, and the document
    /// builder and getter service go to the base converter.
    /// </summary>
    public ArticleSearchDocumentConverter(IArticleCategoryRelationRepository articleCategoryRelationRepository, GALREVAN.UrlMng.Business.IUrlMngService urlMngService, ISearchDocumentBuilder<ArticleBaseModel> searchDocumentBuilder, ISearchObjectGetterService<ArticleBaseModel> searchObjectGetterService) : base(searchDocumentBuilder, searchObjectGetterService)
    {
        _articleCategoryRelationRepository = articleCategoryRelationRepository;
        _urlMngService = urlMngService;
    }

    protected override async Task BuildAdditionProperties(SearchDocumentResponseModel doc, ArticleBaseModel item)
    {
        // The base fills ParentIds and the shared content keys first, so the ParentIds assignment
        // below replaces the base's ParentId entry with the main category.
        await base.BuildAdditionProperties(doc, item);
        var props = doc.AdditionProperties;

        if (item.MainCategoryId.HasValue)
        {
            // Example: with MainCategoryId set, ParentIds holds only that id even when ParentId
            // names a different parent. With no main category, the base value stays.
            doc.ParentIds = new List<string> { item.MainCategoryId.ToString() };
        }

        // Title, subtitle and lead are stored with HTML removed by NewsHelper.StripHtml, or as an
        // empty string when the source is null or empty. The base ConvertToObject restores Title
        // from this stripped text.
        TryAddProps(props, "Title", !string.IsNullOrEmpty(item.Title) ? NewsHelper.StripHtml(item.Title) : string.Empty);
        TryAddProps(props, "StorylineType", item.StorylineType);
        TryAddProps(props, "StorylineTypeName", item.StorylineTypeName);
        TryAddProps(props, "TitleWithoutVietnameseCharacter", item.TitleWithoutVietnameseCharacter);
        TryAddProps(props, "SubTitle", !string.IsNullOrEmpty(item.SubTitle) ? NewsHelper.StripHtml(item.SubTitle) : string.Empty);
        TryAddProps(props, "Lead", !string.IsNullOrEmpty(item.Lead) ? NewsHelper.StripHtml(item.Lead) : string.Empty);
        TryAddProps(props, "ImageTitle", item.ImageTitle);
        TryAddProps(props, "ImageTitleWithoutVietnameseCharacter", item.ImageTitleWithoutVietnameseCharacter);
        TryAddProps(props, "ImageTitleDescription", item.ImageTitleDescription);
        // The raw body, markup included, goes to the document Content. The base BuildSearchKeyword
        // adds the HTML-stripped body to the keywords separately.
        doc.Content = item.ArticleContent;
        TryAddProps(props, "ContentTypeObj", item.ContentTypeObj);
        // Flag and counter fields such as HasImage are written as given. ConvertToObject parses
        // them back with int.TryParse, so a value whose text is not an integer leaves the default
        // when read.
        TryAddProps(props, "IsLiveShow", item.IsLiveShow);
        TryAddProps(props, "HasImage", item.HasImage);
        TryAddProps(props, "HasVideo", item.HasVideo);
        TryAddProps(props, "HasTimer", item.HasTimer);
        TryAddProps(props, "HasAttachment", item.HasAttachment);
        TryAddProps(props, "HasAudio", item.HasAudio);
        TryAddProps(props, "Audio", item.Audio);
        TryAddProps(props, "NumberOfLike", item.NumberOfLike);
        TryAddProps(props, "NumberOfComment", item.NumberOfComment);
        TryAddProps(props, "NumberOfVisited", item.NumberOfVisited);
        TryAddProps(props, "NumberOfDownload", item.NumberOfDownload);
        TryAddProps(props, "CommentAllowed", item.CommentAllowed);
        TryAddProps(props, "ReviewAllowed", item.ReviewAllowed);

        // Authors and AuthorIds are written only for a non-empty list, so an article without
        // authors has neither key. AuthorIds holds the UserId of each author.
        if (item.Authors != null && item.Authors.Any())
        {
            TryAddProps(props, "Authors", item.Authors);
            TryAddProps(props, "AuthorIds", item.Authors.Select(x => x.UserId).ToList());
        }

        TryAddProps(props, "Source", item.Source);
        TryAddProps(props, "SourceUrl", item.SourceUrl);
        TryAddProps(props, "Language", item.Language);
        // ConvertToObject reads the lock fields back with different parsers: IsLocking as bool,
        // LockStatus as int, LastLockedByUserID as a Guid and LastLockedOnDate with
        // DateTime.TryParse.
        TryAddProps(props, "IsLocking", item.IsLocking);
        TryAddProps(props, "LockStatus", item.LockStatus);
        TryAddProps(props, "IsLocking", item.IsLocking);
        TryAddProps(props, "LastLockedByUserID", item.LastLockedByUserID);
        TryAddProps(props, "LastLockedOnDate", item.LastLockedOnDate);
        TryAddProps(props, "PageViews", item.PageViews);
        TryAddProps(props, "WordCount", item.WordCount);
        TryAddProps(props, "ImageCount", item.ImageCount);
        TryAddProps(props, "VideoCount", item.VideoCount);
        TryAddProps(props, "AlbumCount", item.AlbumCount);
        TryAddProps(props, "PlaylistCount", item.PlaylistCount);
        TryAddProps(props, "NumberOfMobileVisited", item.NumberOfMobileVisited);

        // The main category id, alias and name are kept as flat keys in addition to the ParentIds
        // entry set above.
        TryAddProps(props, "MainCategoryId", item.MainCategoryId);
        TryAddProps(props, "MainCategoryAlias", item.MainCategoryAlias);
        TryAddProps(props, "MainCategoryName", item.MainCategoryName);

        // Workflow values are stored as given. ConvertToObject reads the five string workflow keys
        // back only when their text is non-empty.
        TryAddProps(props, "WorkflowState", item.WorkflowState);
        TryAddProps(props, "WorkflowStateCode", item.WorkflowStateCode);
        TryAddProps(props, "WorkflowStateColor", item.WorkflowStateColor);
        TryAddProps(props, "WorkflowStatus", item.WorkflowStatus);
        TryAddProps(props, "WorkflowCode", item.WorkflowCode);
        TryAddProps(props, "WorkflowStateCode", item.WorkflowStateCode);
        TryAddProps(props, "WorkflowStateColor", item.WorkflowStateColor);

        TryAddProps(props, "LastModifiedName", item.LastModifiedName);
        TryAddProps(props, "PublisherId", item.PublisherId);
        TryAddProps(props, "PublisherName", item.PublisherName);
        TryAddProps(props, "CreatedByUserName", item.CreatedByUserName);
        TryAddProps(props, "ImageTitle", item.ImageTitle);

        TryAddProps(props, "MigrationId", item.MigrationId);
        TryAddProps(props, "LayoutRenderType", item.LayoutRenderType);
        TryAddProps(props, "ConstraintCount", item.ConstraintCount);
        TryAddProps(props, "IsShowImageTopInPortalView", item.IsShowImageTopInPortalView);
        // Status and ContentTypeObj come back through Enum.Parse. It accepts the member name or
        // its number as text and throws on anything else.
        TryAddProps(props, "Status", item.Status);
        TryAddProps(props, "PriorityObj", item.PriorityObj);
        TryAddProps(props, "Ref", item.Ref);
        TryAddProps(props, "OwnerId", item.OwnerId);
        // IsSearchable here holds item.IsSearchable, written after the base class wrote IsPublish
        // under the same key. Which of the two the document keeps depends on how TryAddProps
        // treats an existing key.
        TryAddProps(props, "IsSearchable", item.IsSearchable);
        TryAddProps(props, "StatusObj", item.StatusObj);

        // Labels stores just the ObjectCode of each label object, and only when at least one label
        // exists.
        if (item.LabelsObjs != null && item.LabelsObjs.Any())
        {
            TryAddProps(props, "Labels", item.LabelsObjs.Select(X => X.ObjectCode).ToList());
        }


        // Relations are read from the repository rather than taken from the caller. The mapped
        // list replaces item.ObjectRelations on the passed-in model, so the caller's object is
        // changed as well.
        var objectRelations =
            await _articleCategoryRelationRepository.GetByArticleAsync(item.ApplicationId, item.Id);
        // ToList is called directly on the repository result, so GetByArticleAsync must not return
        // null here. Each ArticleCategoryRelationEntity is mapped to an ArticleObjectRelation.
        item.ObjectRelations = AutoMapperUtils.AutoMap<ArticleCategoryRelationEntity, ArticleObjectRelation>(objectRelations!.ToList());
        // This runs after the relations are replaced, so any related list derived from
        // ObjectRelations sees the stored set.
        var relatedCategories = item.GetRelatedCategories();
        TryAddProps(props, "RelatedCategories", relatedCategories);
        // A category code enters the combined list only when its relation is published, with a
        // null IsPublish counting as unpublished. Codes are lower-cased, so published relations
        // need a non-null ObjectCode. Example: a published Sport category, an unpublished Tech
        // category and a published event Euro give sport, euro.
        var allCategoriesCode = relatedCategories.Where(x => x.IsPublish.GetValueOrDefault())
                                    .Select(x => x.ObjectCode.ToLower()).ToList() ?? new List<string>();

        var relatedLinks = item.GetRelatedLinks();
        TryAddProps(props, "RelatedLinks", relatedLinks);

        var relatedVideoLinks = item.GetVideoLinks();
        TryAddProps(props, "RelatedVideoLinks", relatedVideoLinks);

        var relatedMediaFiles = item.GetRelatedMediaFiles();
        TryAddProps(props, "RelatedMediaFiles", relatedMediaFiles);

        var relatedArticles = item.GetRelatedArticles();
        TryAddProps(props, "RelatedArticles", relatedArticles);

        var relatedEvents = item.GetRelatedEvents();
        TryAddProps(props, "RelatedEvents", relatedEvents);

        // Published related events append their lower-cased codes to the same list as the
        // categories.
        if (relatedEvents != null && relatedEvents.Any())  allCategoriesCode.AddRange(relatedEvents.Where(x => x.IsPublish.GetValueOrDefault()).Select(x => x.ObjectCode.ToLower()).ToList());

        var relatedHighlightCategories = item.GetRelatedHighLightCategories();
        TryAddProps(props, "RelatedHightLightCategory", relatedHighlightCategories);
        // Published highlight categories are appended last, so the list runs categories, then
        // events, then highlight categories. A code linked in more than one of these ways appears
        // more than once.
        if (relatedHighlightCategories != null && relatedHighlightCategories.Any())  allCategoriesCode.AddRange(relatedHighlightCategories.Where(x => x.IsPublish.GetValueOrDefault()).Select(x => x.ObjectCode.ToLower()).ToList());

        // An article with no published category, event or highlight code gets no AllCategoriesCode
        // key.
        if (allCategoriesCode != null && allCategoriesCode.Any())
        {
            TryAddProps(props, "AllCategoriesCode", allCategoriesCode);
        }

        // A null role code is stored as an empty string.
        TryAddProps(props, "RelatedRoleCode", item?.RelatedRoleCode ?? string.Empty);

        // Build breadcrumb
        var categoryBreadcrumbs = new List<PortalCategoryBreadcrumbModel>();
        // Second repository read, this time through ListAllAsync filtered to this one article id,
        // to find the main-category relation.
        var articleCategoryRelations = await _articleCategoryRelationRepository.ListAllAsync(item.ApplicationId,
            new ArticleObjectRelationQueryModel { ArticleIds = (new[] { item.Id }) });
        if (articleCategoryRelations != null && articleCategoryRelations.Any())
        {
            // The first relation whose IsMainCategory is true is used; a null flag counts as
            // false.
            var mainArticleCategoryRelation = articleCategoryRelations.FirstOrDefault(x => x.IsMainCategory == true);
            if (mainArticleCategoryRelation != null)
            {
                // An entry is added only when the main category has a URL with an OK result. The
                // relation's RelatedObj2 must be loaded, because it supplies the code and name.
                var categoryUrl = await _urlMngService.FindByRelatedObjectIdAndResponseOkResultAsync(item.ApplicationId, mainArticleCategoryRelation.ObjectId.ToString());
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

        // CategoryBreadcrumb is written even when empty, and it holds at most the single
        // main-category entry.
        TryAddProps(props, "CategoryBreadcrumb", categoryBreadcrumbs);
    }

    public override async Task<ArticleBaseModel> ConvertToObject(SearchDocumentResponseModel document)
    {
        // The base conversion supplies the id, application, title, SEO, publish and audit fields.
        // The article keys below are layered on top of it.
        var article = await base.ConvertToObject(document);

        // The body is restored from the document Content only when that text is non-empty.
        if (!string.IsNullOrEmpty(document.Content))
        {
            article.ArticleContent = document.Content;
        }

        // Each block from here through OwnerId stands alone: a missing key, empty text or failed
        // parse leaves the value from the base conversion. A key that is present with a null value
        // makes ToString throw.
        if (document.AdditionProperties.TryGetValue("StorylineType", out var storylineTypeObj) && Guid.TryParse(storylineTypeObj.ToString(), out var storylineTypeGuid))
        {
            article.StorylineType = storylineTypeGuid;
        }
        if (document.AdditionProperties.TryGetValue("StorylineTypeName", out var storylineTypeNameObj) && !string.IsNullOrEmpty(storylineTypeNameObj.ToString()))
        {
            article.StorylineTypeName = storylineTypeNameObj.ToString();
        }
        if (document.AdditionProperties.TryGetValue("SubTitle", out var subTitleObj) && !string.IsNullOrEmpty(subTitleObj.ToString()))
        {
            article.SubTitle = subTitleObj.ToString();
        }

        if (document.AdditionProperties.TryGetValue("Lead", out var leadObj) && !string.IsNullOrEmpty(leadObj.ToString()))
        {
            article.Lead = leadObj.ToString();
        }

        if (document.AdditionProperties.TryGetValue("ContentTypeObj", out var contentTypeObj) && !string.IsNullOrEmpty(contentTypeObj.ToString()))
        {
            // Unlike the TryParse blocks around it, Enum.Parse throws on text that is neither a
            // member name nor a number, so one bad stored value fails the whole conversion.
            article.ContentTypeObj = (ArticleContentType)Enum.Parse(typeof(ArticleContentType), contentTypeObj.ToString());
        }

        // HasImage and the flags and counters after it are parsed as int. Text such as True or 1.5
        // fails to parse and leaves the default.
        if (document.AdditionProperties.TryGetValue("HasImage", out var hasImageObj) &&
            int.TryParse(hasImageObj.ToString(), out var hasImage))
        {
            article.HasImage = hasImage;
        }

        if (document.AdditionProperties.TryGetValue("HasVideo", out var hasVideoObj) &&
            int.TryParse(hasVideoObj.ToString(), out int hasVideo))
        {
            article.HasVideo = hasVideo;
        }

        if (document.AdditionProperties.TryGetValue("HasTimer", out var hasTimerObj) &&
            int.TryParse(hasTimerObj.ToString(), out int hasTimer))
        {
            article.HasTimer = hasTimer;
        }

        if (document.AdditionProperties.TryGetValue("HasAttachment", out var hasAttachmentObj) &&
            int.TryParse(hasAttachmentObj.ToString(), out int hasAttachment))
        {
            article.HasAttachment = hasAttachment;
        }

        if (document.AdditionProperties.TryGetValue("HasAudio", out var hasAudioObj) &&
            int.TryParse(hasAudioObj.ToString(), out int hasAudio))
        {
            article.HasAudio = hasAudio;
        }

        if (document.AdditionProperties.TryGetValue("Audio", out var audioObj) && !string.IsNullOrEmpty(audioObj.ToString()))
        {
            article.Audio = audioObj.ToString();
        }

        if (document.AdditionProperties.TryGetValue("NumberOfLike", out var numberOfLikeObj) &&
            int.TryParse(numberOfLikeObj.ToString(), out int numberOfLike))
        {
            article.NumberOfLike = numberOfLike;
        }

        if (document.AdditionProperties.TryGetValue("NumberOfComment", out var numberOfCommentObj) &&
            int.TryParse(numberOfCommentObj.ToString(), out int numberOfComment))
        {
            article.NumberOfComment = numberOfComment;
        }

        if (document.AdditionProperties.TryGetValue("NumberOfVisited", out var numberOfVisitedObj) &&
            int.TryParse(numberOfVisitedObj.ToString(), out int numberOfVisited))
        {
            article.NumberOfVisited = numberOfVisited;
        }

        if (document.AdditionProperties.TryGetValue("NumberOfDownload", out var numberOfDownloadObj) &&
            int.TryParse(numberOfDownloadObj.ToString(), out int numberOfDownload))
        {
            article.NumberOfDownload = numberOfDownload;
        }

        if (document.AdditionProperties.TryGetValue("CommentAllowed", out var commentAllowedObj) &&
            int.TryParse(commentAllowedObj.ToString(), out int commentAllowed))
        {
            article.CommentAllowed = commentAllowed;
        }

        if (document.AdditionProperties.TryGetValue("ReviewAllowed", out var reviewAllowedObj) &&
            int.TryParse(reviewAllowedObj.ToString(), out int reviewAllowed))
        {
            article.ReviewAllowed = reviewAllowed;
        }

        if (document.AdditionProperties.TryGetValue("Source", out var sourceObj) && !string.IsNullOrEmpty(sourceObj.ToString()))
        {
            article.Source = sourceObj.ToString();
        }

        if (document.AdditionProperties.TryGetValue("SourceUrl", out var sourceUrlObj) && !string.IsNullOrEmpty(sourceUrlObj.ToString()))
        {
            article.SourceUrl = sourceUrlObj.ToString();
        }

        if (document.AdditionProperties.TryGetValue("Language", out var languageObj) && !string.IsNullOrEmpty(languageObj.ToString()))
        {
            article.Language = languageObj?.ToString() ?? string.Empty;
        }

        if (document.AdditionProperties.TryGetValue("PageViews", out var pageViewsObj) &&
            int.TryParse(pageViewsObj.ToString(), out int pageViews))
        {
            article.PageViews = pageViews;
        }

        if (document.AdditionProperties.TryGetValue("WordCount", out var wordCountObj) &&
            int.TryParse(wordCountObj.ToString(), out int wordCount))
        {
            article.WordCount = wordCount;
        }

        if (document.AdditionProperties.TryGetValue("ImageCount", out var imageCountObj) &&
            int.TryParse(imageCountObj.ToString(), out int imageCount))
        {
            article.ImageCount = imageCount;
        }

        if (document.AdditionProperties.TryGetValue("VideoCount", out var videoCountObj) &&
            int.TryParse(videoCountObj.ToString(), out int videoCount))
        {
            article.VideoCount = videoCount;
        }

        if (document.AdditionProperties.TryGetValue("AlbumCount", out var albumCountObj) &&
            int.TryParse(albumCountObj.ToString(), out int albumCount))
        {
            article.AlbumCount = albumCount;
        }

        if (document.AdditionProperties.TryGetValue("NumberOfMobileVisited", out var numberOfMobileVisitedObj) &&
            int.TryParse(numberOfMobileVisitedObj.ToString(), out int numberOfMobileVisited))
        {
            article.NumberOfMobileVisited = numberOfMobileVisited;
        }

        if (document.AdditionProperties.TryGetValue("MainCategoryId", out var mainCategoryIdObj) && Guid.TryParse(mainCategoryIdObj.ToString(), out var mainCategoryId))
        {
            article.MainCategoryId = mainCategoryId;
        }
        if (document.AdditionProperties.TryGetValue("MainCategoryAlias", out var mainCategoryAliasObj) && !string.IsNullOrEmpty(mainCategoryAliasObj.ToString()))
        {
            article.MainCategoryAlias = mainCategoryAliasObj.ToString();
        }
        if (document.AdditionProperties.TryGetValue("MainCategoryName", out var mainCategoryNameObj) && !string.IsNullOrEmpty(mainCategoryNameObj.ToString()))
        {
            article.MainCategoryName = mainCategoryNameObj.ToString();
        }

        if (document.AdditionProperties.TryGetValue("WorkflowState", out var workflowStateObj) && !string.IsNullOrEmpty(workflowStateObj.ToString()))
        {
            article.WorkflowState = workflowStateObj.ToString();
        }
        if (document.AdditionProperties.TryGetValue("WorkflowStatus", out var workflowStatusObj) && !string.IsNullOrEmpty(workflowStatusObj.ToString()))
        {
            article.WorkflowStatus = workflowStatusObj.ToString();
        }
        if (document.AdditionProperties.TryGetValue("WorkflowCode", out var workflowCodeObj) && !string.IsNullOrEmpty(workflowCodeObj.ToString()))
        {
            article.WorkflowCode = workflowCodeObj.ToString();
        }
        if (document.AdditionProperties.TryGetValue("WorkflowStateCode", out var workflowStateCodeObj) && !string.IsNullOrEmpty(workflowStateCodeObj.ToString()))
        {
            article.WorkflowStateCode = workflowStateCodeObj.ToString();
        }
        if (document.AdditionProperties.TryGetValue("WorkflowStateColor", out var workflowStateColorObj) && !string.IsNullOrEmpty(workflowStateColorObj.ToString()))
        {
            article.WorkflowStateColor = workflowStateColorObj.ToString();
        }

        if (document.AdditionProperties.TryGetValue("CreatedByUserName", out var createdByUserNameObj) && !string.IsNullOrEmpty(createdByUserNameObj.ToString()))
        {
            article.CreatedByUserName = createdByUserNameObj.ToString();
        }
        if (document.AdditionProperties.TryGetValue("LastModifiedName", out var lastModifiedNameObj) && !string.IsNullOrEmpty(lastModifiedNameObj.ToString()))
        {
            article.LastModifiedName = lastModifiedNameObj.ToString();
        }
        if (document.AdditionProperties.TryGetValue("PublisherId", out var publisherIdObj) && !string.IsNullOrEmpty(publisherIdObj.ToString()))
        {
            article.PublisherId = publisherIdObj.ToString();
        }
        if (document.AdditionProperties.TryGetValue("PublisherName", out var publisherNameObj) && !string.IsNullOrEmpty(publisherNameObj.ToString()))
        {
            article.PublisherName = publisherNameObj.ToString();
        }
        if (document.AdditionProperties.TryGetValue("TitleWithoutVietnameseCharacter", out var titleWithoutVietnameseCharacterObj) && !string.IsNullOrEmpty(titleWithoutVietnameseCharacterObj.ToString()))
        {
            article.TitleWithoutVietnameseCharacter = titleWithoutVietnameseCharacterObj.ToString();
        }

        if (document.AdditionProperties.TryGetValue("ImageTitleWithoutVietnameseCharacter", out var imageTitleWithoutVietnameseCharacterObj) && !string.IsNullOrEmpty(imageTitleWithoutVietnameseCharacterObj.ToString()))
        {
            article.ImageTitleWithoutVietnameseCharacter = imageTitleWithoutVietnameseCharacterObj.ToString();
        }

        if (document.AdditionProperties.TryGetValue("ImageTitle", out var imageTitleObj) && !string.IsNullOrEmpty(imageTitleObj.ToString()))
        {
            article.ImageTitle = imageTitleObj.ToString();
        }
        if (document.AdditionProperties.TryGetValue("ImageTitleDescription", out var imageTitleDescriptionObj) && !string.IsNullOrEmpty(imageTitleDescriptionObj.ToString()))
        {
            article.ImageTitleDescription = imageTitleDescriptionObj.ToString();
        }

        // IsLiveShow is parsed here as an int flag, while IsLocking below is parsed as bool. So
        // True or false text works for IsLocking but the text 1 does not.
        if (document.AdditionProperties.TryGetValue("IsLiveShow", out var isLiveShowObj) && int.TryParse(isLiveShowObj.ToString(), out var isLiveShow))
        {
            article.IsLiveShow = isLiveShow;
        }

        if (document.AdditionProperties.TryGetValue("IsLocking", out var isLockingObj) && bool.TryParse(isLockingObj.ToString(), out var isLocking))
        {
            article.IsLocking = isLocking;
        }

        if (document.AdditionProperties.TryGetValue("LockStatus", out var lockStatusObj) && int.TryParse(lockStatusObj.ToString(), out var lockStatus))
        {
            article.LockStatus = lockStatus;
        }

        if (document.AdditionProperties.TryGetValue("LastLockedByUserID", out var lastLockedByUserIDObj) && Guid.TryParse(lastLockedByUserIDObj.ToString(), out var lastLockedByUserID))
        {
            article.LastLockedByUserID = lastLockedByUserID;
        }

        // DateTime.TryParse reads the text in the current culture, so the stored date must be in a
        // format that culture accepts.
        if (document.AdditionProperties.TryGetValue("LastLockedOnDate", out var lastLockedOnDateObj) && DateTime.TryParse(lastLockedOnDateObj.ToString(), out var lastLockedOnDate))
        {
            article.LastLockedOnDate = lastLockedOnDate;
        }

        if (document.AdditionProperties.TryGetValue("LayoutRenderType", out var layoutRenderTypeObj) && int.TryParse(layoutRenderTypeObj.ToString(), out int layoutRenderType))
        {
            article.LayoutRenderType = layoutRenderType;
        }

        if (document.AdditionProperties.TryGetValue("ConstraintCount", out var constraintCountObj) && int.TryParse(constraintCountObj.ToString(), out int constraintCount))
        {
            article.ConstraintCount = constraintCount;
        }

        // bool.TryParse ignores case, so True and true are both read.
        if (document.AdditionProperties.TryGetValue("IsShowImageTopInPortalView", out var isShowImageTopInPortalViewObj) && bool.TryParse(isShowImageTopInPortalViewObj.ToString(), out bool isShowImageTopInPortalView))
        {
            article.IsShowImageTopInPortalView = isShowImageTopInPortalView;
        }

        if (document.AdditionProperties.TryGetValue("Status", out var statusObj) && !string.IsNullOrEmpty(statusObj.ToString()))
        {
            // Status follows the same Enum.Parse rule as ContentTypeObj: an unknown status text
            // throws.
            article.Status = (GALREVAN.Framework.Entities.Enums.StatusEnum)Enum.Parse(typeof(GALREVAN.Framework.Entities.Enums.StatusEnum), statusObj.ToString());
        }
        
        if (document.AdditionProperties.TryGetValue("OwnerId", out var ownerIdObj) && Guid.TryParse(ownerIdObj.ToString(), out var ownerId))
        {
            article.OwnerId = ownerId;
        }

        // Any() is called on the helper result directly, so the helper must return a non-null list
        // for each key. A setter runs only for a non-empty list, so an empty or missing list
        // leaves the article's relations as the base conversion made them.
        var relatedCategories = ContentDocumentConverterHelper.GetArticleObjectRelations(document.AdditionProperties, "RelatedCategories");
        if (relatedCategories.Any()) article.SetRelatedCategories(relatedCategories);

        var relatedLinks = ContentDocumentConverterHelper.GetArticleObjectRelations(document.AdditionProperties, "RelatedLinks");
        if (relatedLinks.Any()) article.SetRelatedLinks(relatedLinks);

        var relatedVideoLinks = ContentDocumentConverterHelper.GetArticleObjectRelations(document.AdditionProperties, "RelatedVideoLinks");
        if (relatedVideoLinks.Any()) article.SetVideoLinks(relatedVideoLinks);

        var relatedMediaFiles = ContentDocumentConverterHelper.GetArticleObjectRelations(document.AdditionProperties, "RelatedMediaFiles");
        if (relatedMediaFiles.Any()) article.SetRelatedMediaFiles(relatedMediaFiles);

        var relatedArticles = ContentDocumentConverterHelper.GetArticleObjectRelations(document.AdditionProperties, "RelatedArticles");
        if (relatedArticles.Any()) article.SetRelatedArticles(relatedArticles);

        var relatedEvents = ContentDocumentConverterHelper.GetArticleObjectRelations(document.AdditionProperties, "RelatedEvents");
        if (relatedEvents.Any()) article.SetRelatedEvents(relatedEvents);

        // Authors are rebuilt by hand because the stored value comes back as a plain object. A
        // present, non-null key replaces Authors, even when no entry can be read and the list ends
        // up empty.
        if (document.AdditionProperties.TryGetValue("Authors", out var authorsObj) && authorsObj != null)
        {
            var authors = new List<Author>();

            // Check if it's a collection of items containing "userId" and "authorName"
            if (authorsObj is System.Collections.IEnumerable enumerable)
            {
                foreach (var item in enumerable)
                {
                    // Entries that are not string-to-object dictionaries are skipped. Keys are
                    // read in camel case as userId, authorName and authorPseudonym, and a missing
                    // key gets the helper's default value.
                    if (item is IDictionary<string, object> authorDict)
                    {
                        var author = new Author
                        {
                            UserId = ContentDocumentConverterHelper.GetGuidValueOrDefault(authorDict, "userId"),
                            AuthorName = ContentDocumentConverterHelper.GetStringValueOrDefault(authorDict, "authorName"),
                            AuthorPseudonym = ContentDocumentConverterHelper.GetStringValueOrDefault(authorDict, "authorPseudonym"),
                        };
                        authors.Add(author);
                    }
                }
            }

            article.Authors = authors;
        }

        return article;
    }
}
