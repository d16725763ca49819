/*
 * Exercises the article and category indexers against the search node each TestHost starts, and
 * checks the results through repository counts and the host's captured error log. Tests save
 * content in the store with the host helpers and index it by page, by query, by whole application
 * or one item at a time, then compare counts per application. The last two tests set single-item
 * calls, which log a failure and carry on, against bulk calls, which throw; the bulk case uses a
 * search service whose every call returns a faulted task.
 */
using GALREVAN.FileManagementService.Business;
using GALREVAN.NewsMng.Business;
using GALREVAN.NewsMng.Business.Models;
using GALREVAN.SearchService.Business;
using GALREVAN.SearchService.Entities;
using Microsoft.Extensions.Logging;
using Xunit;

namespace GALREVAN.NewsMng.SearchBusiness.Tests
{
    public class IndexingTests
    {
        /// <summary>
        /// Counts come from the index: ApplicationIndexIsClearedForOneTypeOnly counts an article
        /// that was only indexed and never saved to the store.
        /// </summary>
        private static Task<int> IndexedArticles(TestHost host, Guid app) => host.Get<IArticleRepository>().GetCountAsync(app, new ArticleQueryModel());

        private static Task<int> IndexedCategories(TestHost host, Guid app) => host.Get<ICategoryRepository>().GetCountAsync(app, new CategoryQueryModel());

        [Fact]
        public async Task ApplicationIndexIsRebuiltPageByPage()
        {
            using var host = new TestHost();
            for (var i = 0; i < 130; i++)
            {
                // Even i gets news-article and odd i gets newspaper-article, so there are 65 of
                // each.
                host.Article($"Story {i}").Type = i % 2 == 0 ? "news-article" : "newspaper-article";
            }
            host.Article("Not an article type").Type = "video";
            foreach (var type in new[] { "news-category", "highlight-category", "events", "newspaper-category", "NewspaperPublicationsCategory", "tag" })
            {
                host.Category(type).Type = type;
            }
            var articles = host.Get<IContentBaseIndexer<ArticleBaseModel, ArticleQueryModel>>();
            var categories = host.Get<IContentBaseIndexer<CategoryBaseModel, CategoryQueryModel>>();

            // The test expects page 2 at 50 per page to index exactly 50 articles.
            await articles.IndexByPagination(host.App, 2, 50, "");
            Assert.Equal(50, await IndexedArticles(host, host.App));
            await articles.IndexByQuery(host.App, new ArticleQueryModel { Types = new List<string> { "video" } });
            Assert.Equal(51, await IndexedArticles(host, host.App));
            // Re-indexing the whole application leaves 131 documents, the 130 stories plus the
            // video, not 182 (50 + 1 + 131), so a document indexed again replaces its earlier
            // copy.
            await articles.IndexByApplication(host.App);
            // Six categories were stored, one per type, yet the test expects only five in the
            // index.
            await categories.IndexByApplication(host.App);

            Assert.Equal(131, await IndexedArticles(host, host.App));
            Assert.Equal(5, await IndexedCategories(host, host.App));
            Assert.Empty(host.Errors);
        }

        [Fact]
        public async Task ApplicationIndexIsClearedForOneTypeOnly()
        {
            using var host = new TestHost();
            var other = Guid.NewGuid();
            await host.IndexAsync(host.Article("Mine"), host.Article("Mine too"));
            var otherArticle = new ArticleBaseModel { Id = Guid.NewGuid(), ApplicationId = other, Title = "Theirs" };
            // This article exists only in the index, under a second application.
            await host.Get<IArticleIndexer>().IndexList(other, new[] { otherArticle });
            await host.Get<IContentBaseIndexer<CategoryBaseModel, CategoryQueryModel>>().Index(host.App, host.Category("news"));

            // Only the articles of host.App should go; the category in the same application and
            // the other application's article must stay.
            await host.Get<IContentBaseIndexer<ArticleBaseModel, ArticleQueryModel>>().DeleteAllByApplication(host.App);

            Assert.Equal(0, await IndexedArticles(host, host.App));
            Assert.Equal(1, await IndexedCategories(host, host.App));
            Assert.Equal(1, await host.Get<IArticleRepository>().GetCountAsync(other, new ArticleQueryModel()));
        }

