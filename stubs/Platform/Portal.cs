// Stand-in for the maker's GALREVAN.Portal.Common, GALREVAN.PortalMng, GALREVAN.PortalNewsMng and GALREVAN.UrlMng libraries (not published).
using System.Collections.Concurrent;
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Configuration;

namespace GALREVAN.Portal.Common
{
    public static class Utils
    {
        public static string StripHTML(string html)
        {
            return WebUtility.HtmlDecode(Regex.Replace(html ?? string.Empty, "<[^>]*>", string.Empty));
        }
    }

    public class RelatedObj
    {
        public string ObjectId { get; set; }
        public string ObjectCode { get; set; }
        public string ObjectName { get; set; }
        public string ObjectType { get; set; }
        public string ObjectKeyword { get; set; }
        public string ObjectContent { get; set; }
    }

    public class ArticleObjectRelation
    {
        public Guid ArticleId { get; set; }
        public Guid ObjectId { get; set; }
        public string ObjectCode { get; set; }
        public string RelationType { get; set; }
        public bool? IsMainCategory { get; set; }
        public int Order { get; set; }
        public bool? IsPublish { get; set; }
        public DateTime? PublishOnDate { get; set; }
        public DateTime? PublishStartDate { get; set; }
        public DateTime? PublishEndDate { get; set; }
        public string Description { get; set; }
        public RelatedObj RelatedObj { get; set; }
        public RelatedObj RelatedObj2 { get; set; }
    }
}

namespace GALREVAN.Portal.Common.Enums.Articles
{
    public enum ArticleContentType
    {
        Normal = 0,
        Video = 1
    }
}

namespace GALREVAN.PortalMng.Business.Models
{
    public class PortalSetting
    {
        public string HomePageUrl { get; set; }
        public string CacheHost { get; set; }
        public string CacheQueryParams { get; set; }
    }
}

namespace GALREVAN.PortalMng.Business
{
    public interface IPortalSettingService
    {
        Task<Models.PortalSetting> GetPortalSetting(Guid applicationId);
    }

    // Reads "PortalSetting:HomePageUrl", "PortalSetting:CacheHost" and "PortalSetting:CacheQueryParams" from configuration.
    public class PortalSettingService : IPortalSettingService
    {
        private readonly IConfiguration _configuration;

        public PortalSettingService(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        public Task<Models.PortalSetting> GetPortalSetting(Guid applicationId)
        {
            return Task.FromResult(new Models.PortalSetting
            {
                HomePageUrl = _configuration["PortalSetting:HomePageUrl"],
                CacheHost = _configuration["PortalSetting:CacheHost"],
                CacheQueryParams = _configuration["PortalSetting:CacheQueryParams"]
            });
        }
    }
}

namespace GALREVAN.PortalNewsMng.Business.Models
{
    public class PortalCategoryBreadcrumbModel
    {
        public string Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Url { get; set; }
        public int Order { get; set; }
    }
}

namespace GALREVAN.UrlMng.Business
{
    public class UrlModel
    {
        public string RelatedObjectId { get; set; }
        public string Uri { get; set; }
    }

    public interface IUrlMngService
    {
        Task<UrlModel> FindByRelatedObjectIdAndResponseOkResultAsync(Guid applicationId, string relatedObjectId);
        Task SaveAsync(Guid applicationId, UrlModel url);
    }

    // The CMS's page URLs, in memory.
    public class UrlMngService : IUrlMngService
    {
        private readonly ConcurrentDictionary<(Guid, string), UrlModel> _urls = new ConcurrentDictionary<(Guid, string), UrlModel>();

        public Task<UrlModel> FindByRelatedObjectIdAndResponseOkResultAsync(Guid applicationId, string relatedObjectId)
        {
            return Task.FromResult(_urls.TryGetValue((applicationId, relatedObjectId), out var url) ? url : null);
        }

        public Task SaveAsync(Guid applicationId, UrlModel url)
        {
            _urls[(applicationId, url.RelatedObjectId)] = url;
            return Task.CompletedTask;
        }
    }
}
