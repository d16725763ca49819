/*
 * Refreshes cached HTML pages after an article's category relations are saved. Intercept queues a
 * Hangfire job for GenerateHtml. That job loads the portal settings and queues request jobs for
 * the home page, for each category named in the updated relations (its page and most-read view),
 * and for each distinct related object code. ActionRequest and ActionViewRequest turn each page
 * path into a URL on the cache host and send a GET or POST carrying the application id header.
 * Every job gets its arguments by serialization, so it uses the models and settings as they were
 * when it was queued.
 */
using Hangfire;
using GALREVAN.NewsMng.Business;
using GALREVAN.NewsMng.Business.Interceptors;
using GALREVAN.NewsMng.Business.Models;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Business.Interceptors;
using GALREVAN.PortalMng.Business;
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Models;
using ArticleObjectRelationResponseModel = GALREVAN.NewsMng.Business.Models.ArticleObjectRelations.ArticleObjectRelationResponseModel;
using GALREVAN.Framework.Entities.Metadata.Extensions;
using GALREVAN.PortalMng.Business.Models;
using Serilog;

namespace GALREVAN.NewsMng.SearchBusiness.NewsInterceptors
{
    public class GenerateHtmlArticleRelationAfterSavedInterceptor : IArticleCategoryRelationAfterSavedInterceptor
    {
        private readonly HttpClient _httpClient;
        private readonly IPortalSettingService _portalSettingService;
        private readonly INodeRepository _nodeRepository;
        public int Order { get; set; } = 97;

        public GenerateHtmlArticleRelationAfterSavedInterceptor(HttpClient httpClient, IPortalSettingService portalSettingService, INodeRepository nodeRepository)
        {
            _httpClient = httpClient;
            // A request that exceeds 30 seconds throws TaskCanceledException, which the request
            // methods catch and log.
            _httpClient.Timeout = TimeSpan.FromSeconds(30);
            _portalSettingService = portalSettingService;
            _nodeRepository = nodeRepository;
        }

        public Task Intercept(Guid applicationId, IEnumerable<ArticleObjectRelationResponseModel> oldArticleObjectRelation, IEnumerable<ArticleObjectRelationResponseModel> updatedArticleObjectRelation, RequestUser actor)
        {
            // Every save queues a refresh; the old and updated relations are both passed through
            // to GenerateHtml.
            BackgroundJob.Enqueue<GenerateHtmlArticleRelationAfterSavedInterceptor>(x => x.GenerateHtml(applicationId, oldArticleObjectRelation, updatedArticleObjectRelation, actor));
            return Task.CompletedTask;
        }

        public async Task GenerateHtml(Guid applicationId, IEnumerable<ArticleObjectRelationResponseModel> oldArticleObjectRelation, IEnumerable<ArticleObjectRelationResponseModel> updatedArticleObjectRelation, RequestUser actor)
        {
            var portalSettings = await _portalSettingService.GetPortalSetting(applicationId);
            // The home page is queued first and only when it is configured; the steps that follow
            // do not depend on it.
            if (!string.IsNullOrEmpty(portalSettings.HomePageUrl))
            {
                BackgroundJob.Enqueue<GenerateHtmlArticleRelationAfterSavedInterceptor>(x => x.ActionRequest(portalSettings.HomePageUrl, applicationId, portalSettings));
            }
            // Category codes come only from the updated relations, with duplicates removed.
            var categoryCodeList = updatedArticleObjectRelation.Select(x => x.ObjectCode).Distinct().ToList();
            // If any code has the "-highlight" suffix, it is stripped from every code, so
            // ["sport", "sport-highlight"] becomes ["sport", "sport"]. Codes without the suffix
            // are unchanged, and no second Distinct follows.
            if (categoryCodeList.Any(x => x.Contains("-highlight")))
            {
                categoryCodeList = categoryCodeList.Select(x => x.Replace("-highlight", "")).ToList();
            }
            // Categories are resolved in one query by code, giving the metadata from which SeoUri
            // is read.
            var categoryList = await _nodeRepository.ListAllAsync(applicationId, new NodeQueryModel
            {
                Codes = categoryCodeList,
            });
            // A null or empty result skips only the category refreshes; the related-object
            // refreshes below still run.
            if (categoryList != null && categoryList.Any())
            {
                foreach (var item in categoryList)
                {
                    // A category with no SeoUri metadata value falls back to "", so its request
                    // goes to CacheHost plus CacheQueryParams alone.
                    BackgroundJob.Enqueue<GenerateHtmlArticleRelationAfterSavedInterceptor>(x => x.ActionRequest(item.MetadataObj.GetMetaFieldValue("SeoUri") ?? string.Empty, applicationId, portalSettings));
                    // The extra parameter starts with '&' because it follows CacheQueryParams in
                    // the URL.
                    BackgroundJob.Enqueue<GenerateHtmlArticleRelationAfterSavedInterceptor>(x => x.ActionViewRequest("/view/NewsCategoryMostRead", applicationId, portalSettings, "", "&categoryCode=" + item.Code));
                }
            }
                
            // Each related object's ObjectCode is used directly as a URL path. Distinct codes are
            // refreshed once each, and a null code becomes "".
            foreach (var item in updatedArticleObjectRelation.Select(x => x.RelatedObj.ObjectCode).Distinct().ToList())
            {
               BackgroundJob.Enqueue<GenerateHtmlArticleRelationAfterSavedInterceptor>(x => x.ActionRequest(item ?? string.Empty, applicationId, portalSettings));
            }
        }

        public async Task ActionViewRequest(string url, Guid applicationId, PortalSetting portalSettings, string bodyRequest, string extraQueryParams = "")
        {
            // With either cache setting empty, the method returns without a request, so portals
            // without a cache host are skipped.
            if (!String.IsNullOrEmpty(portalSettings.CacheHost) && !String.IsNullOrEmpty(portalSettings.CacheQueryParams))
            {
                // Parts are concatenated with nothing in between, so CacheHost must not end with a
                // separator the url already starts with.
                var cacheUrl = portalSettings.CacheHost + url + portalSettings.CacheQueryParams + extraQueryParams;
                try
                {
                    Log.Information(@$"Start cache HTML: {cacheUrl}");
                    var httpRequestMessage = new HttpRequestMessage(HttpMethod.Post, cacheUrl);
                    // The body string is sent with a JSON content type; callers here pass an empty
                    // string.
                    HttpContent content = new StringContent(bodyRequest, Encoding.UTF8, "application/json");
                    httpRequestMessage.Content = content;
                    httpRequestMessage.Headers.Add("X-ApplicationId", applicationId.ToString());
                    var result = await _httpClient.SendAsync(httpRequestMessage);
                    // A non-success status throws HttpRequestException, which is not caught, so
                    // the Hangfire job fails.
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
                    // As in ActionViewRequest, only a timeout is logged; an error status fails the
                    // job.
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
