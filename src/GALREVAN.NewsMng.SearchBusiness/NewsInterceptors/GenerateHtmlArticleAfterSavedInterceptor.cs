/*
 * Refreshes cached HTML pages after an article's publish state changes. Intercept runs during the
 * save and only enqueues a Hangfire job. That job, GenerateHtml, loads the portal settings and
 * queues one request job per page: the article's own URI, the home page, and each related
 * category's page and most-read view. ActionRequest and ActionViewRequest build a URL on the
 * configured cache host and send one HTTP request with the application id in a header. Hangfire
 * serializes the job arguments, so each job uses the models and settings as they were when it was
 * queued.
 */
using Hangfire;
using GALREVAN.NewsMng.Business;
using GALREVAN.NewsMng.Business.Models;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Business.Interceptors;
using GALREVAN.PortalMng.Business;
using System;
using System.Threading.Tasks;
using System.Net.Http;
using System.Text;
using GALREVAN.PortalMng.Business.Models;
using Serilog;

namespace GALREVAN.NewsMng.SearchBusiness.NewsInterceptors
{
    public class GenerateHtmlArticleAfterSavedInterceptor : IArticleAfterSavedInterceptor
    {
        private readonly HttpClient _httpClient;
        private readonly IPortalSettingService _portalSettingService;
        private readonly ICategoryRepository _categoryRepository;
        private IArticleRepository _articleRepository;
        public int Order { get; set; } = 99;

        public GenerateHtmlArticleAfterSavedInterceptor(HttpClient httpClient, IPortalSettingService portalSettingService, ICategoryRepository categoryRepository, IArticleRepository articleRepository)
        {
            _httpClient = httpClient;
            // A request slower than 30 seconds throws TaskCanceledException, which the request
            // methods catch and log instead of failing the job.
            _httpClient.Timeout = TimeSpan.FromSeconds(30);
            _portalSettingService = portalSettingService;
            _categoryRepository = categoryRepository;
            _articleRepository = articleRepository;
        }

        public Task Intercept(Guid applicationId, ArticleBaseModel oldNodeEntity, ArticleBaseModel updatedNodeEntity, RequestUser actor)
        {
            // Only a publish-state flip triggers a refresh. A save with no previous entity, or
            // with IsPublish unchanged, queues nothing.
            if (oldNodeEntity != null && oldNodeEntity.IsPublish != updatedNodeEntity.IsPublish)
            {
                // The save returns at once; Hangfire later runs GenerateHtml on an instance it
                // creates, not on this one.
                BackgroundJob.Enqueue<GenerateHtmlArticleAfterSavedInterceptor>(x => x.GenerateHtml(applicationId, oldNodeEntity, updatedNodeEntity, actor));
            }
            return Task.CompletedTask;
        }

        public async Task GenerateHtml(Guid applicationId, ArticleBaseModel oldNodeEntity, ArticleBaseModel updatedNodeEntity, RequestUser actor)
        {
            PortalSetting portalSettings = await _portalSettingService.GetPortalSetting(applicationId);
            // The article page is always queued, whether or not a home page is configured.
            BackgroundJob.Enqueue<GenerateHtmlArticleAfterSavedInterceptor>(x => x.ActionRequest(updatedNodeEntity.SeoUri, applicationId, portalSettings));
            if (!string.IsNullOrEmpty(portalSettings.HomePageUrl))
            {
                BackgroundJob.Enqueue<GenerateHtmlArticleAfterSavedInterceptor>(x => x.ActionRequest(portalSettings.HomePageUrl, applicationId, portalSettings));
            }

            var relatedCategories = updatedNodeEntity.GetRelatedCategories();
            foreach (var category in relatedCategories)
            {
                // Each related category is reloaded by ObjectId to get its current SeoUri and
                // Code; the lookups run one after another before their jobs are queued.
                var newCategory = await _categoryRepository.FindAsync(applicationId, category.ObjectId);
                BackgroundJob.Enqueue<GenerateHtmlArticleAfterSavedInterceptor>(x => x.ActionRequest(newCategory.SeoUri, applicationId, portalSettings));
                // The extra parameter starts with '&' because it is appended after
                // CacheQueryParams, so category code "abc" adds "&categoryCode=abc".
                BackgroundJob.Enqueue<GenerateHtmlArticleAfterSavedInterceptor>(x => x.ActionViewRequest("/view/NewsCategoryMostRead", applicationId, portalSettings, "", "&categoryCode=" + newCategory.Code));
            }
        }

        public async Task ActionViewRequest(string url, Guid applicationId, PortalSetting portalSettings, string bodyRequest, string extraQueryParams = "")
        {
            // With either cache setting empty, the method returns without sending anything, so a
            // portal without cache settings gets no refresh traffic.
            if (!String.IsNullOrEmpty(portalSettings.CacheHost) && !String.IsNullOrEmpty(portalSettings.CacheQueryParams))
            {
                // Parts are joined with nothing in between: CacheHost "cachehost", this url,
                // CacheQueryParams "?refresh=1" and extra "&categoryCode=abc" give
                // "cachehost/view/NewsCategoryMostRead?refresh=1&categoryCode=abc".
                var cacheUrl = portalSettings.CacheHost + url + portalSettings.CacheQueryParams + extraQueryParams;
                try
                {
                    Log.Information(@$"Start cache HTML: {cacheUrl}");
                    var httpRequestMessage = new HttpRequestMessage(HttpMethod.Post, cacheUrl);
                    HttpContent content = new StringContent(bodyRequest, Encoding.UTF8, "application/json");
                    httpRequestMessage.Content = content;
                    httpRequestMessage.Headers.Add("X-ApplicationId", applicationId.ToString());
                    var result = await _httpClient.SendAsync(httpRequestMessage);
                    // A non-success status throws HttpRequestException, which is not caught, so
                    // the Hangfire job fails; only timeouts are logged and swallowed.
                    result.EnsureSuccessStatusCode();
                }
                catch (TaskCanceledException e)
                {
                    Log.Error("Lỗi cache HTML:" + e.Message);
                }
            }
        }

        public async Task ActionRequest(string url, Guid applicationId, PortalSetting portalSettings)
        {
            if (!String.IsNullOrEmpty(portalSettings.CacheHost) && !String.IsNullOrEmpty(portalSettings.CacheQueryParams))
            {
                // Same URL rule as ActionViewRequest without extra parameters, sent as a GET with
                // no body.
                var cacheUrl = portalSettings.CacheHost + url + portalSettings.CacheQueryParams;
                try
                {
                    Log.Information(@$"Start cache HTML: {cacheUrl}");
                    var httpRequestMessage = new HttpRequestMessage(HttpMethod.Get, cacheUrl);
                    httpRequestMessage.Headers.Add("X-ApplicationId", applicationId.ToString());
                    var result = await _httpClient.SendAsync(httpRequestMessage);
                    result.EnsureSuccessStatusCode();
                }
                catch (TaskCanceledException e)
                {
                    Log.Error("Lỗi cache HTML:" + e.Message);
                }
            }
        }
    }
}
