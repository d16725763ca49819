/*
 * Checks that article and category repositories answer queries from the search index, one filter
 * at a time, along with sorting, paging, the switches that send a query to the store instead, and
 * the ACL query parts. Each test saves content through TestHost, indexes it, then compares the
 * titles or codes a repository returns against an expected set. Some tests also write to or search
 * the index named news directly with a NEST ElasticClient, either to add a document the indexer
 * would not produce or to run one query part on its own.
 */
using GALREVAN.Framework.Entities;
using GALREVAN.Framework.Entities.Enums;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Framework.ElasticSearch;
using GALREVAN.Framework.Models;
using GALREVAN.Metadata.Models.Query;
using GALREVAN.NewsMng.Business;
using GALREVAN.NewsMng.Business.Models;
using GALREVAN.Portal.Common;
using GALREVAN.SearchService.Common.Helper;
using GALREVAN.SearchService.Entities;
using Microsoft.Extensions.DependencyInjection;
using Nest;
using Xunit;

namespace GALREVAN.NewsMng.SearchBusiness.Tests
{
    public class QueryTests
    {
        /// <summary>
        /// Sorts the returned titles so a case compares the set of matches and not their order.
        /// </summary>
        private static async Task<List<string>> Titles(IArticleRepository repository, Guid app, ArticleQueryModel query)
        {
            return (await repository.ListAllAsync(app, query)).Select(x => x.Title).OrderBy(x => x).ToList();
        }

        [Fact]
        public async Task ArticleRepositoriesAnswerFromTheIndex()
        {
            using var host = new TestHost();
            var articles = Enumerable.Range(1, 3).Select(i => host.Article($"Story {i}")).ToList();
            // Only two of the three articles are published.
            articles[2].IsPublish = false;
            await host.IndexAsync(articles.ToArray());
            // Changed after indexing, so the index still holds Story 1 while the saved object now
            // carries the new title.
            articles[0].Title = "Changed in the store only";
            var repositories = new IArticleRepository[]
            {
                host.Get<IArticleRepository>(),
                ActivatorUtilities.CreateInstance<EsArticleRepository>(host.Services),
                ActivatorUtilities.CreateInstance<EsDirectMappingArticleRepository>(host.Services)
            };

            foreach (var repository in repositories)
            {
                // Ascending creation time orders the published articles Story 1, Story 2. At one
                // per page, page 2 holds Story 2, which gives 2 records on 2 pages with one item.
                var query = new ArticleQueryModel { IsPublish = true, PageSize = 1, CurrentPage = 2, Sort = "+CreatedOnDate" };
                var page = await repository.GetAllAsync(host.App, query);
                Assert.Equal((2, 2, 1), (page.TotalRecords, page.TotalPages, page.Content.Count));
                Assert.Equal(articles[1].Id, page.Content[0].Id);
                Assert.Equal(2, await repository.GetCountAsync(host.App, new ArticleQueryModel { IsPublish = true }));
                Assert.Equal(2, (await repository.ListAllAsync(host.App, new ArticleQueryModel { IsPublish = true })).Count());
            }
            // The registered repository returns the title as indexed, while EsArticleRepository
            // returns the later change, so it hands back the saved models for its matches.
            Assert.Contains("Story 1", await Titles(repositories[0], host.App, new ArticleQueryModel()));
            Assert.Contains("Changed in the store only", await Titles(repositories[1], host.App, new ArticleQueryModel()));
        }

