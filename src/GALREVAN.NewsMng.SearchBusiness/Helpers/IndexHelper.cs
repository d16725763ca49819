/*
 * Turns node search models into NEST queries against one Elasticsearch index of SearchDocument
 * records, then runs them as paged searches or as counts. Each Get or Count method builds a client
 * and an index name from the settings and asks BuildSimpleQuery for the filters. It then ANDs a
 * term on originalType and, for searches only, adds sorting from BuildSimpleSort. BuildSimpleQuery
 * has one overload per query model. Both overloads start from BuildBaseSimpleQuery, which holds
 * the filters shared through NodeBaseQueryModel, and then add filters specific to their model.
 * Metadata filters are built bottom-up by three extension methods: single comparisons, then filter
 * objects, then whole filter queries.
 */
using System.Linq;
using System.Text.Json;
using GALREVAN.Framework.Entities;
using Nest;
using GALREVAN.Framework.Common;
using GALREVAN.FileManagementService.Entities.Enums;
using GALREVAN.FileManagementService.Models;
using GALREVAN.SearchService.Common.Helper;
using GALREVAN.SearchService.Entities;
using GALREVAN.SearchService.Business.Core;
using Newtonsoft.Json;
using GALREVAN.Metadata.Models.Query;
using GALREVAN.Framework.ElasticSearch.Configs;
using GALREVAN.Framework.ElasticSearch;

namespace GALREVAN.NewsMng.SearchBusiness.Helpers
{
    public static class IndexHelper
    {
        /// <summary>
        /// Returns one page of documents for a FlatNodeQueryModel. The same query object supplies
        /// the filters and the comma-separated Sort string, and it is also handed to GetPagedAsync
        /// together with the request.
        /// </summary>
        public static async Task<Pagination<SearchDocumentResponseModel>> GetAllSearchDocumentAsync(Guid applicationId, FlatNodeQueryModel query, string originalType, ElasticSearchSettings settings)
        {
            var elastic = ElasticUtils.BuildClient(settings);
            var simpleQuery = BuildSimpleQuery(applicationId, query);

            // The originalType term is matched on the keyword subfield, so it has to equal the
            // stored value exactly, including letter case.
            simpleQuery = simpleQuery && new TermQuery() { Field = Infer.Field<SearchDocument>(x => x.Suffix("originalType").Suffix("keyword")), Value = originalType };
            var sorting = BuildSimpleSort(query.Sort);
            var searchIndex = new SearchRequest<SearchDocument>(ElasticUtils.BuildIndexName(settings)) { Query = simpleQuery, Sort = sorting };
            // The request carries the query and the sort list, and targets the single index named
            // by the settings.
            var result = await elastic.GetPagedAsync<SearchDocumentResponseModel>(searchIndex, query);
            return result;
        }

        /// <summary>
        /// Follows the same flow as the FlatNodeQueryModel overload. Overload resolution on the
        /// query type picks the NodeQueryModel version of BuildSimpleQuery, so the filters used
        /// here are Status, Name, Codes and ParentId.
        /// </summary>
        public static async Task<Pagination<SearchDocumentResponseModel>> GetAllSearchDocumentAsync(Guid applicationId, NodeQueryModel query, string originalType, ElasticSearchSettings settings)
        {
            var elastic = ElasticUtils.BuildClient(settings);
            var simpleQuery = BuildSimpleQuery(applicationId, query);
            simpleQuery = simpleQuery && new TermQuery() { Field = Infer.Field<SearchDocument>(x => x.Suffix("originalType").Suffix("keyword")), Value = originalType };
            var sorting = BuildSimpleSort(query.Sort);
            var searchIndex = new SearchRequest<SearchDocument>(ElasticUtils.BuildIndexName(settings)) { Query = simpleQuery, Sort = sorting };
            var result = await elastic.GetPagedAsync<SearchDocumentResponseModel>(searchIndex, query);
            return result;
        }

