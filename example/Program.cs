// The host's part: what the CMS does around the search module, as a short console program.
using Elasticsearch.StandIn;
using GALREVAN.FileManagementService.Business;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Business.Interceptors;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Framework.Models;
using GALREVAN.NewsMng.Business;
using GALREVAN.NewsMng.Business.Interceptors;
using GALREVAN.NewsMng.Business.Models;
using GALREVAN.NewsMng.Business.Models.ArticleObjectRelations;
using GALREVAN.NewsMng.Entities;
using GALREVAN.NewsMng.SearchBusiness;
using GALREVAN.NodeMng.Business;
using GALREVAN.Portal.Common;
using GALREVAN.PortalMng.Business;
using GALREVAN.UrlMng.Business;
using Hangfire;
using Mapster;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using PortalCache.StandIn;

namespace Example
{
    /// <summary>
    /// Builds the host, seeds two categories and two articles through Cms, and prints what the
    /// search index holds after each step. Each step waits for Hangfire to go quiet before it
    /// reads.
    /// </summary>
    public static class Program
    {
        public static IHost BuildHost(IConfiguration configuration)
        {
            var builder = new HostApplicationBuilder(new HostApplicationBuilderSettings { DisableDefaults = true });
            builder.Configuration.AddConfiguration(configuration);
            var services = builder.Services;
            services.AddLogging();
            // The node, flat node, relation, URL and portal setting services are singletons, so
            // Cms can resolve them from the root provider. The repositories, cache, factories and
            // article service below are scoped and must be resolved inside a scope, as Print and
            // Cms.Intercept do.
            services.AddSingleton<INodeService, NodeService>();
            services.AddSingleton<IFlatNodeService, FlatNodeService>();
            services.AddSingleton<IArticleCategoryRelationRepository, ArticleCategoryRelationRepository>();
            services.AddSingleton<IUrlMngService, UrlMngService>();
            services.AddSingleton<IPortalSettingService, PortalSettingService>();
            services.AddScoped<INodeRepository, NodeRepository>();
            services.AddScoped<ICacheService, CacheService>();
            services.AddScoped<IWorkContentService, WorkContentService>();
            services.AddScoped<IArticleModelFactory, ArticleModelFactory>();
            services.AddScoped<ICategoryModelFactory, CategoryModelFactory>();
            services.AddScoped<IContentBaseRepository<ArticleBaseModel, ArticleQueryModel>, ArticleRepository>();
            services.AddScoped<IContentBaseRepository<CategoryBaseModel, CategoryQueryModel>, CategoryRepository>();
            services.AddScoped<IArticleService, ArticleService>();
            services.RegisterNewsMngSearchComponents(builder.Configuration);
            // Hangfire keeps its jobs in memory only, so they are lost when the process ends. The
            // server registered next is a hosted service and starts processing jobs only after
            // host.StartAsync.
            services.AddHangfire(x => x.UseInMemoryStorage());
            services.AddHangfireServer();
            return builder.Build();
        }

        // Waits until Hangfire has had no job waiting or running for two looks in a row.
        public static async Task WaitForJobsAsync()
        {
            // This reads the static JobStorage.Current. Main calls it only after the host, and
            // with it the Hangfire server, has started.
            var monitor = JobStorage.Current.GetMonitoringApi();
            // The loop polls every 50 ms for at most 300 rounds, about 15 seconds, and then
            // returns without error even if jobs remain. For example, the looks busy, empty, empty
            // stop it after three rounds.
            for (int i = 0, idle = 0; i < 300 && idle < 2; i++)
            {
                await Task.Delay(50);
                // Only the queue named default and the processing count are checked. Scheduled
                // jobs and jobs in other queues do not reset the idle count.
                idle = monitor.EnqueuedCount("default") + monitor.ProcessingCount() > 0 ? 0 : idle + 1;
            }
        }