        [Fact]
        public async Task EachArticleFilterFindsItsDocumentsOnly()
        {
            using var host = new TestHost();
            var sport = host.Category("sport");
            var author = Guid.NewGuid();
            var now = DateTime.UtcNow;
            // autumn is the only article related to sport. It has an author, the hot label and a
            // role ACL entry, was created ten days ago, and is published from yesterday with no
            // end.
            var autumn = host.Article("Hà Nội đón mùa thu", TestHost.Relation(sport));
            autumn.MainCategoryId = sport.Id;
            autumn.Authors = new List<Author> { new Author { UserId = author, AuthorName = "Lan" } };
            autumn.LabelsObjs = new List<RelatedObj> { new RelatedObj { ObjectCode = "hot" } };
            autumn.CreatedOnDate = now.AddDays(-10);
            autumn.PublishStartDate = now.AddDays(-1);
            autumn.ACLObject = new ACLObject { ACLItems = new List<ACLItem> { new ACLItem { ObjectId = "r1", ObjectCode = "editor", ObjectType = ObjectType.Role } } };
            // election has main category Guid.Empty, is draft and approved, and has a source and
            // the newspaper-article type. It was modified now, is published in a window from five
            // to four days ago, and has a user ACL entry.
            var election = host.Article("Election results");
            election.MainCategoryId = Guid.Empty;
            election.WorkflowState = "draft";
            election.WorkflowStatus = "approved";
            election.Source = "Reuters";
            election.Type = "newspaper-article";
            election.LastModifiedOnDate = now;
            election.PublishStartDate = now.AddDays(-5);
            election.PublishEndDate = now.AddDays(-4);
            election.ACLObject = new ACLObject { ACLItems = new List<ACLItem> { new ACLItem { ObjectId = "u1", ObjectCode = "lan", ObjectType = ObjectType.User } } };
            var hidden = host.Article("Hidden draft");
            hidden.IsPublish = false;
            // Saved to the store but not indexed through IndexAsync; it reaches the index only
            // below, as a document marked as a file.
            var file = host.Article("Attached file");
            await host.IndexAsync(autumn, election, hidden);
            // The same converter the indexer uses builds the document. Setting NodeTypeObj to File
            // and writing it straight into the news index gives a document that only IncludeFile
            // brings back.
            var fileDocument = await host.Get<GALREVAN.SearchService.Business.ISearchDocumentConverter<ArticleBaseModel>>().ConvertToDocument(file);
            fileDocument.AdditionProperties["NodeTypeObj"] = "File";
            await new ElasticClient(new ConnectionSettings(new Uri(host.Elasticsearch.Url))).IndexAsync(fileDocument, i => i.Index("news").Id(fileDocument.Id));
            var repository = host.Get<IArticleRepository>();
            // The full-text cases expect a match without diacritics, on a partial last word, and
            // with the words reversed. ListTextSearch returns election alone because matching any
            // one term is enough and no title contains autumn. A Filter is a JSON object whose
            // values are strings; for AllCategoriesCode that string holds a JSON array, and one
            // matching code is enough. Source set to an empty string keeps only the articles with
            // no source, and since hidden shows up there, IsPublish is not filtered unless asked.
            var cases = new (ArticleQueryModel Query, string[] Titles)[]
            {
                (new ArticleQueryModel { FullTextSearch = "ha noi" }, new[] { autumn.Title }),
                (new ArticleQueryModel { FullTextSearch = "Hà Nội đón mù" }, new[] { autumn.Title }),
                (new ArticleQueryModel { FullTextSearch = "results elect" }, new[] { election.Title }),
                (new ArticleQueryModel { ListTextSearch = new List<string> { "election", "autumn" } }, new[] { election.Title }),
                (new ArticleQueryModel { ParentId = sport.Id }, new[] { autumn.Title }),
                (new ArticleQueryModel { ParentId = Guid.Empty }, new[] { election.Title }),
                (new ArticleQueryModel { Filter = $"{{\"Authors.userId\":\"{author}\"}}" }, new[] { autumn.Title }),
                (new ArticleQueryModel { Filter = "{\"AllCategoriesCode\":\"[\\\"sport\\\",\\\"news\\\"]\"}" }, new[] { autumn.Title }),
                (new ArticleQueryModel { Filter = "{\"IsGetPublishStartDate\":\"false\"}" }, new[] { autumn.Title }),
                (new ArticleQueryModel { Filter = "{\"IsGetPublishStartDate\":\"true\"}" }, new[] { autumn.Title, election.Title, hidden.Title }),
                (new ArticleQueryModel { IncludeFile = true }, new[] { autumn.Title, election.Title, hidden.Title, file.Title }),
                (new ArticleQueryModel { Filter = "{\"WorkflowStatus\":\"approved\"}" }, new[] { election.Title }),
                (new ArticleQueryModel { Filter = "{\"Source\":\"\"}" }, new[] { autumn.Title, hidden.Title }),
                (new ArticleQueryModel { IsPublish = false }, new[] { hidden.Title }),
                (new ArticleQueryModel { Types = new List<string> { "newspaper-article" } }, new[] { election.Title }),
                (new ArticleQueryModel { Labels = new List<string> { "hot" } }, new[] { autumn.Title }),
                (new ArticleQueryModel { WorkflowState = new List<string> { "draft" } }, new[] { election.Title }),
                (new ArticleQueryModel { CreatedOnDateTo = now.AddDays(-5) }, new[] { autumn.Title }),
                (new ArticleQueryModel { CreatedOnDateFrom = now.AddDays(-5) }, new[] { election.Title, hidden.Title }),
                (new ArticleQueryModel { LastModifiedDateFrom = now.AddMinutes(-1), LastModifiedDateTo = now.AddMinutes(1) }, new[] { election.Title }),
                (new ArticleQueryModel { PublishDateFrom = now.AddDays(-3) }, new[] { autumn.Title }),
                (new ArticleQueryModel { PublishDateTo = now.AddDays(-4) }, new[] { election.Title }),
                (new ArticleQueryModel { Roles = new[] { "editor" } }, new[] { autumn.Title }),
                (new ArticleQueryModel { Users = new[] { "u1" } }, new[] { election.Title }),
                (new ArticleQueryModel { ListId = new List<Guid> { hidden.Id, election.Id } }, new[] { election.Title, hidden.Title })
            };

            // Date traces against now: CreatedOnDateTo now-5d keeps only autumn (created now-10d),
            // and From now-5d keeps the two created now. PublishDateFrom now-3d keeps autumn
            // (start now-1d), and PublishDateTo now-4d keeps election (window now-5d to now-4d).
            // IsGetPublishStartDate false keeps only autumn, the one article with a start date and
            // a window that has not ended. Roles matches the role code editor, and Users matches
            // the user id u1.
            foreach (var (query, titles) in cases)
            {
                // The failure message is the position of the failing case in the array.
                Assert.True(titles.OrderBy(x => x).SequenceEqual(await Titles(repository, host.App, query)), Array.IndexOf(cases, (query, titles)).ToString());
            }
        }

