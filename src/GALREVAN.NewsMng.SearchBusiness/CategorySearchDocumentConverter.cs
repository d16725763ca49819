/*
 * Maps category models to search documents and back. The base converter runs first in each
 * direction, and the overrides add or restore category fields. When writing,
 * BuildAdditionProperties adds flat fields and a breadcrumb list. The breadcrumb is built from
 * three slash-separated strings and one URL lookup per ancestor. BuildMetadataContent merges the
 * item's metadata lists into one dictionary. ConvertToObject reads a subset of the written fields
 * back onto the object the base produces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Framework.ElasticSearch;
using GALREVAN.NewsMng.Business.Models;
using GALREVAN.SearchService.Business;
using GALREVAN.SearchService.Entities;
using GALREVAN.Metadata.Models;
using GALREVAN.PortalNewsMng.Business.Models;

namespace GALREVAN.NewsMng.SearchBusiness
{
    public class CategorySearchDocumentConverter : ContentBaseSearchDocumentConverter<CategoryBaseModel>, ISearchDocumentConverter<CategoryBaseModel>
    {
        /// <summary>
        /// Used only to resolve a URL for each ancestor category when building breadcrumbs.
        /// </summary>
        private readonly GALREVAN.UrlMng.Business.IUrlMngService _urlMngService;

        public CategorySearchDocumentConverter(GALREVAN.UrlMng.Business.IUrlMngService urlMngService, ISearchDocumentBuilder<CategoryBaseModel> searchDocumentBuilder, ISearchObjectGetterService<CategoryBaseModel> searchObjectGetterService) : base(searchDocumentBuilder, searchObjectGetterService)
        {
            _urlMngService = urlMngService;
        }

      protected override async Task BuildAdditionProperties(SearchDocumentResponseModel doc, CategoryBaseModel item)
      {

        // The base properties are written first, and the category-specific keys are added to the
        // same collection afterwards.
        await base.BuildAdditionProperties(doc, item);
        // Order is stored twice, under "SortOrder" here and under "Order" below.
        TryAddProps(doc.AdditionProperties, "SortOrder", item.Order);
        // Stored as the decimal text of the integer value, so a status whose integer value is 2
        // becomes "2".
        TryAddProps(doc.AdditionProperties, "StatusObj", ((int)item.StatusObj).ToString());
        TryAddProps(doc.AdditionProperties, "c_left", item.c_left);
        TryAddProps(doc.AdditionProperties, "c_right", item.c_right);
        TryAddProps(doc.AdditionProperties, "c_level", item.c_level);
        TryAddProps(doc.AdditionProperties, "Code", item.Code);
        TryAddProps(doc.AdditionProperties, "Name", item.Name);
        TryAddProps(doc.AdditionProperties, "DisplayName", item.DisplayName);
        TryAddProps(doc.AdditionProperties, "Detail", item.Detail);
        TryAddProps(doc.AdditionProperties, "Description", item.Description);
        TryAddProps(doc.AdditionProperties, "IsActive", item.IsActive);
        TryAddProps(doc.AdditionProperties, "Order", item.Order);
        TryAddProps(doc.AdditionProperties, "IsSearchable", item.IsSearchable);
        // A category with no parent still gets a ParentId entry, holding Guid.Empty, so the field
        // is present on every document.
        if (item.ParentId != null)
        {
          TryAddProps(doc.AdditionProperties, "ParentId", item.ParentId);
        }
        else
        {
          // This branch adds the entry directly under the key from ElasticUtils.BuildKey instead
          // of going through TryAddProps.
          string key = ElasticUtils.BuildKey("ParentId");
          doc.AdditionProperties.Add(key, Guid.Empty);
        }

        var props = doc.AdditionProperties;

        // Build breadcrumb
        var breadCrumbs = new List<PortalCategoryBreadcrumbModel>();
        // The three split arrays are read by the same index, so segment i of each describes the
        // same category. The last segment is the category itself.
        var names = item.CompleteName?.Split("/");
        var codes = item.CompleteCode?.Split("/");
        var paths = item.CompletePath?.Split("/");
        // If any of the three strings is null, the Breadcrumb property is written as an empty
        // list.
        if (names != null && codes != null && paths != null)
        {
          // Only ancestors are visited here. For a path "a/b/c", i runs over 0 and 1, and "c" is
          // added after the loop.
          for (var i = 0; i < paths.Length - 1; i++)
          {
            // Lookups run one after another, one awaited call per ancestor. An ancestor with no
            // URL is left out, so Order values can have gaps, such as 0 and 2.
            var categoryUrl = await _urlMngService.FindByRelatedObjectIdAndResponseOkResultAsync(item.ApplicationId, paths[i]);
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

          // The current category comes last with an empty Url, and its Order keeps the model's
          // default.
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

      protected override async Task BuildMetadataContent(SearchDocumentResponseModel doc, CategoryBaseModel item)
        {
            Dictionary<string, object> metadata = new Dictionary<string, object>();
            // Both metadata lists feed one dictionary through Add, so a FieldName repeated across
            // them throws ArgumentException.
            if (item is IMetadataContentObjs metaObj && metaObj.MetadataContentObjs != null && metaObj.MetadataContentObjs.Any())
            {
                foreach (var x in metaObj.MetadataContentObjs)
                    metadata.Add(x.FieldName, x.FieldValues);
            }
            if (item is IMetadataObjs objInfo && objInfo.MetadataObjs != null && objInfo.MetadataObjs.Any())
            {
                foreach (var x in objInfo.MetadataObjs)
                {
                    metadata.Add(x.FieldName, x.FieldValues);
                }
            }
            if (item.MetadataContentObjs != null && item.MetadataContentObjs.Count > 0)
            {
                var mDocTypeSysParam = item.MetadataContentObjs.FirstOrDefault(x => x.FieldName == "TypeSysParam");

                if (mDocTypeSysParam != null)
                {
                    // A null FieldValues is stored as an empty string.
                    metadata.Add("TypeSysParam", mDocTypeSysParam.FieldValues ?? string.Empty);
                }


            }
            // Replaces any existing metadata on the document, even when the dictionary is empty.
            doc.Metadata = metadata;
            await Task.Delay(0);
        }

        public override async Task<CategoryBaseModel> ConvertToObject(SearchDocumentResponseModel document)
        {
            var item = await base.ConvertToObject(document);

            // Each field overwrites the base value only when the key exists and its text parses.
            // Otherwise the value set by the base conversion is kept.
            if (document.AdditionProperties.TryGetValue("c_left", out var c_left_obj) && int.TryParse(c_left_obj.ToString(), out var c_left))
            {
                item.c_left = c_left;
            }

            if (document.AdditionProperties.TryGetValue("c_right", out var c_right_obj) && int.TryParse(c_right_obj.ToString(), out var c_right))
            {
                item.c_right = c_right;
            }

            if (document.AdditionProperties.TryGetValue("c_level", out var c_level_obj) && int.TryParse(c_level_obj.ToString(), out var c_level))
            {
                item.c_level = c_level;
            }

            // Empty strings are treated as absent, so they never blank out a value the base
            // already set.
            if (document.AdditionProperties.TryGetValue("Code", out var Code_obj) && !string.IsNullOrEmpty(Code_obj.ToString()))
            {
                item.Code = Code_obj.ToString();
            }

            if (document.AdditionProperties.TryGetValue("Name", out var Name_obj) && !string.IsNullOrEmpty(Name_obj.ToString()))
            {
                item.Name = Name_obj.ToString();
            }

            if (document.AdditionProperties.TryGetValue("DisplayName", out var DisplayName_obj) && !string.IsNullOrEmpty(DisplayName_obj.ToString()))
            {
                item.DisplayName = DisplayName_obj.ToString();
            }

            if (document.AdditionProperties.TryGetValue("Detail", out var Detail_obj) && !string.IsNullOrEmpty(Detail_obj.ToString()))
            {
                item.Detail = Detail_obj.ToString();
            }

            if (document.AdditionProperties.TryGetValue("Description", out var Description_obj) && !string.IsNullOrEmpty(Description_obj.ToString()))
            {
                item.Description = Description_obj.ToString();
            }

            // The stored IsActive value is restored into IsPublish, not IsActive. bool.TryParse
            // accepts "True" or "false" in any letter case.
            if (document.AdditionProperties.TryGetValue("IsActive", out var IsActive_obj) && bool.TryParse(IsActive_obj.ToString(), out var IsActive))
            {
                item.IsPublish = IsActive;
            }

            return item;
        }
    }
}