        public static async Task Main()
        {
            // AddJsonFile is not marked optional here, so Build throws if appsettings.json is
            // missing from the output folder.
            var configuration = new ConfigurationBuilder().AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json")).Build();
            using var elasticsearch = new ElasticsearchNode(configuration["ElasticSearch:Url"]);
            using var portalCache = new PortalCacheHost(configuration["PortalSetting:CacheHost"]);
            using var host = BuildHost(configuration);
            await host.StartAsync();
            var cms = new Cms(host.Services);
            // Every save and read below uses this one application id, new on each run.
            var app = Guid.NewGuid();

            // Sport is a child of News through ParentId. The loop below fills the path, code, name
            // and URL fields of both categories by hand.
            var news = new CategoryBaseModel { Id = Guid.NewGuid(), Code = "news", Name = "News", Type = "news-category", IsPublish = true, IsActive = true, Order = 1 };
            var sport = new CategoryBaseModel { Id = Guid.NewGuid(), Code = "sport", Name = "Sport", Type = "news-category", IsPublish = true, IsActive = true, Order = 2, ParentId = news.Id };
            // CompletePath chains ancestor ids with '/', root first: News gets newsId and Sport
            // gets newsId/sportId. News is listed first, so the parent is saved before its child.
            foreach (var (category, path) in new[] { (news, $"{news.Id}"), (sport, $"{news.Id}/{sport.Id}") })
            {
                category.CompletePath = path;
                category.CompleteCode = news == category ? "news" : "news/sport";
                category.CompleteName = news == category ? "News" : "News/Sport";
                // This gives /news and /news/sport. The same value goes into the SeoUri metadata
                // entry and into the URL record saved next.
                category.SeoUri = "/" + category.CompleteCode;
                category.MetadataObjs = new List<MetadataObj> { new MetadataObj { FieldName = "SeoUri", FieldValues = category.SeoUri } };
                // A URL record pointing at the category id is saved before the category itself and
                // before its interceptors run.
                await host.Services.GetRequiredService<IUrlMngService>().SaveAsync(app, new UrlModel { RelatedObjectId = category.Id.ToString(), Uri = category.SeoUri });
                await cms.SaveCategoryAsync(app, null, category);
            }

            var first = new ArticleBaseModel { Id = Guid.NewGuid(), Title = "Hà Nội đón mùa thu", Type = "news-article", SeoUri = "/news/sport/ha-noi", MainCategoryId = sport.Id, WorkflowState = "published", CreatedOnDate = DateTime.UtcNow.AddHours(-2), Authors = new List<Author> { new Author { UserId = Guid.NewGuid(), AuthorName = "Lan" } } };
            var second = new ArticleBaseModel { Id = Guid.NewGuid(), Title = "Election results", Type = "news-article", IsPublish = true, SeoUri = "/news/election", MainCategoryId = news.Id, WorkflowState = "draft", CreatedOnDate = DateTime.UtcNow.AddHours(-1) };
            await cms.SaveArticleAsync(app, null, first);
            await cms.SaveArticleAsync(app, null, second);
            // Interceptors may hand work to Hangfire, so each step waits for the queue to drain
            // before Print reads the index.
            await WaitForJobsAsync();
            await Print(host, app, "after saving 2 categories and 2 articles");

            // The relations go through the relation store rather than the article save. RelatedObj
            // carries the article's SeoUri, and RelatedObj2 carries the category code and name.
            var relations = new List<ArticleCategoryRelationEntity>
            {
                new ArticleCategoryRelationEntity { ArticleId = first.Id, ObjectId = sport.Id, ObjectCode = "sport", IsMainCategory = true, IsPublish = true, RelatedObj = new RelatedObj { ObjectCode = first.SeoUri }, RelatedObj2 = new RelatedObj { ObjectCode = "sport", ObjectName = "Sport" } },
                new ArticleCategoryRelationEntity { ArticleId = second.Id, ObjectId = news.Id, ObjectCode = "news", IsMainCategory = true, IsPublish = true, RelatedObj = new RelatedObj { ObjectCode = second.SeoUri }, RelatedObj2 = new RelatedObj { ObjectCode = "news", ObjectName = "News" } }
            };
            relations.ForEach(x => x.RelationType = ArticleBaseModel.CategoryRelation);
            await cms.SaveRelationsAsync(app, relations);
            await WaitForJobsAsync();
            await Print(host, app, "after saving their category relations");

            // Adapt builds a new ArticleBaseModel. That leaves first in its unpublished state, so
            // it can be passed as old while published is the new state.
            var published = first.Adapt<ArticleBaseModel>();
            published.IsPublish = true;
            // Only the first article's relation is attached to the article itself, mapped from the
            // entity to ArticleObjectRelation.
            published.ObjectRelations = relations.Take(1).Adapt<List<ArticleObjectRelation>>();
            await cms.SaveArticleAsync(app, first, published);
            await WaitForJobsAsync();
            await Print(host, app, "after publishing the first article");

            // The relation is deleted before the article, so its delete interceptors run while the
            // article is still in the store.
            await cms.DeleteRelationsAsync(app, relations.Skip(1).ToList());
            await cms.DeleteArticleAsync(app, second);
            await WaitForJobsAsync();
            await Print(host, app, "after deleting the second article and its relation");
            // This reads the relation store directly, not the index, for the deleted article's id
            // and prints how many relations remain there.
            var left = await host.Services.GetRequiredService<IArticleCategoryRelationRepository>().GetByArticleAsync(app, second.Id);
            Console.WriteLine($"relations of the deleted article left in the store: {left.Count()}");
            Console.WriteLine($"portal cache requests: {portalCache.Requests.Count}");
            await host.StopAsync();
        }