        [Fact]
        public async Task ArticlesAreSortedAndPaged()
        {
            using var host = new TestHost();
            var articles = Enumerable.Range(1, 5).Select(i => host.Article($"Story {i}")).ToList();
            // Page views run from 10 down to 6 from Story 1 to Story 5, the reverse of creation
            // order.
            articles.ForEach(x => x.PageViews = 10 - articles.IndexOf(x));
            await host.IndexAsync(articles.ToArray());
            var repository = host.Get<IArticleRepository>();

            // Newest first gives Story 5, 4 | 3, 2 | 1, so page 2 is Story 3, Story 2, and 5
            // records at 2 per page make 3 pages.
            var page = await repository.GetAllAsync(host.App, new ArticleQueryModel { Sort = "-CreatedOnDate", PageSize = 2, CurrentPage = 2 });
            // Ascending views, 6 up to 10, put Story 5 first.
            var byViews = await repository.ListAllAsync(host.App, new ArticleQueryModel { Sort = "+PageViews" });

            Assert.Equal((5, 3), (page.TotalRecords, page.TotalPages));
            Assert.Equal(new[] { "Story 3", "Story 2" }, page.Content.Select(x => x.Title));
            Assert.Equal(new[] { "Story 5", "Story 4", "Story 3", "Story 2", "Story 1" }, byViews.Select(x => x.Title));
        }

