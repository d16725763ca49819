/*
 * Maps content models to search documents and back for the news search index.
 * BuildAdditionProperties and BuildSearchKeyword extend the base document with hierarchy, SEO,
 * publishing and page fields, and with stripped article text. ConvertToObject rebuilds a model
 * from a stored document: it creates a fresh T, copies the core document fields and then reads the
 * AdditionProperties entries. Subclasses such as ArticleSearchDocumentConverter call these methods
 * first and then add or read their own keys, so key names written here must match the ones
 * ConvertToObject reads back.
 */
using Nest;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Entities;
using GALREVAN.Framework.Entities.Interfaces;
using GALREVAN.Framework.Models;
using GALREVAN.NewsMng.Business.Models;
using GALREVAN.NewsMng.Entities;
using GALREVAN.Portal.Common;
using GALREVAN.SearchService.Business;
using GALREVAN.SearchService.Entities;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GALREVAN.NewsMng.SearchBusiness
{
    public class ContentBaseSearchDocumentConverter<T> : DefaultSearchDocumentConverter<T>, ISearchDocumentConverter<T> where T : ContentBaseModel
    {
        private readonly ISearchObjectGetterService<T> _searchObjectGetterService;
        public ContentBaseSearchDocumentConverter(ISearchDocumentBuilder<T> searchDocumentBuilder, ISearchObjectGetterService<T> searchObjectGetterService)
            : base(searchDocumentBuilder, searchObjectGetterService)
        {
            _searchObjectGetterService = searchObjectGetterService;
        }

        protected override async Task BuildAdditionProperties(SearchDocumentResponseModel doc, T item)
        {
            // The base fills the standard fields first, and the assignments below add to or
            // overwrite them.
            await base.BuildAdditionProperties(doc, item);
            if (item.ParentId != null)
            {
                // The parent id is stored as a one-element list. ArticleSearchDocumentConverter
                // replaces it with the main category when one is set.
                doc.ParentIds = new List<string>() { item.ParentId.ToString() };
            }
            // IsSearchable carries the IsPublish value, so publication state decides
            // searchability. IsPublish is also stored under its own key below.
            TryAddProps(doc.AdditionProperties, "IsSearchable", item.IsPublish);
            TryAddProps(doc.AdditionProperties, "IsDeleted", item.IsDeleted);
            // nameof keeps these keys equal to the property names, and ConvertToObject reads them
            // back with the same nameof expressions.
            TryAddProps(doc.AdditionProperties, nameof(item.ImageUrl), item.ImageUrl);
            TryAddProps(doc.AdditionProperties, nameof(item.ParentId), item.ParentId);
            TryAddProps(doc.AdditionProperties, nameof(item.CompletePath), item.CompletePath);
            TryAddProps(doc.AdditionProperties, nameof(item.CompleteCode), item.CompleteCode);
            TryAddProps(doc.AdditionProperties, nameof(item.CompleteName), item.CompleteName);
            TryAddProps(doc.AdditionProperties, nameof(item.SeoTitle), item.SeoTitle);
            TryAddProps(doc.AdditionProperties, nameof(item.SeoUri), item.SeoUri);
            TryAddProps(doc.AdditionProperties, nameof(item.SeoDescription), item.SeoDescription);
            TryAddProps(doc.AdditionProperties, nameof(item.SeoKeywords), item.SeoKeywords);
            TryAddProps(doc.AdditionProperties, nameof(item.IsPublish), item.IsPublish);
            TryAddProps(doc.AdditionProperties, nameof(item.PublishStartDate), item.PublishStartDate);
            TryAddProps(doc.AdditionProperties, nameof(item.PublishOnDate), item.PublishOnDate);
            TryAddProps(doc.AdditionProperties, nameof(item.PublishEndDate), item.PublishEndDate);
            TryAddProps(doc.AdditionProperties, nameof(item.PageContentId), item.PageContentId);
            TryAddProps(doc.AdditionProperties, nameof(item.PageContentCode), item.PageContentCode);
            TryAddProps(doc.AdditionProperties, nameof(item.PageContentName), item.PageContentName);
            TryAddProps(doc.AdditionProperties, nameof(item.PageContentUri), item.PageContentUri);
            TryAddProps(doc.AdditionProperties, nameof(item.Order), item.Order);
            TryAddProps(doc.AdditionProperties, nameof(item.Type), item.Type);
            // The document owner comes from CreatedByUserId. With no creator it is null, and the
            // Guid.Parse in ConvertToObject then fails inside its empty catch, leaving OwnerId
            // unset.
            doc.OwnerId = item.CreatedByUserId.HasValue ? item.CreatedByUserId.ToString() : null;
        }

        protected override async Task<string> BuildSearchKeyword(SearchDocumentResponseModel document, T item)
        {
            var keyword = await base.BuildSearchKeyword(document, item);
            // Extra keywords are added only for IArticleContentEntity models with non-empty
            // ArticleContent: first the body with HTML stripped, then ContentTypeObj as text.
            if (item is IArticleContentEntity content && !string.IsNullOrEmpty(content.ArticleContent))
            {
                var tmpContent = Utils.StripHTML(content.ArticleContent);

                keyword = AddKeyword(keyword, tmpContent);
                keyword = AddKeyword(keyword, content.ContentTypeObj.ToString());
            }
            // Trim drops whitespace at either end of the combined keyword text.
            return keyword.Trim();
        }

        public override async Task<T> ConvertToObject(SearchDocumentResponseModel document)
        {
            // Creates T through its public parameterless constructor. The base conversion is not
            // called, so fields not set below keep the constructor's defaults.
            T item = (T)Activator.CreateInstance(typeof(T));
            // The interface checks gate each copy. Because T is a ContentBaseModel, the properties
            // exist on the item either way, and a model that lacks an interface simply keeps its
            // default for that field.
            if (item is IIdEntity)
            {
                try
                {
                    // A missing or malformed id makes Guid.Parse throw, and the empty catch leaves
                    // Id at its default instead of failing the conversion. ApplicationId and
                    // OwnerId below follow the same rule.
                    item.Id = Guid.Parse(document.Id);
                }
                catch
                {
                }
            }

            if (item is IApplicationEntity)
            {
                try
                {
                    item.ApplicationId = Guid.Parse(document.ApplicationId);
                }
                catch
                {
                }
            }

            if (item is IOwnerEntity)
            {
                try
                {
                    item.OwnerId = Guid.Parse(document.OwnerId);
                }
                catch
                {
                }
            }

            if (item is IImageEntity)
            {
                // ImageUrl, ACLObject and LabelsObjs are copied as given, null included.
                item.ImageUrl = document.ImageUrl;
            }

            if (item is IACLBaseEntity)
            {
                item.ACLObject = document.ACLObject;
            }

            if (item is ILabelObjectsEntity)
            {
                item.LabelsObjs = document.LabelsObjs;
            }

            if (item is IACLBaseEntity itemBase && itemBase?.ACLObject != null)
            {
                item.ACLObject = document.ACLObject;
            }

            if (item is IContentEntity contentProp && !string.IsNullOrEmpty(document.Content))
            {
                // Content, Name, Title and Description are overwritten only when the document
                // holds non-blank text, so blank fields leave the defaults in place.
                contentProp.Content = document.Content;
            }

            if (item is INameEntity nameProp && !string.IsNullOrEmpty(document.Title))
            {
                nameProp.Name = document.Title;
            }

            if (item is ITitleEntity && !string.IsNullOrWhiteSpace(document.Title))
            {
                item.Title = document.Title;
            }

            if (item is ICodeEntity codeProp)
            {
                // Code is copied even when the document value is null.
                codeProp.Code = document.Code;
            }

            if (item is IDescriptionEntity descriptionProp && !string.IsNullOrWhiteSpace(document.Description))
            {
                descriptionProp.Description = document.Description;
            }

            #region BaseApplicationEntity
            // This read comes after the document Title, so a Title in AdditionProperties wins. For
            // articles, it is the HTML-stripped title that ArticleSearchDocumentConverter stores.
            if (document.AdditionProperties.TryGetValue(nameof(item.Title), out object title) && !string.IsNullOrEmpty(title.ToString()))
            {
                item.Title = title.ToString();
            }

            // Each block below follows the same rule: a missing key or text that fails TryParse
            // leaves the property unchanged, and string keys are skipped when empty. Values are
            // read through ToString, so a key present with a null value throws instead of being
            // skipped.
            if (document.AdditionProperties.TryGetValue(nameof(item.ParentId), out object parentId) && Guid.TryParse(parentId.ToString(), out Guid mParentId))
            {
                item.ParentId = mParentId;
            }
            if (document.AdditionProperties.TryGetValue(nameof(item.Type), out object type) && !string.IsNullOrEmpty(type.ToString()))
            {
                item.Type = type.ToString();
            }

            if (document.AdditionProperties.TryGetValue(nameof(item.CompletePath), out object completePath) && !string.IsNullOrEmpty(completePath.ToString()))
            {
                item.CompletePath = completePath.ToString();
            }
            if (document.AdditionProperties.TryGetValue(nameof(item.CompleteCode), out object completeCode) && !string.IsNullOrEmpty(completeCode.ToString()))
            {
                item.CompleteCode = completeCode.ToString();
            }

            if (document.AdditionProperties.TryGetValue(nameof(item.CompleteName), out object completeName) && !string.IsNullOrEmpty(completeName.ToString()))
            {
                item.CompleteName = completeName.ToString();
            }



            if (document.AdditionProperties.TryGetValue(nameof(item.SeoUri), out object seoUri) && !string.IsNullOrEmpty(seoUri.ToString()))
            {
                item.SeoUri = seoUri.ToString();
            }

            if (document.AdditionProperties.TryGetValue(nameof(item.SeoTitle), out object seoTitle) && !string.IsNullOrEmpty(seoTitle.ToString()))
            {
                item.SeoTitle = seoTitle.ToString();
            }

            if (document.AdditionProperties.TryGetValue(nameof(item.SeoDescription), out object seoDescription) && !string.IsNullOrEmpty(seoDescription.ToString()))
            {
                item.SeoDescription = seoDescription.ToString();
            }
            if (document.AdditionProperties.TryGetValue(nameof(item.SeoKeywords), out object seoKeywords) && !string.IsNullOrEmpty(seoKeywords.ToString()))
            {
                item.SeoKeywords = seoKeywords.ToString();
            }
            // bool.TryParse accepts True or False in any letter case, which covers the text a bool
            // produces through ToString.
            if (document.AdditionProperties.TryGetValue(nameof(item.IsPublish), out object isPublish) && bool.TryParse(isPublish.ToString(), out bool mIsPublish))
            {
                item.IsPublish = mIsPublish;
            }



            // DateTime.TryParse reads the text in the current culture, so stored date text must be
            // in a format that culture accepts. ISO 8601 text is accepted.
            if (document.AdditionProperties.TryGetValue(nameof(item.PublishOnDate), out object publishOnDate) && DateTime.TryParse(publishOnDate.ToString(), out DateTime mPublishOnDate))
            {
                item.PublishOnDate = mPublishOnDate;
            }

            if (document.AdditionProperties.TryGetValue(nameof(item.PublishStartDate), out object publishStartDate) && DateTime.TryParse(publishStartDate.ToString(), out DateTime mPublishStartDate))
            {
                item.PublishStartDate = mPublishStartDate;
            }

            if (document.AdditionProperties.TryGetValue(nameof(item.PublishEndDate), out object publishEndDate) && DateTime.TryParse(publishEndDate.ToString(), out DateTime mPublishEndDate))
            {
                item.PublishEndDate = mPublishEndDate;
            }


            if (document.AdditionProperties.TryGetValue(nameof(item.PageContentId), out object pageContentId) && Guid.TryParse(pageContentId.ToString(), out Guid mPageContentId))
            {
                item.PageContentId = mPageContentId;
            }
            if (document.AdditionProperties.TryGetValue(nameof(item.PageContentCode), out object pageContentCode) && !string.IsNullOrEmpty(pageContentCode.ToString()))
            {
                item.PageContentCode = pageContentCode.ToString();
            }

            if (document.AdditionProperties.TryGetValue(nameof(item.PageContentName), out object pageContentName) && !string.IsNullOrEmpty(pageContentName.ToString()))
            {
                item.PageContentName = pageContentName.ToString();
            }

            if (document.AdditionProperties.TryGetValue(nameof(item.PageContentUri), out object pageContentUri) && !string.IsNullOrEmpty(pageContentUri.ToString()))
            {
                item.PageContentUri = pageContentUri.ToString();
            }

            if (document.AdditionProperties.TryGetValue(nameof(item.Order), out object order) && int.TryParse(order.ToString(), out int mOrder))
            {
                item.Order = mOrder;
            }

            // The creator and modification keys are not written by BuildAdditionProperties in this
            // class, so these fields are filled only when the stored document carries them.
            if (document.AdditionProperties.TryGetValue("CreatedByUserId", out object createdByUserId) && Guid.TryParse(createdByUserId.ToString(), out Guid mCreatedByUserId))
            {
                item.CreatedByUserId = mCreatedByUserId;
            }
            if (document.AdditionProperties.TryGetValue("CreatedOnDate", out object createdOnDate) && DateTime.TryParse(createdOnDate.ToString(), out DateTime mCreatedOnDate))
            {
                item.CreatedOnDate = mCreatedOnDate;
            }

            if (document.AdditionProperties.TryGetValue("LastModifiedOnDate", out object lastModifiedOnDate) && DateTime.TryParse(lastModifiedOnDate.ToString(), out DateTime mLastModifiedOnDate))
            {
                item.LastModifiedOnDate = mLastModifiedOnDate;
            }

            if (document.AdditionProperties.TryGetValue("LastModifiedByUserId", out object lastModifiedByUserId) && Guid.TryParse(lastModifiedByUserId.ToString(), out Guid mLastModifiedByUserId))
            {
                item.LastModifiedByUserId = mLastModifiedByUserId;
            }
            #endregion
            return item;
        }
    }
}
