/*
 * Checks the article and category search converters in both directions: a model is turned into a
 * search document, passed through the same JSON round trip the index applies, and turned back into
 * a model with ConvertToObject. A TestHost supplies the container, the categories and articles,
 * and the URL service, and the URLs saved there before conversion are what the breadcrumb
 * assertions check. After the round trip, values inside AdditionProperties and Metadata come back
 * as plain objects, lists and string-keyed dictionaries, so the assertions cast them that way and
 * not to the typed models.
 */
using System.Text;
using Elasticsearch.Net;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Framework.Models;
using GALREVAN.NewsMng.Business.Models;
using GALREVAN.Portal.Common;
using GALREVAN.PortalNewsMng.Business.Models;
using GALREVAN.SearchService.Business;
using GALREVAN.SearchService.Entities;
using GALREVAN.UrlMng.Business;
using Nest;
using Xunit;

namespace GALREVAN.NewsMng.SearchBusiness.Tests
{
    public class ConverterTests
    {
        // As Elasticsearch stores and returns a document: through NEST's own source serializer.
        private static SearchDocumentResponseModel Stored(SearchDocumentResponseModel document)
        {
            // Only the serializer of a client with default settings is used, and building the
            // client sends no request, so no Elasticsearch server is needed.
            var serializer = new ElasticClient().SourceSerializer;
            var json = serializer.SerializeToString(document);
            // The two object dictionaries carry no type information in JSON, so nested values are
            // read back as generic lists and dictionaries. Nested models are written with
            // camel-cased property names, which is why the keys below are 'url' and 'code', while
            // the dictionary keys themselves keep their case ('Title', 'ParentId').
            return serializer.Deserialize<SearchDocumentResponseModel>(new MemoryStream(Encoding.UTF8.GetBytes(json)));
        }

        [Fact]
        public async Task ArticleComesBackFromItsStoredDocument()
        {
            using var host = new TestHost();
            var sport = host.Category("sport");
            var news = host.Category("news");
            // Only sport gets a saved URL and news has none, and the single breadcrumb entry
            // asserted below carries '/sport'.
            await host.Get<IUrlMngService>().SaveAsync(host.App, new UrlModel { RelatedObjectId = sport.Id.ToString(), Uri = "/sport" });
            var link = TestHost.Relation(news, type: ArticleBaseModel.LinkRelation);
            var video = TestHost.Relation(news, type: ArticleBaseModel.VideoLinkRelation);
            // Four relations to two categories: sport is the main one and news a plain one. link
            // and video also point at news but carry the link and video relation types, so they
            // must stay out of the category lists and come back only through GetRelatedLinks and
            // GetVideoLinks.
            var article = host.Article("<b>Hà Nội</b> news", TestHost.Relation(sport, main: true), TestHost.Relation(news), link, video);
            article.Authors = new List<Author> { new Author { UserId = Guid.NewGuid(), AuthorName = "Lan" }, new Author { UserId = Guid.NewGuid(), AuthorName = "Minh" } };
            article.LabelsObjs = new List<RelatedObj> { new RelatedObj { ObjectCode = "hot" } };
            article.MainCategoryId = sport.Id;
            article.WorkflowState = "published";
            var converter = host.Get<ISearchDocumentConverter<ArticleBaseModel>>();

            // Passing the document through Stored makes ConvertToObject work on what a search
            // would return, not on the object the converter built.
            var document = Stored(await converter.ConvertToDocument(article));
            var result = await converter.ConvertToObject(document);

            Assert.Equal(nameof(ArticleBaseModel), document.OriginalType);
            // The stored title has its markup removed: '<b>Hà Nội</b> news' becomes 'Hà Nội news',
            // and the Vietnamese letters are kept.
            Assert.Equal("Hà Nội news", document.AdditionProperties["Title"]);
            // Only the two category relations count, in relation order; the link and video
            // relations that also point at news do not.
            Assert.Equal(new object[] { "sport", "news" }, (IEnumerable<object>)document.AdditionProperties["AllCategoriesCode"]);
            Assert.Equal(new object[] { "hot" }, (IEnumerable<object>)document.AdditionProperties["Labels"]);
            var breadcrumb = Assert.Single((IEnumerable<object>)document.AdditionProperties["CategoryBreadcrumb"]);
            Assert.Equal("/sport", ((IDictionary<string, object>)breadcrumb)["url"]);
            Assert.Equal(article.Id, result.Id);
            Assert.Equal(host.App, result.ApplicationId);
            Assert.Equal(sport.Id, result.MainCategoryId);
            Assert.Equal("published", result.WorkflowState);
            // Authors are compared as (UserId, AuthorName) pairs, so the check does not depend on
            // Author having value equality.
            Assert.Equal(article.Authors.Select(x => (x.UserId, x.AuthorName)), result.Authors.Select(x => (x.UserId, x.AuthorName)));
            Assert.Equal(new[] { "sport", "news" }, result.GetRelatedCategories().Select(x => x.ObjectCode));
            // The main flag survives the round trip on the first category, sport.
            Assert.True(result.GetRelatedCategories()[0].IsMainCategory);
            Assert.Equal(link.ObjectId, Assert.Single(result.GetRelatedLinks()).ObjectId);
            Assert.Equal(video.ObjectId, Assert.Single(result.GetVideoLinks()).ObjectId);
        }

