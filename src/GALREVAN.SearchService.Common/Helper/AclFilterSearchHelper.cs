/*
 * Builds Elasticsearch query clauses through the NEST client to restrict search documents by
 * access control and ownership. ACL clauses match a user or role against an ACL item's id or code
 * together with its object type, and they are wrapped in one nested query over the ACL object.
 * Role clauses match related role codes by substring, and owner clauses match owner ids exactly.
 */
using Nest;
using GALREVAN.Framework.Entities.Enums;
using GALREVAN.SearchService.Entities;
using System.Collections.Generic;
using System.Linq;

namespace GALREVAN.SearchService.Common.Helper
{
    public class AclFilterSearchHelper
    {
        public static QueryContainer BuildUserRoleSearchQuery(IEnumerable<string> queryUsers, IEnumerable<string> queryRoles, bool includeEmptyACL)
        {
            var searchQueryList = new List<QueryContainer>();

            var roleQuery = BuildUsersOrRolesSearchQuery(queryRoles, ObjectType.Role);
            searchQueryList.AddRange(roleQuery);

            var userQuery = BuildUsersOrRolesSearchQuery(queryUsers, ObjectType.User);
            searchQueryList.AddRange(userQuery);

            if (includeEmptyACL)
            {
                // The negated exists query adds a clause that matches documents with no ACL items
                // at all.
                var emptyAclFilter = !new ExistsQuery()
                {
                    Field = Infer.Field<SearchDocument>(x => x.ACLObject.ACLItems)
                };
                searchQueryList.Add(emptyAclFilter);
            }

            // The clauses go in Should with nothing in Must, so a document passes when at least
            // one role, user or empty-ACL clause matches within the nested ACL object.
            var nestedQuery = new NestedQuery()
            {
                Name = "acl_item_query",
                Path = Infer.Field<SearchDocument>(x => x.ACLObject),
                Query = new BoolQuery()
                {
                    Should = searchQueryList
                }
            };

            return nestedQuery;
        }

        public static List<QueryContainer> BuildRoleOwnerSearchQuery(IEnumerable<string> queryRoles, IEnumerable<string> queryUsers)
        {
            // Owners are matched by an exact keyword terms query on OwnerId, which is added only
            // when a user list is given.
            var searchQueryList = BuildRelatedRolesSearchQuery(queryRoles);
            if (queryUsers != null)
            {
                searchQueryList.Add(new TermsQuery
                {
                    Field = Infer.Field<SearchDocument>(x => x.OwnerId.Suffix("keyword")),
                    Terms = queryUsers
                });
            }

            return searchQueryList;
        }

        public static List<QueryContainer> BuildRelatedRolesSearchQuery(IEnumerable<string> relatedRoles)
        {
            var searchQueryList = new List<QueryContainer>();
            if (relatedRoles == null)
            {
                return searchQueryList;
            }

            foreach (var item in relatedRoles)
            {
                // Each role becomes a wildcard on the RelatedRoleCode subfield; role "EDITOR"
                // gives "*EDITOR*", which also matches any longer code that contains it.
                searchQueryList.Add(new WildcardQuery()
                {
                    Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix("RelatedRoleCode")),
                    Value = "*" + item + "*"
                });
            }

            return searchQueryList;
        }

        public static List<QueryContainer> BuildUsersOrRolesSearchQuery(IEnumerable<string> userOrRoles, ObjectType objectType)
        {
            // Null or empty input yields no clauses, so this kind of principal adds nothing to the
            // Should list.
            if (userOrRoles == null || !userOrRoles.Any())
            {
                return new List<QueryContainer>();
            }

            // First() only lets the expression reach an item's properties; NEST turns the
            // expression into a field path and never evaluates it as a call.
            var termQuery = new TermQuery
            {
                Field = Infer.Field<SearchDocument>(x => x.ACLObject.ACLItems.First().ObjectType),
                Value = objectType,
            };

            var searchQueryList = new List<QueryContainer>
            {
                new TermsQuery
                {
                    // Each call gives two clauses, so a value matches by ObjectId or by
                    // ObjectCode, each ANDed with the object type so that a role value cannot
                    // match a user entry.
                    Field = Infer.Field<SearchDocument>(x => x.ACLObject.ACLItems.First().ObjectId.Suffix("keyword")),
                    Terms = userOrRoles
                } && termQuery,
                new TermsQuery
                {
                    Field = Infer.Field<SearchDocument>(x => x.ACLObject.ACLItems.First().ObjectCode.Suffix("keyword")),
                    Terms = userOrRoles
                } && termQuery
            };

            return searchQueryList;
        }


    }
}
