/*
 * Starts the application through Program.BuildHost with in-memory configuration aimed at the
 * Elasticsearch node and portal cache this class owns. Tests get a scoped service provider and
 * helpers that save articles and categories for one random application id. Messages at Error level
 * or above from any logger are collected in Errors so that tests can assert on them. The assembly
 * attribute makes all tests run one after another.
 */
using System.Collections.Concurrent;
using Elasticsearch.StandIn;
using Example;
using GALREVAN.FileManagementService.Business;
using GALREVAN.Framework.Models;
using GALREVAN.NewsMng.Business;
using GALREVAN.NewsMng.Business.Models;
using GALREVAN.NewsMng.Entities;
using GALREVAN.Portal.Common;
using Mapster;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using PortalCache.StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GALREVAN.NewsMng.SearchBusiness.Tests
{
    // A host started as the example starts it, with the stand-ins in-process on free loopback ports.
    public sealed class TestHost : IDisposable
    {
        public ElasticsearchNode Elasticsearch { get; } = new ElasticsearchNode();
        public PortalCacheHost PortalCache { get; } = new PortalCacheHost();
        public IHost Host { get; }
        public IServiceProvider Services { get; }
        public Cms Cms { get; }
        public Guid App { get; } = Guid.NewGuid();
        /// <summary>
        /// Filled by ErrorLoggerProvider; it is a concurrent queue because logging may happen on
        /// any thread.
        /// </summary>
        public ConcurrentQueue<string> Errors { get; } = new ConcurrentQueue<string>();

        /// <summary>
        /// An empty elasticsearchUrl means this host's own node; any other value, null included,
        /// goes into configuration as it is.
        /// </summary>
        public TestHost(bool useSearchEngine = true, string elasticsearchUrl = "")
        {
            var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
            {
                ["UseSearchEngine"] = useSearchEngine.ToString(),
                ["ElasticSearch:Url"] = elasticsearchUrl == "" ? Elasticsearch.Url : elasticsearchUrl,
                ["ElasticSearch:IndexName"] = "news",
                ["PortalSetting:HomePageUrl"] = "/",
                ["PortalSetting:CacheHost"] = PortalCache.Url,
                ["PortalSetting:CacheQueryParams"] = "?refresh=true"
            }).Build();
            Host = Program.BuildHost(configuration);
            // Added after building but before Start, so errors logged while the host runs are
            // captured.
            Host.Services.GetRequiredService<ILoggerFactory>().AddProvider(new ErrorLoggerProvider(Errors));
            Host.Start();
            // One scope lasts for the host's whole life and every Get resolves from it, so scoped
            // services are shared across all of a test's calls.
            Services = Host.Services.CreateScope().ServiceProvider;
            Cms = new Cms(Host.Services);
        }

        public T Get<T>() => Services.GetRequiredService<T>();

        public ArticleBaseModel Article(string title, params ArticleObjectRelation[] relations)
        {
            // Every article starts as a published news-article created now; it is saved but not
            // indexed.
            var article = new ArticleBaseModel { Id = Guid.NewGuid(), Title = title, Type = "news-article", IsPublish = true, CreatedOnDate = DateTime.UtcNow, ObjectRelations = relations.ToList() };
            Get<IFlatNodeService>().Save(App, article);
            // Each relation gets the article id and its position as Order before it is mapped to
            // ArticleCategoryRelationEntity. These are the same objects the article holds in
            // ObjectRelations, so those are stamped too. Wait blocks until the save has finished.
            Get<IArticleCategoryRelationRepository>().SaveAsync(App, relations.Select((x, i) => { x.ArticleId = article.Id; x.Order = i; return x.Adapt<ArticleCategoryRelationEntity>(); })).Wait();
            return article;
        }

        public CategoryBaseModel Category(string code, CategoryBaseModel parent = null)
        {
            var category = new CategoryBaseModel { Id = Guid.NewGuid(), Code = code, Name = code, Type = "news-category", IsPublish = true, IsActive = true, ParentId = parent?.Id, CreatedOnDate = DateTime.UtcNow };
            // Paths and codes chain from the parent: world under news gets CompleteCode news/world
            // and CompleteName NEWS/WORLD.
            category.CompletePath = parent == null ? $"{category.Id}" : $"{parent.CompletePath}/{category.Id}";
            category.CompleteCode = parent == null ? code : $"{parent.CompleteCode}/{code}";
            category.CompleteName = category.CompleteCode.ToUpperInvariant();
            Get<INodeService>().Save(App, category);
            return category;
        }

        /// <summary>
        /// By default this is a non-main relation of the ArticleBaseModel.CategoryRelation type.
        /// </summary>
        public static ArticleObjectRelation Relation(CategoryBaseModel category, bool main = false, string type = ArticleBaseModel.CategoryRelation)
        {
            return new ArticleObjectRelation { ObjectId = category.Id, ObjectCode = category.Code, RelationType = type, IsMainCategory = main, IsPublish = true, RelatedObj = new RelatedObj { ObjectCode = "/a/" + category.Code }, RelatedObj2 = new RelatedObj { ObjectCode = category.Code, ObjectName = category.Name } };
        }

        public async Task IndexAsync(params ArticleBaseModel[] articles)
        {
            await Get<IArticleIndexer>().IndexList(App, articles);
        }

        public void Dispose()
        {
            // The host stops before the node and cache it talks to are disposed.
            Host.StopAsync().Wait();
            Host.Dispose();
            Elasticsearch.Dispose();
            PortalCache.Dispose();
        }

        /// <summary>
        /// A single instance serves both as the provider and as the logger for every category.
        /// </summary>
        private sealed class ErrorLoggerProvider : ILoggerProvider, ILogger
        {
            private readonly ConcurrentQueue<string> _errors;

            public ErrorLoggerProvider(ConcurrentQueue<string> errors) => _errors = errors;
            public ILogger CreateLogger(string categoryName) => this;
            public IDisposable BeginScope<TState>(TState state) => null;
            /// <summary>
            /// Error and Critical pass; lower levels are dropped.
            /// </summary>
            public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Error;
            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
            {
                if (IsEnabled(logLevel))
                {
                    // Only the formatted message is kept, not the exception object.
                    _errors.Enqueue(formatter(state, exception));
                }
            }
            /// <summary>
            /// Nothing to release; the queue belongs to TestHost.
            /// </summary>
            public void Dispose()
            {
            }
        }
    }
}