        [Fact]
        public async Task GetterServicesFindTheModelBehindADocument()
        {
            using var host = new TestHost();
            var article = host.Article("Found");
            var category = host.Category("news");
            var articles = host.Get<ISearchObjectGetterService<ArticleBaseModel>>();
            var categories = host.Get<ISearchObjectGetterService<CategoryBaseModel>>();

            // Neither object was indexed, and Assert.Same requires the very instance the host
            // saved.
            Assert.Same(article, await articles.FindSearchObjectAsync(host.App.ToString(), article.Id.ToString()));
            Assert.Same(category, await categories.FindSearchObjectAsync(host.App.ToString(), category.Id.ToString()));
            // A malformed id or a malformed application id yields null rather than an exception.
            Assert.Null(await articles.FindSearchObjectAsync(host.App.ToString(), "not-a-guid"));
            Assert.Null(await categories.FindSearchObjectAsync("not-a-guid", category.Id.ToString()));
        }

        [Fact]
        public async Task IndexerLogsWhatElasticsearchRefuses()
        {
            // The client points at a different URL than the node this host starts. Each of the two
            // calls below is expected to return normally and log one error.
            using var unreachable = new TestHost(elasticsearchUrl: "http://127.0.0.1:1/");
            var indexer = unreachable.Get<IContentBaseIndexer<ArticleBaseModel, ArticleQueryModel>>();
            await indexer.Index(unreachable.App, unreachable.Article("Lost"));
            await indexer.DeleteIndexed(unreachable.App, Guid.NewGuid());
            Assert.Equal(2, unreachable.Errors.Count);

            using var host = new TestHost();
            await host.Get<IContentBaseIndexer<ArticleBaseModel, ArticleQueryModel>>().Index(host.App, host.Article("Kept"));
            // Deleting an id that was never indexed logs one error but does not throw, and it
            // leaves the indexed article in place.
            await host.Get<IContentBaseIndexer<ArticleBaseModel, ArticleQueryModel>>().DeleteIndexed(host.App, Guid.NewGuid());
            Assert.Single(host.Errors);
            Assert.Equal(1, await IndexedArticles(host, host.App));
        }

        [Fact]
        public async Task BulkIndexFailureFailsTheJob()
        {
            using var host = new TestHost();
            var article = host.Article("Story");
            // Built by hand so that the failing search service takes the place of the registered
            // one; the repository and logger still come from the host.
            var indexer = new ArticleIndexer(new FailingSearchService(), host.Get<IContentBaseRepository<ArticleBaseModel, ArticleQueryModel>>(), host.Get<ILogger<ArticleIndexer>>());

            // Unlike the single-item calls above, list indexing and application-wide indexing let
            // the search service's exception reach the caller.
            await Assert.ThrowsAsync<HttpRequestException>(() => indexer.IndexList(host.App, new[] { article }));
            await Assert.ThrowsAsync<HttpRequestException>(() => indexer.IndexByApplication(host.App));
        }

        // A search service whose node drops every request.
        private sealed class FailingSearchService : ISearchObjectService<ArticleBaseModel>
        {
            /// <summary>
            /// Returns an already faulted task instead of throwing, so the exception reaches the
            /// indexer when it awaits the call.
            /// </summary>
            private static Task<T> Down<T>() => Task.FromException<T>(new HttpRequestException("search service down"));
            public Task<SearchDocumentResponseModel> IndexAsync(Guid applicationId, ArticleBaseModel item) => Down<SearchDocumentResponseModel>();
            public Task<IEnumerable<SearchDocumentResponseModel>> IndexAsync(Guid applicationId, IEnumerable<ArticleBaseModel> items) => Down<IEnumerable<SearchDocumentResponseModel>>();
            public Task<string> DeleteAsync(Guid applicationId, Guid id) => Down<string>();
            public Task<long?> DeleteAllAsync(string applicationId) => Down<long?>();
        }
    }
}