        /// <summary>
        /// Counts matching documents with the same filters as the FlatNodeQueryModel search, but
        /// with no sort and no paging.
        /// </summary>
        public static async Task<int> CountAllSearchDocumentAsync(Guid applicationId, FlatNodeQueryModel query, string originalType, ElasticSearchSettings settings)
        {
            var elastic = ElasticUtils.BuildClient(settings);
            var simpleQuery = BuildSimpleQuery(applicationId, query);
            simpleQuery = simpleQuery && new TermQuery()
            {
                Field = Infer.Field<SearchDocument>(x => x.Suffix("originalType").Suffix("keyword")),
                Value = originalType
            };
            var countIndex = new CountRequest<SearchDocument>(ElasticUtils.BuildIndexName(settings))
            {
                Query = simpleQuery,
            };
            // CountAsync receives default, so the request runs without a cancellation token.
            var result = await elastic.CountAsync(countIndex, default);
            // The count arrives as a long. Convert.ToInt32 throws OverflowException if the count
            // is larger than int.MaxValue.
            return Convert.ToInt32(result.Count);
        }

        /// <summary>
        /// Gives the NodeQueryModel counterpart of the count above. The filters come from the
        /// NodeQueryModel overload of BuildSimpleQuery.
        /// </summary>
        public static async Task<int> CountAllSearchDocumentAsync(Guid applicationId, NodeQueryModel query, string originalType, ElasticSearchSettings settings)
        {
            var elastic = ElasticUtils.BuildClient(settings);
            var simpleQuery = BuildSimpleQuery(applicationId, query);
            simpleQuery = simpleQuery && new TermQuery() { Field = Infer.Field<SearchDocument>(x => x.Suffix("originalType").Suffix("keyword")), Value = originalType };
            var countIndex = new CountRequest<SearchDocument>(ElasticUtils.BuildIndexName(settings))
            {
                Query = simpleQuery,
            };
            var result = await elastic.CountAsync(countIndex, default);
            return Convert.ToInt32(result.Count);
        }

