/*
 * Holds a flat set of string keys in a static class that cannot be instantiated. Each constant's
 * value is spelled exactly like its own name, so the key text and the identifier read the same
 * wherever they are used. Because they are const, the values are copied into every calling
 * assembly at compile time, so changing one means rebuilding those callers.
 */
namespace GALREVAN.NewsMng.SearchBusiness.Constant
{
    public static class Searchfield
    {
        /// <summary>
        /// A new key added here should follow the same pattern: its value repeats its name exactly,
        /// including letter case, since the keys are plain strings and differ on any character.
        /// </summary>
        public const string AllCategoriesCode = "AllCategoriesCode";
        public const string RelatedCategories = "RelatedCategories";
        public const string RelatedLinks = "RelatedLinks";
        public const string RelatedVideoLinks = "RelatedVideoLinks";
        public const string RelatedMediaFiles = "RelatedMediaFiles";
        public const string RelatedArticles = "RelatedArticles";
        public const string RelatedEvents = "RelatedEvents";

        public const string CategoryBreadcrumb = "CategoryBreadcrumb";
        public const string Title = "Title";
        public const string StorylineType = "StorylineType";
        public const string SubTitle = "SubTitle";
        public const string Lead = "Lead";

        /// <summary>
        /// Flag and counter keys follow; a name starting with Has or NumberOf is still only a
        /// string key here, with no type, default or stored value attached.
        /// </summary>
        public const string ImageTitle = "ImageTitle";
        public const string ContentTypeObj = "ContentTypeObj";
        public const string HasImage = "HasImage";
        public const string HasVideo = "HasVideo";
        public const string HasTimer = "HasTimer";
        public const string NumberOfLike = "NumberOfLike";
        public const string NumberOfComment = "NumberOfComment";
        public const string CommentAllowed = "CommentAllowed";
        public const string ReviewAllowed = "ReviewAllowed";
        public const string Authors = "Authors";
        public const string AuthorIds = "AuthorIds";
        public const string Source = "Source";
        public const string NumberOfVisited = "NumberOfVisited";
        public const string NumberOfDownload = "NumberOfDownload";
        public const string Language = "Language";
        public const string HasAttachment = "HasAttachment";
        public const string LockStatus = "LockStatus";
        public const string LastLockedByUserID = "LastLockedByUserID";
        public const string LastLockedOnDate = "LastLockedOnDate";
        public const string PageViews = "PageViews";
        public const string WordCount = "WordCount";
        public const string ImageCount = "ImageCount";
        public const string VideoCount = "VideoCount";
        public const string AlbumCount = "AlbumCount";
        public const string PlaylistCount = "PlaylistCount";
        public const string NumberOfMobileVisited = "NumberOfMobileVisited";
        public const string Audio = "Audio";
        public const string RelatedObjs = "RelatedObjs"; 
        public const string MainCategoryId = "MainCategoryId";
        public const string MainCategoryAlias = "MainCategoryAlias";
        public const string MainCategoryName = "MainCategoryName";
        /// <summary>
        /// These three workflow keys are separate strings, so State, Status and Code cannot stand
        /// in for one another.
        /// </summary>
        public const string WorkflowState = "WorkflowState";
        public const string WorkflowStatus = "WorkflowStatus";
        public const string WorkflowCode = "WorkflowCode";
        public const string Type = "Type";
        /// <summary>
        /// The publishing and authorship keys close the set; the class holds nothing but these
        /// constants.
        /// </summary>
        public const string PublishStartDate = "PublishStartDate";
        public const string PublishOnDate = "PublishOnDate";
        public const string PublisherId = "PublisherId";
        public const string PublisherName = "PublisherName";
        public const string LastModifiedName = "LastModifiedName";
        public const string CreatedByUserName = "CreatedByUserName";
        public const string Labels = "Labels";

    }
}
