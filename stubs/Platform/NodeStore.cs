// Stand-in for the maker's GALREVAN.FileManagementService, GALREVAN.NodeMng and GALREVAN.Metadata libraries (not published): query models and the CMS's in-memory node store.
using System.Collections.Concurrent;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Metadata.Models.Query;
using GALREVAN.NewsMng.Business.Models;

namespace GALREVAN.FileManagementService.Entities.Enums
{
    public enum NodeTypeEnum
    {
        File = 1
    }
}

namespace GALREVAN.FileManagementService.Models
{
    public class NodeBaseQueryModel
    {
        public Guid? Id { get; set; }
        public List<Guid> ListId { get; set; }
        public List<string> ListTextSearch { get; set; }
        public string FullTextSearch { get; set; }
        public Guid? OwnerId { get; set; }
        public List<string> Types { get; set; }
        public List<string> WorkflowState { get; set; }
        public List<string> Labels { get; set; }
        public bool IncludeFile { get; set; }
        public bool? IsSearchable { get; set; }
        public List<MetadataFilterQuery> MetaDataQueries { get; set; }
        public DateTime? LastModifiedDateFrom { get; set; }
        public DateTime? LastModifiedDateTo { get; set; }
        public DateTime? CreatedOnDateFrom { get; set; }
        public DateTime? CreatedOnDateTo { get; set; }
        public DateTime? PublishDateFrom { get; set; }
        public DateTime? PublishDateTo { get; set; }
        public string Sort { get; set; }
        public int? CurrentPage { get; set; }
        public int? PageSize { get; set; }
    }

    public class FlatNodeQueryModel : NodeBaseQueryModel
    {
        public bool? IsPublish { get; set; }
        public Guid? ParentId { get; set; }
        public string Filter { get; set; }
        public IEnumerable<string> Roles { get; set; }
        public IEnumerable<string> Users { get; set; }
    }

    public class NodeQueryModel : NodeBaseQueryModel
    {
        public GALREVAN.Framework.Entities.Enums.StatusEnum? Status { get; set; }
        public bool? IsPublish { get; set; }
        public Guid? ParentId { get; set; }
        public string Name { get; set; }
        public List<string> Codes { get; set; }
    }

    public class NodeModel
    {
        public string Code { get; set; }
        public List<MetadataObj> MetadataObj { get; set; }
    }
}

namespace GALREVAN.FileManagementService.Business
{
    public interface INodeStore<T> where T : ContentBaseModel
    {
        IEnumerable<T> ListAll(Guid applicationId);
        void Save(Guid applicationId, T item);
        void Delete(Guid applicationId, Guid id);
    }

    public class NodeStore<T> : INodeStore<T> where T : ContentBaseModel
    {
        private readonly ConcurrentDictionary<(Guid, Guid), T> _items = new ConcurrentDictionary<(Guid, Guid), T>();

        public IEnumerable<T> ListAll(Guid applicationId)
        {
            return _items.Where(x => x.Key.Item1 == applicationId).Select(x => x.Value).OrderBy(x => x.CreatedOnDate).ToList();
        }

        public void Save(Guid applicationId, T item)
        {
            item.ApplicationId = applicationId;
            _items[(applicationId, item.Id)] = item;
        }

        public void Delete(Guid applicationId, Guid id)
        {
            _items.TryRemove((applicationId, id), out _);
        }
    }

    // The CMS's categories.
    public interface INodeService : INodeStore<CategoryBaseModel>
    {
    }

    public class NodeService : NodeStore<CategoryBaseModel>, INodeService
    {
    }

    // The CMS's articles.
    public interface IFlatNodeService : INodeStore<ArticleBaseModel>
    {
    }

    public class FlatNodeService : NodeStore<ArticleBaseModel>, IFlatNodeService
    {
    }

    public interface INodeRepository
    {
        Task<IEnumerable<NodeModel>> ListAllAsync(Guid applicationId, NodeQueryModel queryModel);
    }

    public class NodeRepository : INodeRepository
    {
        private readonly INodeService _nodeService;

        public NodeRepository(INodeService nodeService)
        {
            _nodeService = nodeService;
        }

        public Task<IEnumerable<NodeModel>> ListAllAsync(Guid applicationId, NodeQueryModel queryModel)
        {
            var nodes = _nodeService.ListAll(applicationId).Where(x => queryModel.Codes == null || queryModel.Codes.Contains(x.Code));
            return Task.FromResult<IEnumerable<NodeModel>>(nodes.Select(x => new NodeModel { Code = x.Code, MetadataObj = x.MetadataObjs }).ToList());
        }
    }
}

namespace GALREVAN.NodeMng.Business
{
    public interface IWorkContentService
    {
    }

    public class WorkContentService : IWorkContentService
    {
    }
}

namespace GALREVAN.Metadata.Models
{
    public interface IMetadataObjs
    {
        List<MetadataObj> MetadataObjs { get; set; }
    }
}

namespace GALREVAN.Metadata.Models.Query
{
    public class MetadataFilterQuery
    {
        public string CombineOperators { get; set; }
        public string LinkCombineOperators { get; set; }
        public List<MetadataFilterObject> Filters { get; set; }
    }

    public class MetadataFilterObject
    {
        public string FieldName { get; set; }
        public string LinkCombineOperators { get; set; }
        public List<MetadataCompare> Compare { get; set; }
    }

    public class MetadataCompare
    {
        public string FieldOperator { get; set; }
        public string FieldValues { get; set; }
        public string DataType { get; set; }
    }
}
