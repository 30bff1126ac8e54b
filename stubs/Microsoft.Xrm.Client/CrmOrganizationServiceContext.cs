// Replacement for Microsoft.Xrm.Client, which NuGet does not serve. It holds only what
// ExcelToDynamicsCRM calls: the service context and the entity extensions.
using System;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Query;

namespace Microsoft.Xrm.Client
{
    /// <summary>
    /// Service context: Create and Update only queue the change, and the inherited SaveChanges
    /// sends it. Retrieve, RetrieveMultiple and Execute go straight to the service.
    /// </summary>
    public class CrmOrganizationServiceContext : OrganizationServiceContext, IOrganizationService
    {
        private readonly IOrganizationService service;

        public CrmOrganizationServiceContext(IOrganizationService service) : base(service)
        {
            this.service = service;
        }

        public Guid Create(Entity entity)
        {
            // The base context's own id creation needs Windows' Rpcrt4, so the id is given here.
            if (entity.Id == Guid.Empty)
            {
                entity.Id = Guid.NewGuid();
            }
            AddObject(entity);
            return entity.Id;
        }

        public void Update(Entity entity)
        {
            Attach(entity);
            UpdateObject(entity);
        }

        /// <summary>
        /// Once SaveChanges has sent the queue, the context forgets it, so that a change that
        /// failed is not sent again with the next ones.
        /// </summary>
        protected override void OnSaveChanges(SaveChangesResultCollection results)
        {
            base.OnSaveChanges(results);
            ClearChanges();
        }

        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet)
        {
            return service.Retrieve(entityName, id, columnSet);
        }

        public EntityCollection RetrieveMultiple(QueryBase query)
        {
            return service.RetrieveMultiple(query);
        }

        public void Delete(string entityName, Guid id)
        {
            service.Delete(entityName, id);
        }

        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            service.Associate(entityName, entityId, relationship, relatedEntities);
        }

        public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            service.Disassociate(entityName, entityId, relationship, relatedEntities);
        }
    }

    public static class EntityExtensions
    {
        /// <summary>
        /// The attribute's value, or null where the entity lacks it.
        /// </summary>
        public static object GetAttributeValue(this Entity entity, string attributeLogicalName)
        {
            object value;
            return entity.Attributes.TryGetValue(attributeLogicalName, out value) ? value : null;
        }

        /// <summary>
        /// Sets the attribute's value; Entity's own SetAttributeValue is protected.
        /// </summary>
        public static void SetAttributeValue(this Entity entity, string attributeLogicalName, object value)
        {
            entity[attributeLogicalName] = value;
        }
    }
}

// MainForm and SearchForm import these two namespaces but call nothing of them; a namespace
// is seen from another assembly only where it holds a type.
namespace Microsoft.Xrm.Client.Services
{
    internal static class NamespaceHolder
    {
    }
}

namespace Microsoft.Xrm.Client.Messages
{
    internal static class NamespaceHolder
    {
    }
}
