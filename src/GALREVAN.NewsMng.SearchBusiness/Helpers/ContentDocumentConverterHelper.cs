/*
 * Turns loosely typed dictionary data into ArticleObjectRelation lists and RelatedObj values.
 * GetArticleObjectRelations reads one named property, walks it as a sequence of dictionaries, and
 * fills each relation through the typed getters using camelCase keys. The getters return null or a
 * given default when a key is missing, its value is null or it cannot be parsed. The bool getter
 * is the exception, because Convert.ToBoolean throws on values it cannot convert. RelatedObj keys
 * come from its own property names through GetLowercaseFieldName.
 */
using System;
using System.Collections.Generic;
using GALREVAN.Portal.Common;
using Newtonsoft.Json;
using GALREVAN.Framework.Entities;

namespace GALREVAN.NewsMng.SearchBusiness.Helpers
{
    public static class ContentDocumentConverterHelper
    {
        public static List<ArticleObjectRelation> GetArticleObjectRelations(IDictionary<string, object> additionProperties, string propertyName)
        {
            // A value whose ToString is empty counts as absent. If the value is not enumerable, or
            // any item is not a string-keyed dictionary, the casts below throw
            // InvalidCastException.
            if (additionProperties.TryGetValue(propertyName, out var value) && value != null && !string.IsNullOrEmpty(value.ToString()))
            {
                var result = new List<ArticleObjectRelation>();
                foreach (IDictionary<string, object> item in (System.Collections.IEnumerable)value)
                {
                    var entity = new ArticleObjectRelation();
                    // A missing or unparsable id becomes Guid.Empty, not null, so both ids are
                    // always set.
                    entity.ArticleId = GetGuidValueOrDefault(item, "articleId") ?? Guid.Empty;
                    entity.ObjectId = GetGuidValueOrDefault(item, "objectId") ?? Guid.Empty;
                    entity.ObjectCode = GetStringValueOrDefault(item, "objectCode");
                    entity.RelationType = GetStringValueOrDefault(item, "relationType");
                    entity.IsMainCategory = GetBoolValueOrDefault(item, "isMainCategory");
                    // Order falls back to 9999: "5" gives 5, while a missing key or "abc" gives
                    // 9999.
                    entity.Order = GetIntValueOrDefault(item, "order", 9999);
                    entity.IsPublish = GetBoolValueOrDefault(item, "isPublish");
                    entity.PublishOnDate = GetDateTimeValueOrDefault(item, "publishOnDate");
                    entity.PublishStartDate = GetDateTimeValueOrDefault(item, "publishStartDate");
                    entity.PublishEndDate = GetDateTimeValueOrDefault(item, "publishEndDate");
                    entity.Description = GetStringValueOrDefault(item, "description");
                    entity.RelatedObj = GetRelatedObjValueOrDefault(item, "relatedObj");
                    entity.RelatedObj2 = GetRelatedObjValueOrDefault(item, "relatedObj2");

                    result.Add(entity);
                }
                return result;
            }

            // The caller gets an empty list, never null.
            return new List<ArticleObjectRelation>();
        }
        public static Guid? GetGuidValueOrDefault(IDictionary<string, object> data, string key)
        {
            // Parsing goes through ToString, so both Guid objects and their string forms are
            // accepted.
            if (data.TryGetValue(key, out var value) && value != null && Guid.TryParse(value.ToString(), out var guidValue))
            {
                return guidValue;
            }

            return null;
        }
        public static string GetStringValueOrDefault(IDictionary<string, object> data, string key)
        {
            if (data.TryGetValue(key, out var value))
            {
                // A key that is present but holds null gives null. Any other value gives its
                // ToString, so 42 becomes "42".
                return value?.ToString();
            }

            return null;
        }

        public static bool? GetBoolValueOrDefault(IDictionary<string, object> data, string key)
        {
            if (data.TryGetValue(key, out var value) && value != null)
            {
                // true, "True" and 1 convert to true. A string such as "yes" throws
                // FormatException instead of returning null.
                return Convert.ToBoolean(value);
            }

            return null;
        }

        public static int GetIntValueOrDefault(IDictionary<string, object> data, string key, int defaultValue = 0)
        {
            // 3.5 or 3000000000 fail int.TryParse and give defaultValue.
            if (data.TryGetValue(key, out var value) && value != null && int.TryParse(value.ToString(), out var intValue))
            {
                return intValue;
            }

            return defaultValue;
        }

        public static DateTime? GetDateTimeValueOrDefault(IDictionary<string, object> data, string key)
        {
            // DateTime.TryParse uses the current culture, so ambiguous dates such as "01/02/2020"
            // depend on it.
            if (data.TryGetValue(key, out var value) && value != null && DateTime.TryParse(value.ToString(), out var dateTimeValue))
            {
                return dateTimeValue;
            }

            return null;
        }
        public static RelatedObj GetRelatedObjValueOrDefault(IDictionary<string, object> data, string key)
        {
            if (data.TryGetValue(key, out var value) && value != null)
            {
                // A non-dictionary value falls through and gives null.
                var entity = value as IDictionary<string, object>;
                if (entity != null)
                {
                    // Each key is the camelCase of the property name, for example ObjectKeyword
                    // becomes "objectKeyword".
                    return new RelatedObj
                    {
                        ObjectId = GetStringValueOrDefault(entity, GetLowercaseFieldName(nameof(RelatedObj.ObjectId))),
                        ObjectCode = GetStringValueOrDefault(entity, GetLowercaseFieldName(nameof(RelatedObj.ObjectCode))),
                        ObjectName = GetStringValueOrDefault(entity, GetLowercaseFieldName(nameof(RelatedObj.ObjectName))),
                        ObjectType = GetStringValueOrDefault(entity, GetLowercaseFieldName(nameof(RelatedObj.ObjectType))),
                        ObjectKeyword = GetStringValueOrDefault(entity, GetLowercaseFieldName(nameof(RelatedObj.ObjectKeyword))),
                        ObjectContent = GetStringValueOrDefault(entity, GetLowercaseFieldName(nameof(RelatedObj.ObjectContent))),
                    };
                }
            }
            return null;
        }
        public static string GetLowercaseFieldName(string fieldName)
        {
            // "ObjectCode" gives "objectCode". An empty string throws IndexOutOfRangeException and
            // null throws NullReferenceException.
            return $"{char.ToLower(fieldName[0])}{fieldName.Substring(1)}";


        }

    }
}
