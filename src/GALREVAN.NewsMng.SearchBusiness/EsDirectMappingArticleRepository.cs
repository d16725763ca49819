/*
 * Gives the base article repository a type of its own without changing it. It adds no members and
 * overrides nothing, so every call runs through the base class and the seven services it gets from
 * the constructor.
 */
using GALREVAN.FileManagementService.Business;
using GALREVAN.NewsMng.Business;
using GALREVAN.NewsMng.SearchBusiness.Helpers;
using GALREVAN.NodeMng.Business;
using GALREVAN.Framework.Cache;
using GALREVAN.SearchService.Business;

namespace GALREVAN.NewsMng.SearchBusiness
{
    /// <summary>
    /// Because no members are declared here, the restated IArticleRepository maps onto the
    /// inherited base members.
    /// </summary>
    public class EsDirectMappingArticleRepository : EsArticleRepository, IArticleRepository
    {
        /// <summary>
        /// Hands each dependency to the base constructor unchanged and in the same order, and does
        /// nothing else.
        /// </summary>
        public EsDirectMappingArticleRepository(
            INodeService nodeService,
            SearchEngine searchEngine,
            IFlatNodeService flatNodeService,
            IArticleModelFactory articleModelFactory,
            ICacheService cacheService,
            IWorkContentService workContentService,
            IElasticSearchSettingResolver searchSettingResolver)
            : base(
                nodeService,
                searchEngine,
                flatNodeService,
                articleModelFactory,
                cacheService,
                workContentService,
                searchSettingResolver)
        {
        }
    }
}
