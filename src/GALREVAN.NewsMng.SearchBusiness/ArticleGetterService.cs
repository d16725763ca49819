/*
 * Loads an article for the search layer by parsing both string identifiers as GUIDs and fetching
 * the article from the content repository.
 */
using GALREVAN.NewsMng.Business;
using GALREVAN.NewsMng.Business.Models;
using GALREVAN.SearchService.Business;
using System;
using System.Threading.Tasks;

namespace GALREVAN.NewsMng.SearchBusiness
{
    public class ArticleGetterService : ISearchObjectGetterService<ArticleBaseModel>
    {
        private readonly IContentBaseRepository<ArticleBaseModel, ArticleQueryModel> _contentBaseRepository;

        public ArticleGetterService(
            IContentBaseRepository<ArticleBaseModel, ArticleQueryModel> contentBaseRepository
            )
        {
            _contentBaseRepository = contentBaseRepository;
        }

        public async Task<ArticleBaseModel> FindSearchObjectAsync(string applicationId, string id)
        {
            // Both ids must parse; if either is not a valid GUID, for example "abc", the
            // repository is never called and null is returned.
            if (Guid.TryParse(applicationId, out Guid parsedApplicationId) && Guid.TryParse(id, out Guid parsedId))
            {
                return await _contentBaseRepository.FindAsync(parsedApplicationId, parsedId);
            }

            return null;
        }
    }
}