        /// <summary>
        /// Turns a sort string such as "-CreatedOnDate,+Name" into field sorts, kept in the order
        /// given. A leading '-' means descending and anything else means ascending, so that example
        /// yields CreatedOnDate descending, then Name.keyword ascending. Names not listed in the
        /// switch are dropped without error, and a null string throws on Split.
        /// </summary>
        public static List<ISort> BuildSimpleSort(string sort)
        {
            var result = new List<ISort>();
            var sortArr = sort.Split(',');

            foreach (var sortField in sortArr)
            {
                // An empty segment, such as one left by a trailing comma, gives '\0' from
                // FirstOrDefault. It is therefore ascending, and the default case then skips it.
                var sortOrder = sortField.FirstOrDefault() == '-' ? SortOrder.Descending : SortOrder.Ascending;
                // Every '+' and '-' is removed, not only the leading one, so "Publish-OnDate"
                // still maps to PublishOnDate. The match below is case-sensitive.
                var sortFieldName = sortField.Replace("+", "").Replace("-", "");

                switch (sortFieldName)
                {
                    // Date and numeric fields sort on the raw field. Type, Name and ObjectType
                    // sort on their keyword subfield, because Elasticsearch does not sort analyzed
                    // text fields by default.
                    case "CreatedOnDate":
                        result.Add(new FieldSort { Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix("CreatedOnDate")), Order = sortOrder });
                        break;
                    case "LastModifiedOnDate":
                        result.Add(new FieldSort { Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix("LastModifiedOnDate")), Order = sortOrder });
                        break;
                    case "Type":
                        result.Add(new FieldSort { Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix("Type").Suffix("keyword")), Order = sortOrder });
                        break;
                    case "Name":
                        result.Add(new FieldSort { Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix("Name").Suffix("keyword")), Order = sortOrder });
                        break;
                    case "ObjectType":
                        // ObjectType is a top-level document field, unlike the other sort fields,
                        // which are read from AdditionProperties.
                        result.Add(new FieldSort { Field = Infer.Field<SearchDocument>(x => x.ObjectType.Suffix("keyword")), Order = sortOrder });
                        break;
                    case "SortOrder":
                        result.Add(new FieldSort { Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix("SortOrder")), Order = sortOrder });
                        break;
                    case "PublishOnDate":
                        result.Add(new FieldSort { Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix("PublishOnDate")), Order = sortOrder });
                        break;
                    case "PublishStartDate":
                        result.Add(new FieldSort { Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix("PublishStartDate")), Order = sortOrder });
                        break;
                    case "PageViews":
                        result.Add(new FieldSort { Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix("PageViews")), Order = sortOrder });
                        break;
                    default:
                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// Builds the filters that every query model shares. Each criterion that is set is ANDed
        /// onto searchQuery, so a document has to satisfy all of them. The query starts as null,
        /// and NEST's &amp;&amp; treats a null side as absent, so the first term becomes the query
        /// itself. Criteria that are null or empty add nothing.
        /// </summary>
        public static QueryContainer BuildBaseSimpleQuery(Guid applicationId, NodeBaseQueryModel query)
        {
            QueryContainer searchQuery = null;

            // Deleted documents and documents of other applications are excluded on every call.
            // These two terms are added unconditionally, so the method never returns null.
            searchQuery = searchQuery && new TermQuery()
            {
                Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix("IsDeleted")),
                Value = false
            };
            searchQuery = searchQuery && new TermQuery()
            {
                Field = Infer.Field<SearchDocument>(x => x.ApplicationId.Suffix("keyword")),
                Value = applicationId.ToString()
            };
            // Unless IncludeFile is set, documents whose NodeTypeObj keyword equals the string
            // "File" are excluded.
            searchQuery = query.IncludeFile ? searchQuery : searchQuery && new BoolQuery()
            {
                MustNot = new List<QueryContainer>
                {
                    new TermQuery()
                    {
                        Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix("NodeTypeObj").Suffix("keyword")),
                        Value = "File"
                    }
                }
            };

            // Id is matched with a match query at 100% minimum-should-match, so every token
            // produced from the Guid string must be present in Id.
            if (query.Id != null)
            {
                searchQuery = searchQuery && new MatchQuery()
                {
                    Field = Infer.Field<SearchDocument>(x => x.Id),
                    Query = query.Id.Value.ToString(),
                    MinimumShouldMatch = MinimumShouldMatch.Percentage(100)
                };
            }

            // List filters (ids, texts, types, workflow states, labels) are ORed inside their list
            // through should clauses and ANDed with everything else. For example, Types ["A","B"]
            // keeps documents whose Type is A or B.
            if (query.ListId != null && query.ListId.Any())
            {
                var shouldQueries = new List<QueryContainer>();
                foreach (var id in query.ListId)
                {
                    shouldQueries.Add(new TermQuery { Field = Infer.Field<SearchDocument>(x => x.Id.Suffix("keyword")), Value = id });
                }
                searchQuery &= new BoolQuery { Should = shouldQueries };
            }

            if (query.ListTextSearch != null && query.ListTextSearch.Any())
            {
                var shouldQueries = new List<QueryContainer>();
                foreach (var text in query.ListTextSearch)
                {
                    // Each text becomes a bool_prefix multi_match over Title (boost 5),
                    // Description (boost 3), SearchKeyword and Content. In bool_prefix the last
                    // term is matched as a prefix, and 100% minimum-should-match requires every
                    // term. The text is passed through RemoveVietnameseSign before matching.
                    shouldQueries.Add(
                        new MultiMatchQuery
                        {
                            Type = TextQueryType.BoolPrefix,
                            Fields = Infer.Field<SearchDocument>(x => x.Title, 5)
                                .And<SearchDocument>(x => x.Description, 3)
                                .And<SearchDocument>(x => x.SearchKeyword)
                                .And<SearchDocument>(x => x.Content),
                            Query = text.RemoveVietnameseSign(),
                            MinimumShouldMatch = MinimumShouldMatch.Percentage(100)
                        }
                    );
                }
                searchQuery &= new BoolQuery { Should = shouldQueries };
            }

            if (!string.IsNullOrWhiteSpace(query.FullTextSearch))
            {
                // FullTextSearch uses the same fields, boosts and prefix rule as ListTextSearch,
                // but as one required clause.
                searchQuery = searchQuery && new MultiMatchQuery
                {
                    Type = TextQueryType.BoolPrefix,
                    Fields = Infer.Field<SearchDocument>(x => x.Title, 5)
                        .And<SearchDocument>(x => x.Description, 3)
                        .And<SearchDocument>(x => x.SearchKeyword)
                        .And<SearchDocument>(x => x.Content),
                    Query = query.FullTextSearch.RemoveVietnameseSign(),
                    MinimumShouldMatch = MinimumShouldMatch.Percentage(100)
                };
            }

            // OwnerId is compared exactly, on the keyword subfield, against the Guid's string
            // form.
            if (query.OwnerId != null)
            {
                searchQuery = searchQuery && new TermQuery()
                {
                    Field = Infer.Field<SearchDocument>(x => x.OwnerId.Suffix("keyword")),
                    Value = query.OwnerId.Value.ToString()
                };
            }

            if (query.Types != null && query.Types.Any())
            {
                var shouldQueries = new List<QueryContainer>();
                foreach (var type in query.Types)
                {
                    shouldQueries.Add(new TermQuery()
                    {
                        Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix("Type").Suffix("keyword")),
                        Value = type
                    });
                }
                searchQuery &= new BoolQuery { Should = shouldQueries };
            }

            if (query.WorkflowState != null && query.WorkflowState.Any())
            {
                var shouldQueries = new List<QueryContainer>();
                foreach (var state in query.WorkflowState)
                {
                    shouldQueries.Add(new TermQuery()
                    {
                        Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix("WorkflowState").Suffix("keyword")),
                        Value = state
                    });
                }
                searchQuery &= new BoolQuery { Should = shouldQueries };
            }

            if (query.Labels != null && query.Labels.Any())
            {
                var shouldQueries = new List<QueryContainer>();
                foreach (var label in query.Labels)
                {
                    shouldQueries.Add(new TermQuery()
                    {
                        Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix("Labels").Suffix("keyword")),
                        Value = label
                    });
                }
                searchQuery &= new BoolQuery { Should = shouldQueries };
            }

            // Adds a second must_not on NodeTypeObj, this time with the NodeTypeEnum.File value
            // instead of the "File" literal. When IncludeFile is false, both exclusions apply.
            if (!query.IncludeFile)
            {
                searchQuery = searchQuery && new BoolQuery
                {
                    MustNot = new List<QueryContainer>
                {
                    new TermQuery()
                    {
                        Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix("NodeTypeObj").Suffix("keyword")),
                        Value = NodeTypeEnum.File
                    }
                }
                };
            }

            // IsSearchable is compared as the text from bool.ToString, which is "True" or "False",
            // against the keyword subfield.
            if (query.IsSearchable != null)
            {
                searchQuery = searchQuery && new MatchQuery()
                {
                    Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix("IsSearchable").Suffix("keyword")),
                    Query = query.IsSearchable.Value.ToString()
                };
            }

            if (query.MetaDataQueries != null && query.MetaDataQueries.Any())
            {
                // Passes 75 as the minimum-should-match for INCLUDE comparisons inside the
                // metadata filters. The list is known to be non-empty here, which
                // BuildMetadataFilterExpression requires because it reads element 0.
                searchQuery &= query.MetaDataQueries.BuildMetadataFilterExpression(75);
            }


            // Each date bound is inclusive and independent of the others. Supplying only a From
            // date gives an open-ended range.
            if (query.LastModifiedDateFrom != null)
            {
                searchQuery = searchQuery && new DateRangeQuery()
                {
                    Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix("LastModifiedOnDate")),
                    GreaterThanOrEqualTo = query.LastModifiedDateFrom.Value
                };
            }

            if (query.LastModifiedDateTo != null)
            {
                searchQuery = searchQuery && new DateRangeQuery()
                {
                    Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix("LastModifiedOnDate")),
                    LessThanOrEqualTo = query.LastModifiedDateTo.Value
                };
            }

            if (query.CreatedOnDateFrom != null)
            {
                searchQuery = searchQuery && new DateRangeQuery()
                {
                    Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix("CreatedOnDate")),
                    GreaterThanOrEqualTo = query.CreatedOnDateFrom.Value
                };
            }

            if (query.CreatedOnDateTo != null)
            {
                searchQuery = searchQuery && new DateRangeQuery()
                {
                    Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix("CreatedOnDate")),
                    LessThanOrEqualTo = query.CreatedOnDateTo.Value
                };
            }

            // Requires either PublishStartDate or PublishEndDate to be on or after the From date.
            // For example, with From at day 10, a document that starts on day 5 and ends on day 12
            // passes on its end date.
            if (query.PublishDateFrom != null)
            {
                var shouldQueries = new List<QueryContainer>();
                shouldQueries.Add(
                    new DateRangeQuery()
                    {
                        Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix("PublishStartDate")),
                        GreaterThanOrEqualTo = query.PublishDateFrom.Value
                    }
                );
                shouldQueries.Add(
                    new DateRangeQuery()
                    {
                        Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix("PublishEndDate")),
                        GreaterThanOrEqualTo = query.PublishDateFrom.Value
                    }
                );
                searchQuery &= new BoolQuery { Should = shouldQueries };
            }

            // Works the same way for the upper bound: the start or the end must be on or before
            // the To date. When both bounds are given, the two should groups are ANDed.
            if (query.PublishDateTo != null)
            {
                var shouldQueries = new List<QueryContainer>();
                shouldQueries.Add(
                    new DateRangeQuery()
                    {
                        Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix("PublishStartDate")),
                        LessThanOrEqualTo = query.PublishDateTo.Value
                    }
                );
                shouldQueries.Add(
                    new DateRangeQuery()
                    {
                        Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix("PublishEndDate")),
                        LessThanOrEqualTo = query.PublishDateTo.Value
                    }
                );
                searchQuery &= new BoolQuery { Should = shouldQueries };
            }

            return searchQuery;
        }

        /// <summary>
        /// Adds the FlatNodeQueryModel criteria on top of the base filters: the publish flag, the
        /// main category, the JSON Filter dictionary and the ACL users and roles.
        /// </summary>
        public static QueryContainer BuildSimpleQuery(Guid applicationId, FlatNodeQueryModel query)
        {
            QueryContainer searchQuery = BuildBaseSimpleQuery(applicationId, query);

            if (query.IsPublish != null)
            {
                // Uses a match query against lowercase "true" or "false", because bool.ToString
                // returns "True" or "False".
                searchQuery = searchQuery && new MatchQuery()
                {
                    Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix("IsPublish")),
                    Query = query.IsPublish.Value.ToString().ToLower()
                };
            }

            // ParentId filters on MainCategoryId. A null ParentId fails both checks and adds
            // nothing, while Guid.Empty skips this branch and takes the next one.
            if (query.ParentId != null && query.ParentId != Guid.Empty)
            {
                searchQuery = searchQuery && new TermQuery()
                {
                    Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix("MainCategoryId").Suffix("keyword")),
                    Value = query.ParentId.Value.ToString()
                };
            }

            if (query.ParentId == Guid.Empty)
            {
                searchQuery = searchQuery && new TermQuery()
                {
                    Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix("MainCategoryId").Suffix("keyword")),
                    Value = Guid.Empty
                };
            }

            if (!string.IsNullOrEmpty(query.Filter))
            {
                // Filter must be a JSON object with string values, for example
                // {"Authors.userId":"u1","AllCategoriesCode":"[\"c1\",\"c2\"]","Color":""}. Each
                // key is used as a field path under AdditionProperties. Malformed JSON makes
                // Newtonsoft throw, and the JSON literal null yields null, which adds nothing.
                var filterDict = JsonConvert.DeserializeObject<Dictionary<string, string>>(query.Filter);
                if (filterDict != null && filterDict.Any())
                {
                    foreach (var filter in filterDict)
                    {
                        if (!string.IsNullOrEmpty(filter.Value))
                        {
                            // The author id is compared exactly, on the keyword subfield.
                            if (filter.Key == "Authors.userId")
                            {
                                searchQuery = searchQuery && new TermQuery()
                                {
                                    Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix(filter.Key).Suffix("keyword")),
                                    Value = filter.Value
                                };
                            }
                            else if (filter.Key == "AllCategoriesCode")
                            {
                                // The value for AllCategoriesCode is itself a JSON array string. A
                                // document matches if its keyword field equals any of the listed
                                // codes.
                                searchQuery = searchQuery && new TermsQuery()
                                {
                                    Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix(filter.Key).Suffix("keyword")),
                                    Terms = JsonConvert.DeserializeObject<List<string>>(filter.Value)
                                };
                            }
                            else if (filter.Key == "IsGetPublishStartDate" && bool.TryParse(filter.Value, out var isGetPublishStartDate) && !isGetPublishStartDate)
                            {
                                // When IsGetPublishStartDate parses as false, only currently
                                // published documents are kept. Such a document has
                                // PublishStartDate at or before now, and either no PublishEndDate
                                // or one later than now. "Now" is DateTime.UtcNow, taken once when
                                // the query is built.
                                searchQuery &= new BoolQuery()
                                {
                                    Must = new List<QueryContainer>
                                    {
                                        new DateRangeQuery()
                                        {
                                            Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix("PublishStartDate")),
                                            LessThanOrEqualTo = DateTime.UtcNow
                                        }
                                    },
                                    Should = new List<QueryContainer>
                                    {
                                        new BoolQuery()
                                        {
                                            MustNot = new List<QueryContainer>
                                            {
                                                new ExistsQuery()
                                                {
                                                    Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix("PublishEndDate")),
                                                }
                                            }
                                        },
                                        new DateRangeQuery()
                                        {
                                            Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix("PublishEndDate")),
                                            GreaterThan = DateTime.UtcNow
                                        },
                                    },
                                    MinimumShouldMatch = 1
                                };
                            }
                            else if (filter.Key == "IsGetPublishStartDate" && bool.TryParse(filter.Value, out _))
                            {
                                // true: no publish date filter
                            }
                            else
                            {
                                // Any other key with a value becomes a match query that needs all
                                // of its tokens. This branch also receives IsGetPublishStartDate
                                // values that are not valid booleans.
                                searchQuery &= new MatchQuery()
                                {
                                    Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix(filter.Key)),
                                    Query = filter.Value,
                                    MinimumShouldMatch = MinimumShouldMatch.Percentage(100)
                                };
                            }
                        }
                        else
                        {
                            // An empty value asks for documents where the key has no value. The
                            // must-not-exists clause matches when the keyword field is missing
                            // from the document.
                            searchQuery &= new BoolQuery()
                            {
                                Should = new List<QueryContainer>
                                {
                                    new BoolQuery()
                                    {
                                        MustNot = new List<QueryContainer>
                                        {
                                            new ExistsQuery()
                                            {
                                                Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix(filter.Key).Suffix("keyword")),
                                            }
                                        }
                                    },
                                    new TermQuery()
                                    {
                                        Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix(filter.Key).Suffix("keyword")),
                                        Value = null
                                    }
                                }
                            };
                        }
                    }
                }
            }

            if (query.Roles != null || query.Users != null)
            {
                // Adds the ACL restriction built by AclFilterSearchHelper when either list is
                // non-null. The other list may still be null.
                searchQuery &= AclFilterSearchHelper.BuildUserRoleSearchQuery(query.Users, query.Roles, false);
            }

            return searchQuery;
        }

        /// <summary>
        /// Adds the NodeQueryModel criteria on top of the base filters: status, publish flag,
        /// parent, name and codes.
        /// </summary>
        public static QueryContainer BuildSimpleQuery(Guid applicationId, NodeQueryModel query)
        {
            QueryContainer searchQuery = BuildBaseSimpleQuery(applicationId, query);

            if (query.Status != null)
            {
                searchQuery = searchQuery && new TermQuery()
                {
                    // The Status enum is sent as its integer in string form, so a member with
                    // value 2 is matched as "2".
                    Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix("StatusObj")),
                    Value = ((int)query.Status).ToString()
                };
            }

            if (query.IsPublish != null)
            {
                // Here IsPublish is a term query with the bool value itself, unlike the Flat
                // overload's lowercase match query.
                searchQuery = searchQuery && new TermQuery()
                {
                    Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix("IsPublish")),
                    Value = query.IsPublish.Value
                };
            }

            // This overload filters on the ParentId field rather than MainCategoryId. Null and
            // Guid.Empty are handled the same way as in the Flat overload.
            if (query.ParentId != null && query.ParentId != Guid.Empty)
            {
                searchQuery = searchQuery && new TermQuery()
                {
                    Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix("ParentId").Suffix("keyword")),
                    Value = query.ParentId.Value.ToString()
                };
            }

            if (query.ParentId == Guid.Empty)
            {
                searchQuery = searchQuery && new TermQuery()
                {
                    Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix("ParentId").Suffix("keyword")),
                    Value = Guid.Empty
                };
            }

            if (!string.IsNullOrEmpty(query.Name))
            {
                // Name needs 90% of its tokens to match, and Elasticsearch rounds percentages
                // down. For a 3-token name, 2.7 rounds to 2, so 2 tokens must match.
                searchQuery = searchQuery && new MatchQuery()
                {
                    Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix("Name")),
                    Query = query.Name,
                    MinimumShouldMatch = MinimumShouldMatch.Percentage(90)
                };
            }

            if (query.Codes != null && query.Codes.Any())
            {
                // Codes becomes a terms query, so a document passes if its Code keyword equals any
                // one of the listed codes.
                searchQuery = searchQuery && new TermsQuery()
                {
                    Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix("Code").Suffix("keyword")),
                    Terms = query.Codes
                };
            }

            return searchQuery;
        }

        /// <summary>
        /// Folds the metadata filter queries from left to right. Each step wraps the result so far
        /// and the next query in a bool: must if the previous query's CombineOperators is "AND",
        /// otherwise should. For example, A(AND), B(OR), C gives should[must[A,B],C], and the last
        /// query's operator is never read. An empty list throws at index 0.
        /// </summary>
        public static QueryContainer BuildMetadataFilterExpression(this List<MetadataFilterQuery> queryMetaDataQueries, double queryMinimumShouldMatch)
        {
            var firstQuery = queryMetaDataQueries[0];

            var primaryQuery = firstQuery.BuildMetadataFilterQueryExpression(queryMinimumShouldMatch);

            if (queryMetaDataQueries.Count >= 2)
            {
                for (int i = 1; i < queryMetaDataQueries.Count; i++)
                {
                    var secondQuery = queryMetaDataQueries[i];
                    var secondQueryExp = secondQuery.BuildMetadataFilterQueryExpression(queryMinimumShouldMatch);
                    var qCombined = new List<QueryContainer> { primaryQuery, secondQueryExp };
                    if (firstQuery.CombineOperators == "AND")
                    {
                        primaryQuery = new BoolQuery { Must = qCombined };
                        firstQuery = secondQuery; // Keep track on previous QueryState
                    }

                    else
                    {
                        primaryQuery = new BoolQuery { Should = qCombined };
                        firstQuery = secondQuery; // Keep track on previous QueryState
                    }
                }
            }
            return primaryQuery;
        }

        /// <summary>
        /// Builds one filter query from its Filters, one object expression each. A
        /// LinkCombineOperators of exactly "AND" requires all of them, and any other value requires
        /// any one. A null query or empty Filters returns null, which the caller still places into
        /// its combined lists.
        /// </summary>
        public static QueryContainer BuildMetadataFilterQueryExpression(this MetadataFilterQuery metadataFilterQuery, double queryMinimumShouldMatch)
        {
            if (metadataFilterQuery == null || metadataFilterQuery.Filters == null || !metadataFilterQuery.Filters.Any())
            {
                return null;
            }

            var qs = new List<QueryContainer>();
            foreach (var item in metadataFilterQuery.Filters)
            {
                qs.Add(item.BuildMetadataFilterObjectExpression(queryMinimumShouldMatch));
            }

            if (metadataFilterQuery.LinkCombineOperators == "AND")
            {
                return new BoolQuery { Must = qs };
            }
            return new BoolQuery { Should = qs };
        }

        /// <summary>
        /// Builds the comparisons for one metadata field. Every Compare item uses the object's
        /// FieldName, and the items are joined through LinkCombineOperators the same way as one
        /// level up.
        /// </summary>
        public static QueryContainer BuildMetadataFilterObjectExpression(this MetadataFilterObject metadataFilterObject, double queryMinimumShouldMatch)
        {
            if (metadataFilterObject == null || metadataFilterObject.Compare == null || !metadataFilterObject.Compare.Any())
            {
                return null;
            }

            var qs = new List<QueryContainer>();
            foreach (var item in metadataFilterObject.Compare)
            {
                // The literal string "null" means the field must be absent from the document's
                // metadata.
                if (item.FieldValues == "null")
                {
                    qs.Add(new BoolQuery
                    {
                        MustNot = new List<QueryContainer>
                    {
                        new ExistsQuery()
                        {
                            Field = Infer.Field<SearchDocument>(x => x.Metadata.Suffix(metadataFilterObject.FieldName))
                        }
                    },
                    });
                    continue;
                }

                Field f = Infer.Field<SearchDocument>(x => x.Metadata.Suffix(metadataFilterObject.FieldName));
                // TEXT comparisons use the keyword subfield, so EQ is exact and range operators
                // compare strings character by character. For example, "10" sorts before "9".
                if (item.DataType == "TEXT")
                {
                    f = Infer.Field<SearchDocument>(x => x.Metadata.Suffix(metadataFilterObject.FieldName).Suffix("keyword"));
                }

                // The operator codes are case-sensitive. EQ is a term query, and LT, LE, GT and GE
                // are term-range queries that take the value as given.
                switch (item.FieldOperator)
                {
                    case "EQ":
                        qs.Add(new TermQuery { Field = f, Value = item.FieldValues });
                        break;
                    case "LT":
                        qs.Add(new TermRangeQuery { Field = f, LessThan = item.FieldValues });
                        break;
                    case "LE":
                        qs.Add(new TermRangeQuery { Field = f, LessThanOrEqualTo = item.FieldValues });
                        break;
                    case "GT":
                        qs.Add(new TermRangeQuery { Field = f, GreaterThan = item.FieldValues });
                        break;
                    case "GE":
                        qs.Add(new TermRangeQuery { Field = f, GreaterThanOrEqualTo = item.FieldValues });
                        break;
                    case "INCLUDE":
                        {
                            // INCLUDE runs a match query on the field without the keyword suffix,
                            // with the value wrapped in asterisks. Its minimum-should-match comes
                            // from the caller.
                            qs.Add(new MatchQuery() { Field = Infer.Field<SearchDocument>(x => x.Metadata.Suffix(metadataFilterObject.FieldName)), Query = $"*{item.FieldValues}*", MinimumShouldMatch = queryMinimumShouldMatch });
                            break;
                        }
                    default:
                        // Unknown operators add nothing. If no Compare item is recognized, the
                        // returned bool has an empty clause list.
                        break;
                }
            }

            if (metadataFilterObject.LinkCombineOperators == "AND")
            {
                return new BoolQuery { Must = qs };
            }
            return new BoolQuery { Should = qs };
        }
    }
}