        [Theory]
        [InlineData(false, true, null)]
        [InlineData(true, false, null)]
        [InlineData(true, true, false)]
        public async Task QueriesFallBackToTheStore(bool useSearchEngine, bool withElasticsearch, bool? queryUsesSearchEngine)
        {
            // An empty string uses the node the host starts, and null leaves ElasticSearch:Url
            // without a value. The three rows turn the engine off in configuration, drop the URL,
            // or turn it off for the query alone.
            using var host = new TestHost(useSearchEngine, withElasticsearch ? "" : null);
            // Nothing is indexed in this test, so a result can only come from the store.
            host.Article("Only in the store");
            host.Category("only-in-the-store");

            var articles = await host.Get<IArticleRepository>().ListAllAsync(host.App, new ArticleQueryModel { UseSearchEngine = queryUsesSearchEngine });
            var articleCount = await host.Get<IArticleRepository>().GetCountAsync(host.App, new ArticleQueryModel { UseSearchEngine = queryUsesSearchEngine });
            var categories = await host.Get<ICategoryRepository>().GetAllAsync(host.App, new CategoryQueryModel { UseSearchEngine = queryUsesSearchEngine });
            var categoryCount = await host.Get<ICategoryRepository>().GetCountAsync(host.App, new CategoryQueryModel { UseSearchEngine = queryUsesSearchEngine });

            Assert.Equal("Only in the store", Assert.Single(articles).Title);
            Assert.Equal("only-in-the-store", Assert.Single(categories.Content).Code);
            Assert.Equal((1, 1), (articleCount, categoryCount));
        }

        [Fact]
        public async Task EachCategoryFilterFindsItsDocumentsOnly()
        {
            using var host = new TestHost();
            var news = host.Category("news");
            // world sits under news, so ParentId news.Id finds it. The two roots have a null
            // ParentId, and the Guid.Empty case matches them.
            var world = host.Category("world", news);
            world.Name = "World Politics";
            world.StatusObj = StatusEnum.Inactive;
            // Region EQ asia is compared as text. Rank GE 5 carries no data type and still matches
            // the stored 7.
            world.MetadataObjs = new List<MetadataObj> { new MetadataObj { FieldName = "Region", FieldValues = "asia" }, new MetadataObj { FieldName = "Rank", FieldValues = "7" } };
            var hidden = host.Category("hidden");
            hidden.IsPublish = false;
            var indexer = host.Get<IContentBaseIndexer<CategoryBaseModel, CategoryQueryModel>>();
            await indexer.IndexList(host.App, new[] { news, world, hidden });
            var directory = host.Get<ICategoryRepository>();
            // The registered category repository and EsCategoryRepository must give the same
            // answers.
            var repositories = new[] { directory, ActivatorUtilities.CreateInstance<EsCategoryRepository>(host.Services) };
            var metadata = new List<MetadataFilterQuery> { new MetadataFilterQuery { Filters = new List<MetadataFilterObject> { new MetadataFilterObject { FieldName = "Region", Compare = new List<MetadataCompare> { new MetadataCompare { FieldOperator = "EQ", FieldValues = "asia", DataType = "TEXT" } } } } } };
            var rank = new List<MetadataFilterQuery> { new MetadataFilterQuery { Filters = new List<MetadataFilterObject> { new MetadataFilterObject { FieldName = "Rank", Compare = new List<MetadataCompare> { new MetadataCompare { FieldOperator = "GE", FieldValues = "5" } } } } } };
            // Name matches regardless of case, and Codes takes any number of codes. Inactive and
            // unpublished categories come back unless Status or IsPublish says otherwise, as the
            // count of 3 for an empty query confirms.
            var cases = new (CategoryQueryModel Query, string[] Codes)[]
            {
                (new CategoryQueryModel { Name = "world politics" }, new[] { "world" }),
                (new CategoryQueryModel { Codes = new List<string> { "hidden" } }, new[] { "hidden" }),
                (new CategoryQueryModel { ParentId = news.Id }, new[] { "world" }),
                (new CategoryQueryModel { ParentId = Guid.Empty }, new[] { "hidden", "news" }),
                (new CategoryQueryModel { Status = StatusEnum.Inactive }, new[] { "world" }),
                (new CategoryQueryModel { IsPublish = true }, new[] { "news", "world" }),
                (new CategoryQueryModel { IsPublish = false }, new[] { "hidden" }),
                (new CategoryQueryModel { Codes = new List<string> { "news", "hidden" } }, new[] { "hidden", "news" }),
                (new CategoryQueryModel { MetaDataQueries = metadata }, new[] { "world" }),
                (new CategoryQueryModel { MetaDataQueries = rank }, new[] { "world" })
            };

            foreach (var repository in repositories)
            {
                foreach (var (query, codes) in cases)
                {
                    // The expected codes are already in alphabetical order, to match the sorted
                    // result.
                    Assert.Equal(codes, (await repository.ListAllAsync(host.App, query)).Select(x => x.Code).OrderBy(x => x));
                }
                Assert.Equal(3, await repository.GetCountAsync(host.App, new CategoryQueryModel()));
            }
        }

