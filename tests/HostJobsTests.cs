/*
 * Runs the CMS jobs through a TestHost: categories, articles and article-category relations are
 * saved and deleted through host.Cms. The tests then check what the repositories return and which
 * pages the portal cache host was asked to refresh. Every check of the index or the cache first
 * awaits Program.WaitForJobsAsync, either directly or through CacheRequests. Cache requests are
 * compared after the application id is removed and the lines are sorted, which makes the
 * assertions independent of job order. The last test points the refresh calls at a port that
 * accepts connections but never answers, and only requires that they end within a minute.
 */
using Example;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.NewsMng.Business;
using GALREVAN.NewsMng.Business.Models;
using GALREVAN.NewsMng.Entities;
using GALREVAN.Portal.Common;
using GALREVAN.PortalMng.Business.Models;
using Mapster;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace GALREVAN.NewsMng.SearchBusiness.Tests
{
    // The jobs as the CMS runs them: store, interceptors, Hangfire background jobs.
    public class HostJobsTests
    {
        private static async Task<ArticleBaseModel> Indexed(TestHost host, ArticleBaseModel article)
        {
            // Looks the article up by its id through the repository's list query. SingleOrDefault
            // gives null once no entry matches and throws if the id matches more than one.
            var found = await host.Get<IArticleRepository>().ListAllAsync(host.App, new ArticleQueryModel { ListId = new List<Guid> { article.Id } });
            return found.SingleOrDefault();
        }

        private static async Task<List<string>> CacheRequests(TestHost host)
        {
            // Waits for queued jobs first, so that requests sent by those jobs are recorded before
            // the queue is read.
            await Program.WaitForJobsAsync();
            // Each recorded line ends with the X-ApplicationId header, so removing ' ' + host.App
            // turns 'GET /first?refresh=true <app id>' into 'GET /first?refresh=true'. Sorting
            // then makes the list independent of the order the jobs ran in.
            return host.PortalCache.Requests.Select(x => x.Replace(" " + host.App, "")).OrderBy(x => x).ToList();
        }

        private static ArticleCategoryRelationEntity Relation(ArticleBaseModel article, CategoryBaseModel category)
        {
            // Mapster copies the relation built by TestHost.Relation onto the entity type the CMS
            // stores. The article id is set afterwards because TestHost.Relation takes no article.
            var relation = TestHost.Relation(category, main: true).Adapt<ArticleCategoryRelationEntity>();
            relation.ArticleId = article.Id;
            // The related object's code carries the article's SeoUri. For the first article in the
            // relation test it is '/first', a page that test then expects to be refreshed.
            relation.RelatedObj.ObjectCode = article.SeoUri;
            return relation;
        }

        private static CategoryBaseModel CategoryWithPage(TestHost host, string code)
        {
            var category = host.Category(code);
            // The page address is set twice, as SeoUri and as a SeoUri metadata field, both
            // '/sport' for the code 'sport'. The refresh tests expect 'GET /sport?refresh=true'
            // for such a category.
            category.SeoUri = "/" + code;
            category.MetadataObjs = new List<MetadataObj> { new MetadataObj { FieldName = "SeoUri", FieldValues = category.SeoUri } };
            return category;
        }

        [Fact]
        public void EveryRegisteredServiceResolves()
        {
            using var host = new TestHost();
            // A fresh collection records only what RegisterNewsMngSearchComponents adds with
            // UseSearchEngine set to true, and the host's own container is then asked for each of
            // those service types.
            var registered = new ServiceCollection().RegisterNewsMngSearchComponents(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string> { ["UseSearchEngine"] = "true" }).Build());

            // Open generic definitions are skipped because GetServices needs a closed type, and
            // types outside GALREVAN namespaces are left out. Distinct checks a type registered
            // several times only once.
            foreach (var serviceType in registered.Select(x => x.ServiceType).Where(x => !x.IsGenericTypeDefinition && x.Namespace.StartsWith("GALREVAN")).Distinct())
            {
                Assert.NotEmpty(host.Services.GetServices(serviceType));
            }
            // Resolving some implementation is not enough here: the HTML-generating article
            // interceptor, which the last test calls directly, must be among the registered ones.
            Assert.Contains(host.Services.GetServices<IArticleAfterSavedInterceptor>(), x => x is NewsInterceptors.GenerateHtmlArticleAfterSavedInterceptor);
        }

        [Fact]
        public async Task SavedContentIsIndexedAndDeletedContentLeavesTheIndex()
        {
            using var host = new TestHost();
            var category = host.Category("news");
            var article = host.Article("Saved", TestHost.Relation(category));

            // The second argument is null here, where the publishing test passes the article's
            // earlier state.
            await host.Cms.SaveCategoryAsync(host.App, null, category);
            await host.Cms.SaveArticleAsync(host.App, null, article);
            await Program.WaitForJobsAsync();
            Assert.Equal(new[] { "news" }, (await Indexed(host, article)).GetRelatedCategories().Select(x => x.ObjectCode));
            Assert.Equal("news", Assert.Single(await host.Get<ICategoryRepository>().ListAllAsync(host.App, new CategoryQueryModel())).Code);

            await host.Cms.DeleteArticleAsync(host.App, article);
            await host.Cms.DeleteCategoryAsync(host.App, category);
            await Program.WaitForJobsAsync();
            Assert.Null(await Indexed(host, article));
            Assert.Equal(0, await host.Get<ICategoryRepository>().GetCountAsync(host.App, new CategoryQueryModel()));
            // Deleting the article must also remove its category relations, and this is checked in
            // the relation repository itself.
            Assert.Empty(await host.Get<IArticleCategoryRelationRepository>().GetByArticleAsync(host.App, article.Id));
        }

        [Fact]
        public async Task SavedAndDeletedRelationsReindexTheirArticlesAndRefreshTheirPages()
        {
            using var host = new TestHost();
            var sport = CategoryWithPage(host, "sport");
            var first = host.Article("First");
            first.SeoUri = "/first";
            var second = host.Article("Second");
            // Both articles are indexed before any relation exists. second never gets a relation
            // and must still have no categories after the relation is saved.
            await host.IndexAsync(first, second);
            var relation = Relation(first, sport);
            // The relation's ObjectCode, 'sport-highlight', differs from the category code. The
            // expected POST still carries categoryCode=sport, so that code cannot be taken from
            // this field.
            relation.ObjectCode = "sport-highlight";

            await host.Cms.SaveRelationsAsync(host.App, new List<ArticleCategoryRelationEntity> { relation });
            // Replace turns 'GET / ?refresh=true' into 'GET /?refresh=true', the root page. The
            // four expected requests are the root page, the article page, the category page and
            // the category's most-read view as a POST, listed in the sorted order CacheRequests
            // returns.
            Assert.Equal(new[] { "GET / ?refresh=true", "GET /first?refresh=true", "GET /sport?refresh=true", "POST /view/NewsCategoryMostRead?refresh=true&categoryCode=sport" }.Select(x => x.Replace(" ?", "?")), await CacheRequests(host));
            Assert.Equal(sport.Id, Assert.Single((await Indexed(host, first)).GetRelatedCategories()).ObjectId);
            Assert.Empty((await Indexed(host, second)).GetRelatedCategories());

            // The queue is cleared so the delete step's count covers only its own requests.
            host.PortalCache.Requests.Clear();
            await host.Cms.DeleteRelationsAsync(host.App, new List<ArticleCategoryRelationEntity> { relation });
            // Only the count is checked after the delete: four requests, the same number as for
            // the save.
            Assert.Equal(4, (await CacheRequests(host)).Count);
            Assert.Empty((await Indexed(host, first)).GetRelatedCategories());
        }

        [Fact]
        public async Task PublishingAnArticleRefreshesItsPages()
        {
            using var host = new TestHost();
            var sport = CategoryWithPage(host, "sport");
            var article = host.Article("Story", TestHost.Relation(sport));
            article.SeoUri = "/story";
            // Mapster makes a separate object, so setting IsPublish on edited leaves article, the
            // earlier state, unchanged.
            var edited = article.Adapt<ArticleBaseModel>();

            await host.Cms.SaveArticleAsync(host.App, article, edited);
            // Saving an unchanged copy must send no refresh requests.
            Assert.Empty(await CacheRequests(host));

            edited.IsPublish = false;
            // Unpublishing is the change here, and it refreshes the root page, the category page,
            // the article page and the category's most-read view.
            await host.Cms.SaveArticleAsync(host.App, article, edited);
            Assert.Equal(new[] { "GET /?refresh=true", "GET /sport?refresh=true", "GET /story?refresh=true", "POST /view/NewsCategoryMostRead?refresh=true&categoryCode=sport" }, await CacheRequests(host));
            Assert.False((await Indexed(host, article)).IsPublish);
        }

        [Fact]
        public async Task CacheRefreshGivesUpOnASilentCacheHost()
        {
            using var host = new TestHost();
            // The listener is started but never accepts, so the operating system completes TCP
            // connections into its backlog yet no HTTP reply is ever sent. Each request can
            // therefore end only when the client gives up.
            using var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            var settings = new PortalSetting { CacheHost = $"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}", CacheQueryParams = "?refresh=true" };

            // The three interceptor request methods run at the same time against the same silent
            // port.
            var requests = Task.WhenAll(
                host.Get<NewsInterceptors.GenerateHtmlArticleAfterSavedInterceptor>().ActionRequest("/story", host.App, settings),
                host.Get<NewsInterceptors.GenerateHtmlArticleRelationAfterSavedInterceptor>().ActionRequest("/sport", host.App, settings),
                host.Get<NewsInterceptors.GenerateHtmlArticleRelationAfterDeleteInterceptor>().ActionViewRequest("/view/NewsCategoryMostRead", host.App, settings, ""));
            // WhenAny returns whichever task finished first without throwing. The test therefore
            // passes when all three calls end within a minute, whether they complete or fault, and
            // Assert.Same fails if the one-minute delay wins.
            Assert.Same(requests, await Task.WhenAny(requests, Task.Delay(TimeSpan.FromMinutes(1))));
        }
    }
}
