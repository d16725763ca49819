/*
 * Wires the news search layer into dependency injection. It registers a SearchEngine switch from
 * configuration and the shared search components, then per-model document builders, converters,
 * getters and search services. After those come the indexers and the interceptors that keep the
 * index and the generated HTML in step with saves and deletes. These registrations run after
 * RegisterSearchComponents, so for single-service resolution they take precedence over any earlier
 * registration of the same service type.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using GALREVAN.NewsMng.Business;
using GALREVAN.NewsMng.Business.Interceptors;
using GALREVAN.NewsMng.Business.Models;
using GALREVAN.NewsMng.SearchBusiness.Helpers;
using GALREVAN.NewsMng.SearchBusiness.Implementation;
using GALREVAN.NewsMng.SearchBusiness.NewsInterceptors;
using GALREVAN.SearchService.Business;

namespace GALREVAN.NewsMng.SearchBusiness
{
    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection RegisterNewsMngSearchComponents(this IServiceCollection services, IConfiguration configuration)
        {
            services.AddSingleton(new SearchEngine
            {
                UseSearchEngine = bool.Parse(configuration["UseSearchEngine"])
            });

            services.RegisterSearchComponents(configuration);

            services.AddScoped<ISearchDocumentBuilder<ArticleBaseModel>, DefaultSearchDocumentBuilder<ArticleBaseModel>>();
            services.AddScoped<ISearchDocumentBuilder<CategoryBaseModel>, DefaultSearchDocumentBuilder<CategoryBaseModel>>();
            services.AddScoped<ISearchDocumentConverter<CategoryBaseModel>, CategorySearchDocumentConverter>();
            services.AddScoped<ISearchDocumentConverter<ArticleBaseModel>, ArticleSearchDocumentConverter>();

            services.AddScoped<ISearchObjectGetterService<CategoryBaseModel>, CategoryGetterService>();
            services.AddScoped<ISearchObjectGetterService<ArticleBaseModel>, ArticleGetterService>();
            services.AddScoped<ISearchObjectService<CategoryBaseModel>, DefaultSearchObjectService<CategoryBaseModel>>();
            services.AddScoped<ISearchObjectService<ArticleBaseModel>, DefaultSearchObjectService<ArticleBaseModel>>();

            //IndexContentBase
            services.AddScoped<IContentBaseIndexer<CategoryBaseModel, CategoryQueryModel>, CategoryIndexer>();
            // Each interface registration creates its own scoped instance, so
            // IContentBaseIndexer<ArticleBaseModel, ArticleQueryModel> and IArticleIndexer give
            // two separate ArticleIndexer objects within one scope. The jobs queued by the saved
            // interceptors are recorded against this interface type.
            services.AddScoped<IContentBaseIndexer<ArticleBaseModel, ArticleQueryModel>, ArticleIndexer>();
            services.AddScoped<ICategoryIndexer, CategoryIndexer>();
            services.AddScoped<IArticleIndexer, ArticleIndexer>();

            services.AddScoped<ICategoryAfterSavedInterceptor, IndexCategoryBaseAfterSavedInterceptor>();
            services.AddScoped<IArticleAfterSavedInterceptor, IndexArticleAfterSavedInterceptor>();
            services.AddScoped<ICategoryAfterDeletedInterceptor, IndexCategoryAfterDeletedInterceptor>();
            services.AddScoped<IArticleAfterDeletedInterceptor, IndexArticleAfterDeletedInterceptor>();
            // Both delete interceptors stay registered. Resolving
            // IEnumerable<IArticleAfterDeletedInterceptor> yields them in registration order,
            // while a single resolution returns the last one.
            services.AddScoped<IArticleAfterDeletedInterceptor, ArticleCaregoryRelationBuilderAfterDeletedInterceptor>();

            // Two implementations of IArticleRepository are registered. A single resolution
            // returns the later one, DirectIndexArticleService, and an IEnumerable resolution
            // returns both. The same holds for ICategoryRepository below.
            services.AddScoped<IArticleRepository, EsArticleRepository>();
            services.AddScoped<IArticleRepository, DirectIndexArticleService>();

            services.AddScoped<ICategoryRepository, EsCategoryRepository>();
            services.AddScoped<ICategoryRepository, DirectIndexCategoryService>();

            services.AddScoped<IArticleCategoryRelationAfterSavedInterceptor, IndexArticleAfterSaveArticleCategoryRelationInterceptor>();
            services.AddScoped<IArticleCategoryRelationAfterDeleteInterceptor, IndexArticleAfterDeletedArticleCategoryRelationInterceptor>();

            // AddHttpClient with an interface and an implementation registers a transient typed
            // client with a configured HttpClient injected. It adds one more
            // IArticleAfterSavedInterceptor after the scoped ones, and the next line registers the
            // concrete class as its own typed client.
            services.AddHttpClient<IArticleAfterSavedInterceptor, GenerateHtmlArticleAfterSavedInterceptor>();
            services.AddHttpClient<GenerateHtmlArticleAfterSavedInterceptor>();
            services.AddHttpClient<IArticleCategoryRelationAfterSavedInterceptor, GenerateHtmlArticleRelationAfterSavedInterceptor>();
            services.AddHttpClient<GenerateHtmlArticleRelationAfterSavedInterceptor>();
            services.AddHttpClient<IArticleCategoryRelationAfterDeleteInterceptor, GenerateHtmlArticleRelationAfterDeleteInterceptor>();
            services.AddHttpClient<GenerateHtmlArticleRelationAfterDeleteInterceptor>();

            return services;
        }
    }
}
