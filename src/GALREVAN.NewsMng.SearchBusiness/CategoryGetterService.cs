/*
 * Loads a category for the search layer. Its finder, implemented explicitly, parses the
 * application id and the category id as GUIDs and fetches the category from the content
 * repository.
 */
using GALREVAN.FileManagementService.Business;
using GALREVAN.NewsMng.Business;
using GALREVAN.NewsMng.Business.Models;
using GALREVAN.SearchService.Business;
using System;
using System.Threading.Tasks;

namespace GALREVAN.NewsMng.SearchBusiness
{
    public class CategoryGetterService : ISearchObjectGetterService<CategoryBaseModel>
    {
        private readonly IContentBaseRepository<CategoryBaseModel, CategoryQueryModel> _contentBaseRepository;

        public CategoryGetterService(
            IContentBaseRepository<CategoryBaseModel, CategoryQueryModel> contentBaseRepository,
            ICategoryModelFactory categoryModelFactory,
            INodeService nodeService)
        {
            _contentBaseRepository = contentBaseRepository;
        }

        /// <summary>
        /// Because it is implemented explicitly, this finder can be called only through a reference
        /// typed as the search-getter interface, not through the class itself.
        /// </summary>
        async Task<CategoryBaseModel> ISearchObjectGetterService<CategoryBaseModel>.FindSearchObjectAsync(string applicationId, string id)
        {
            // An invalid GUID in either argument short-circuits to null without touching the
            // repository.
            if (Guid.TryParse(applicationId, out Guid parsedApplicationId) && Guid.TryParse(id, out Guid parsedId))
            {
                return await _contentBaseRepository.FindAsync(parsedApplicationId, parsedId);
            }

            return null;
        }
    }
}