        [Fact]
        public async Task ArticleWhoseMainCategoryHasNoUrlGetsNoBreadcrumb()
        {
            using var host = new TestHost();
            var article = host.Article("Plain", TestHost.Relation(host.Category("sport"), main: true));

            // There is no Stored round trip here, so the property still holds the typed list the
            // converter put in, and the cast below relies on that.
            var document = await host.Get<ISearchDocumentConverter<ArticleBaseModel>>().ConvertToDocument(article);

            // An empty list is expected, not a missing key, because the dictionary indexer would
            // throw KeyNotFoundException if the converter left the key out.
            Assert.Empty((IEnumerable<PortalCategoryBreadcrumbModel>)document.AdditionProperties["CategoryBreadcrumb"]);
        }

        [Fact]
        public async Task CategoryComesBackWithMetadataBreadcrumbAndParent()
        {
            using var host = new TestHost();
            var root = host.Category("news");
            var middle = host.Category("world", root);
            // A three-level chain news → world → asia. URLs are saved below only for news and
            // world, so the leaf's own breadcrumb entry has no page.
            var leaf = host.Category("asia", middle);
            leaf.MetadataObjs = new List<MetadataObj> { new MetadataObj { FieldName = "Color", FieldValues = "red" } };
            // Metadata comes from two lists, MetadataObjs and MetadataContentObjs, and the asserts
            // below expect both fields, Color and TypeSysParam, in the document's single Metadata
            // dictionary.
            leaf.MetadataContentObjs = new List<MetadataObj> { new MetadataObj { FieldName = "TypeSysParam", FieldValues = "region" } };
            await host.Get<IUrlMngService>().SaveAsync(host.App, new UrlModel { RelatedObjectId = root.Id.ToString(), Uri = "/news" });
            await host.Get<IUrlMngService>().SaveAsync(host.App, new UrlModel { RelatedObjectId = middle.Id.ToString(), Uri = "/news/world" });
            var converter = host.Get<ISearchDocumentConverter<CategoryBaseModel>>();

            var rootDocument = Stored(await converter.ConvertToDocument(root));
            var document = Stored(await converter.ConvertToDocument(leaf));
            var result = await converter.ConvertToObject(document);

            // A category with no parent stores the empty Guid in its string form,
            // '00000000-0000-0000-0000-000000000000', and converting it back gives Guid.Empty.
            Assert.Equal(Guid.Empty.ToString(), rootDocument.AdditionProperties["ParentId"]);
            Assert.Equal(Guid.Empty, (await converter.ConvertToObject(rootDocument)).ParentId);
            Assert.Equal("red", document.Metadata["Color"]);
            Assert.Equal("region", document.Metadata["TypeSysParam"]);
            var breadcrumb = ((IEnumerable<object>)document.AdditionProperties["Breadcrumb"]).Cast<IDictionary<string, object>>().ToList();
            Assert.Equal(new object[] { "news", "world", "asia" }, breadcrumb.Select(x => x["code"]));
            // The breadcrumb runs from root to leaf. The leaf has no saved URL but keeps its entry
            // with an empty url, whereas in the article test above a main category without a URL
            // gives no breadcrumb entry at all.
            Assert.Equal(new object[] { "/news", "/news/world", "" }, breadcrumb.Select(x => x["url"]));
            Assert.Equal(leaf.Id, result.Id);
            Assert.Equal(middle.Id, result.ParentId);
            // Code, Name, CompletePath and IsPublish are checked as one tuple, so a failure
            // reports all four values at once, with Name expected to equal the code 'asia'.
            Assert.Equal(("asia", "asia", leaf.CompletePath, true), (result.Code, result.Name, result.CompletePath, result.IsPublish));
        }
    }
}