        /// <summary>
        /// Each call opens its own scope for the repositories and disposes it after printing.
        /// </summary>
        private static async Task Print(IHost host, Guid app, string step)
        {
            using var scope = host.Services.CreateScope();
            var articles = await scope.ServiceProvider.GetRequiredService<IArticleRepository>().ListAllAsync(app, new ArticleQueryModel());
            // Filter is a JSON object whose AllCategoriesCode value is itself a JSON array written
            // as a string, here holding the single code sport. Only the count of matching articles
            // comes back.
            var sport = await scope.ServiceProvider.GetRequiredService<IArticleRepository>().GetCountAsync(app, new ArticleQueryModel { Filter = "{\"AllCategoriesCode\":\"[\\\"sport\\\"]\"}" });
            var categories = await scope.ServiceProvider.GetRequiredService<ICategoryRepository>().ListAllAsync(app, new CategoryQueryModel());
            Console.WriteLine($"== {step}");
            // Each article's category codes come from GetRelatedCategories on the model read back
            // from the index.
            Console.WriteLine($"articles from the index: {string.Join("; ", articles.Select(x => $"{x.Title} (published: {x.IsPublish}, categories: {string.Join(",", x.GetRelatedCategories().Select(c => c.ObjectCode))})"))}");
            Console.WriteLine($"articles in category 'sport': {sport}");
            Console.WriteLine($"categories from the index: {string.Join("; ", categories.Select(x => $"{x.Name} (parent: {x.ParentId})"))}");
        }
    }

    // What the CMS does when it saves or deletes: it writes its store, then calls the module's interceptors in their Order.
    public class Cms
    {
        /// <summary>
        /// One empty RequestUser is shared as the acting user by every interceptor call.
        /// </summary>
        private static readonly RequestUser Actor = new RequestUser();
        private readonly IServiceProvider _services;

        public Cms(IServiceProvider services)
        {
            _services = services;
        }

        /// <summary>
        /// The store is written first and only then do the after-saved interceptors run. old is
        /// null for a new category; otherwise it is the state before the change.
        /// </summary>
        public Task SaveCategoryAsync(Guid applicationId, CategoryBaseModel old, CategoryBaseModel category)
        {
            _services.GetRequiredService<INodeService>().Save(applicationId, category);
            return Intercept<ICategoryAfterSavedInterceptor>(x => x.Intercept(applicationId, old, category, Actor));
        }

        public Task DeleteCategoryAsync(Guid applicationId, CategoryBaseModel category)
        {
            _services.GetRequiredService<INodeService>().Delete(applicationId, category.Id);
            return Intercept<ICategoryAfterDeletedInterceptor>(x => x.Intercept(applicationId, category, Actor));
        }

        /// <summary>
        /// Articles go to the flat node service, while categories go to the node service.
        /// </summary>
        public Task SaveArticleAsync(Guid applicationId, ArticleBaseModel old, ArticleBaseModel article)
        {
            _services.GetRequiredService<IFlatNodeService>().Save(applicationId, article);
            return Intercept<IArticleAfterSavedInterceptor>(x => x.Intercept(applicationId, old, article, Actor));
        }

        public Task DeleteArticleAsync(Guid applicationId, ArticleBaseModel article)
        {
            _services.GetRequiredService<IFlatNodeService>().Delete(applicationId, article.Id);
            return Intercept<IArticleAfterDeletedInterceptor>(x => x.Intercept(applicationId, article, Actor));
        }

        /// <summary>
        /// The current relations of the same articles are read before saving, so the interceptors
        /// get both the before and after lists. Swapping the two steps would hand them the new
        /// relations as old. Both lists are mapped to ArticleObjectRelationResponseModel.
        /// </summary>
        public async Task SaveRelationsAsync(Guid applicationId, List<ArticleCategoryRelationEntity> relations)
        {
            var repository = _services.GetRequiredService<IArticleCategoryRelationRepository>();
            var old = await repository.ListAllAsync(applicationId, new ArticleObjectRelationQueryModel { ArticleIds = relations.Select(x => x.ArticleId).ToList() });
            await repository.SaveAsync(applicationId, relations);
            await Intercept<IArticleCategoryRelationAfterSavedInterceptor>(x => x.Intercept(applicationId, old.Adapt<List<ArticleObjectRelationResponseModel>>(), relations.Adapt<List<ArticleObjectRelationResponseModel>>(), Actor));
        }

        /// <summary>
        /// The relations are deleted first, and the interceptors then receive the deleted list
        /// itself. No before state is read.
        /// </summary>
        public async Task DeleteRelationsAsync(Guid applicationId, List<ArticleCategoryRelationEntity> relations)
        {
            await _services.GetRequiredService<IArticleCategoryRelationRepository>().DeleteAsync(applicationId, relations);
            await Intercept<IArticleCategoryRelationAfterDeleteInterceptor>(x => x.Intercept(applicationId, relations.Adapt<List<ArticleObjectRelationResponseModel>>(), Actor));
        }

        /// <summary>
        /// Resolves every registration of T in a new scope and awaits each one in turn, in
        /// ascending Order. OrderBy is stable, so equal Orders keep registration order. If one
        /// interceptor throws, the later ones do not run. The scope and any scoped interceptors are
        /// disposed after the last one finishes.
        /// </summary>
        private async Task Intercept<T>(Func<T, Task> intercept) where T : IInterceptor
        {
            using var scope = _services.CreateScope();
            foreach (var interceptor in scope.ServiceProvider.GetServices<T>().OrderBy(x => x.Order))
            {
                await intercept(interceptor);
            }
        }
    }
}
