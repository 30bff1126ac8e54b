using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;

namespace CRMHelpers
{
    /// <summary>
    /// Entity helper
    /// - Get the metadata of an entity by logical or display name
    /// - Get the metadata of a field
    /// - Get the records that a lookup value or a key names
    /// </summary>
    public class EntityHelper
    {
        #region Class members
        IOrganizationService CrmContext;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="service">Organization service or context</param>
        public EntityHelper(IOrganizationService service)
        {
            CrmContext = service;
        }
        #endregion

        //implementation

        public bool DoesEntityExistsbyLogicalName(string entityLogicalName)
        {
            return GetAllEntities(EntityFilters.Entity).Any(e => e.LogicalName == entityLogicalName);
        }

        public EntityMetadata GetEntityAttributesByLogicalName(string entityLogicalName)
        {
            return GetEntity(entityLogicalName, EntityFilters.Entity | EntityFilters.Attributes);
        }

        public EntityMetadata GetEntityByDisplayName(string displayName)
        {
            // Any language's label of the entity may match the sheet name.
            var entity = GetAllEntities(EntityFilters.Entity).FirstOrDefault(e => e.DisplayName != null
                && e.DisplayName.LocalizedLabels.Any(l => l.Label == displayName));
            return entity == null ? null : GetEntityAttributesByLogicalName(entity.LogicalName);
        }

        public EntityMetadata GetEntityRelationShipByLogicalName(string entityLogicalName)
        {
            return GetEntity(entityLogicalName, EntityFilters.Entity | EntityFilters.Relationships);
        }

        public EntityMetadata GetEntityByLogicalName(string entityLogicalName)
        {
            return GetEntity(entityLogicalName, EntityFilters.Entity);
        }

        public AttributeMetadata getAttribute(string entityLogicalName, string fieldName)
        {
            return ((RetrieveAttributeResponse)CrmContext.Execute(new RetrieveAttributeRequest
            {
                EntityLogicalName = entityLogicalName,
                LogicalName = fieldName
            })).AttributeMetadata;
        }

        public PicklistAttributeMetadata GetPicklistofField(string entityLogicalName, string fieldName)
        {
            return (PicklistAttributeMetadata)getAttribute(entityLogicalName, fieldName);
        }

        public BooleanAttributeMetadata GetBooleanlistofField(string entityLogicalName, string fieldName)
        {
            return (BooleanAttributeMetadata)getAttribute(entityLogicalName, fieldName);
        }

        public StatusAttributeMetadata GetStatustofField(string entityLogicalName, string fieldName)
        {
            return (StatusAttributeMetadata)getAttribute(entityLogicalName, fieldName);
        }

        /// <summary>
        /// The records that a lookup value names: in each target of the lookup, the records whose
        /// primary name is the value, or whose id is the value where it is an id.
        /// </summary>
        public List<Entity> getRelatedObject(EntityMetadata entity, string lookupAttribute, string value)
        {
            var relatedObjects = new List<Entity>();
            Guid id;
            var isId = Guid.TryParse(value, out id);
            foreach (var relationship in entity.ManyToOneRelationships.Where(r => r.ReferencingAttribute == lookupAttribute))
            {
                var target = GetEntityByLogicalName(relationship.ReferencedEntity);
                var query = new QueryExpression(target.LogicalName) { ColumnSet = new ColumnSet(true) };
                if (isId)
                {
                    query.Criteria.AddCondition(target.PrimaryIdAttribute, ConditionOperator.Equal, id);
                }
                else
                {
                    query.Criteria.AddCondition(target.PrimaryNameAttribute, ConditionOperator.Equal, value);
                }
                relatedObjects.AddRange(CrmContext.RetrieveMultiple(query).Entities);
            }
            return relatedObjects;
        }

        /// <summary>
        /// The entity's own records whose attribute is the value; null where there is none.
        /// </summary>
        public List<Entity> getRelatedEntity(EntityMetadata entity, string value, string attribute)
        {
            var query = new QueryExpression(entity.LogicalName) { ColumnSet = new ColumnSet(attribute) };
            query.Criteria.AddCondition(attribute, ConditionOperator.Equal, value);
            var records = CrmContext.RetrieveMultiple(query).Entities.ToList();
            return records.Count == 0 ? null : records;
        }

        protected EntityMetadata GetEntity(string entityLogicalName, EntityFilters filters)
        {
            return ((RetrieveEntityResponse)CrmContext.Execute(new RetrieveEntityRequest
            {
                LogicalName = entityLogicalName,
                EntityFilters = filters
            })).EntityMetadata;
        }

        protected EntityMetadata[] GetAllEntities(EntityFilters filters)
        {
            return ((RetrieveAllEntitiesResponse)CrmContext.Execute(new RetrieveAllEntitiesRequest
            {
                EntityFilters = filters
            })).EntityMetadata;
        }
    }
}
