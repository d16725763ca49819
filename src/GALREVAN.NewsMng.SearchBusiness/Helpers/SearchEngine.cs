/*
 * Carries one settable flag saying whether a search engine is used.
 */
namespace GALREVAN.NewsMng.SearchBusiness.Helpers
{
    public class SearchEngine
    {
        public bool UseSearchEngine { get; set; }
    }
}
