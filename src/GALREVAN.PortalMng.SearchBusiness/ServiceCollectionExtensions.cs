/*
 * Registers the portal search layer in dependency injection. The shared search components come
 * first, then the document converters, search object services, indexers and the index-maintenance
 * interceptors for articles and categories.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using GALREVAN.NewsMng.Business;
using GALREVAN.NewsMng.Business.Models;
using GALREVAN.PortalMng.SearchBusiness.NewsInterceptors;
using GALREVAN.SearchService.Business;

namespace GALREVAN.PortalMng.SearchBusiness
{
    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection RegisterNewsMngSearchComponents(this IServiceCollection services, IConfiguration configuration)
        {
            services.RegisterSearchComponents(configuration);
            // Transient lifetimes create a new instance on every resolution. The indexers are
            // registered under two interfaces each, and each of those resolves to a fresh object.
            services.AddTransient<ISearchDocumentConverter<CategoryBaseModel>, CategorySearchDocumentConverter>();
            services.AddTransient<ISearchDocumentConverter<ArticleBaseModel>, ArticleSearchDocumentConverter>();
            services.AddTransient<ISearchObjectService<CategoryBaseModel>, SearchObjectService<CategoryBaseModel>>();
            services.AddTransient<ISearchObjectService<ArticleBaseModel>, SearchObjectService<ArticleBaseModel>>();
            services.AddTransient<IContentBaseIndexer<CategoryBaseModel, CategoryQueryModel>, CategoryIndexer>();
            services.AddTransient<IContentBaseIndexer<ArticleBaseModel, ArticleQueryModel>, ArticleIndexer>();
            services.AddTransient<ICategoryIndexer, CategoryIndexer>();
            services.AddTransient<IArticleIndexer, ArticleIndexer>();
            // These four interceptor registrations connect article and category saves and deletes
            // to the portal indexers above.
            services.AddTransient<ICategoryAfterSavedInterceptor, IndexCategoryBaseAfterSavedInterceptor>();
            services.AddTransient<IArticleAfterSavedInterceptor, IndexArticleAfterSavedInterceptor>();
            services.AddTransient<ICategoryAfterDeletedInterceptor, IndexCategoryAfterDeletedInterceptor>();
            services.AddTransient<IArticleAfterDeletedInterceptor, IndexArticleAfterDeletedInterceptor>();

            return services;
        }
    }
}