        [Fact]
        public async Task AclQueryPartsFindTheirRolesUsersAndOwners()
        {
            using var host = new TestHost();
            var editor = host.Article("For editors");
            editor.ACLObject = new ACLObject { ACLItems = new List<ACLItem> { new ACLItem { ObjectId = "r1", ObjectCode = "editor", ObjectType = ObjectType.Role } } };
            // RelatedRoleCode holds a comma-separated list; the related-roles parts below find
            // reviewer in it, and also a leading fragment of that word.
            editor.RelatedRoleCode = "editor,reviewer";
            var user = host.Article("For one user");
            user.ACLObject = new ACLObject { ACLItems = new List<ACLItem> { new ACLItem { ObjectId = "u1", ObjectCode = "lan", ObjectType = ObjectType.User } } };
            var owned = host.Article("Owned");
            // Owned has no ACL object, only a creator id.
            owned.CreatedByUserId = Guid.NewGuid();
            var open = host.Article("Open to all");
            // An empty ACL list, as opposed to no ACL object at all.
            open.ACLObject = new ACLObject { ACLItems = new List<ACLItem>() };
            await host.IndexAsync(editor, user, owned, open);
            var client = new ElasticClient(new ConnectionSettings(new Uri(host.Elasticsearch.Url)));

            // Runs one query part on its own against the news index and returns the matched titles
            // sorted.
            async Task<string[]> Search(QueryContainer query) =>
                (await client.SearchAsync<SearchDocumentResponseModel>(s => s.Index("news").Query(_ => query))).Documents.Select(x => x.Title).OrderBy(x => x).ToArray();

            // The second argument matches role entries, here by code and in the next call by id;
            // the first argument matches user entries by code.
            Assert.Equal(new[] { "For editors" }, await Search(AclFilterSearchHelper.BuildUserRoleSearchQuery(null, new[] { "editor" }, false)));
            Assert.Equal(new[] { "For editors", "For one user" }, await Search(AclFilterSearchHelper.BuildUserRoleSearchQuery(new[] { "lan" }, new[] { "r1" }, false)));
            // Swapping the two lists finds nothing, so each list is checked only against entries
            // of its own type.
            Assert.Empty(await Search(AclFilterSearchHelper.BuildUserRoleSearchQuery(new[] { "editor", "r1" }, new[] { "lan", "u1" }, false)));
            // The true flag lets in the article with an empty ACL list, while Owned, which has no
            // ACL object, stays out.
            Assert.Equal(new[] { "Open to all" }, await Search(AclFilterSearchHelper.BuildUserRoleSearchQuery(new[] { "nobody" }, null, true)));
            // The role-and-owner parts come back as a collection, so they are wrapped as Should
            // clauses. reviewer finds the related role, and the creator id finds Owned.
            Assert.Equal(new[] { "For editors", "Owned" }, await Search(new BoolQuery { Should = AclFilterSearchHelper.BuildRoleOwnerSearchQuery(new[] { "reviewer" }, new[] { owned.CreatedByUserId.ToString() }) }));
            Assert.Equal(new[] { "For editors" }, await Search(new BoolQuery { Should = AclFilterSearchHelper.BuildRelatedRolesSearchQuery(new[] { "review" }) }));
            Assert.Empty(await Search(new BoolQuery { Should = AclFilterSearchHelper.BuildRelatedRolesSearchQuery(new[] { "admin" }) }));
        }
    }
}
