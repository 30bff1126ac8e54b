// Stand-in for a Microsoft Dynamics CRM server, which can't be had here: one organization held
// in memory, loaded from organizations/<OrganizationName>.xml beside the program. Every answer is
// computed from that data: metadata, records and the messages that ExcelToDynamicsCRM sends.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;

namespace CrmServer
{
    /// <summary>
    /// Answers organization-service calls from one organization held in memory: entity and
    /// attribute definitions are XML elements, records sit per entity in dictionaries keyed by id,
    /// and metadata, query results and the supported messages are all computed from them. Every
    /// write goes through Merge, which checks each value's type and string length against its
    /// attribute definition before changing anything, so a failing write leaves the record as it
    /// was. Reads return new Entity objects holding only the requested columns.
    /// </summary>
    public class OrganizationService : IOrganizationService
    {
        private readonly Dictionary<string, XElement> entities;
        private readonly Dictionary<string, Dictionary<Guid, Entity>> records = new Dictionary<string, Dictionary<Guid, Entity>>();
        private readonly Guid userId;
        private readonly Guid organizationId;
        private readonly int localeId;

        /// <summary>
        /// The organization of organizations/<paramref name="organizationName"/>.xml beside the program.
        /// </summary>
        public static OrganizationService Connect(string organizationName)
        {
            var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "organizations", organizationName + ".xml");
            if (!File.Exists(file))
            {
                throw new InvalidOperationException("The organization " + organizationName + " does not exist on this server.");
            }
            return new OrganizationService(XElement.Load(file));
        }

        public OrganizationService(XElement organization)
        {
            entities = organization.Elements("entity").ToDictionary(e => (string)e.Attribute("name"));
            userId = (Guid)organization.Attribute("user");
            foreach (var entity in entities.Values)
            {
                records[(string)entity.Attribute("name")] = new Dictionary<Guid, Entity>();
            }
            foreach (var entity in entities.Values)
            {
                foreach (var row in entity.Elements("record"))
                {
                    var record = new Entity((string)entity.Attribute("name"));
                    foreach (var value in row.Attributes())
                    {
                        record[value.Name.LocalName] = Parse(AttributeOf(record.LogicalName, value.Name.LocalName), value.Value);
                    }
                    record.Id = record.GetAttributeValue<Guid>((string)entity.Attribute("id"));
                    records[record.LogicalName][record.Id] = record;
                }
            }
            var organizationRecord = records["organization"].Values.First();
            organizationId = organizationRecord.Id;
            localeId = organizationRecord.GetAttributeValue<int>("localeid");
        }

        #region Records
        /// <summary>
        /// Only createdon is stamped here, while the real service also fills fields such as
        /// createdby and modifiedon on create.
        /// </summary>
        public Guid Create(Entity entity)
        {
            var id = entity.Id != Guid.Empty ? entity.Id : Guid.NewGuid();
            var record = new Entity(entity.LogicalName) { Id = id };
            record[(string)EntityOf(entity.LogicalName).Attribute("id")] = id;
            record["createdon"] = DateTime.UtcNow;
            Merge(record, entity);
            records[entity.LogicalName][id] = record;
            return id;
        }

        /// <summary>
        /// No modifiedon or modifiedby is set here, while the real service stamps them on each
        /// update.
        /// </summary>
        public void Update(Entity entity)
        {
            Merge(Find(entity.LogicalName, entity.Id), entity);
        }

        public void Delete(string entityName, Guid id)
        {
            Find(entityName, id);
            records[entityName].Remove(id);
        }

        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet)
        {
            return Copy(Find(entityName, id), columnSet);
        }

        /// <summary>
        /// Only a QueryExpression is accepted, unlike the real service, which also takes
        /// FetchExpression and QueryByAttribute; orders, link entities and TopCount are ignored
        /// here, and all matches come back at once where the real service returns them a page at a
        /// time.
        /// </summary>
        public EntityCollection RetrieveMultiple(QueryBase query)
        {
            var expression = query as QueryExpression;
            if (expression == null)
            {
                throw new NotSupportedException("Only a QueryExpression is supported.");
            }
            EntityOf(expression.EntityName);
            var found = records[expression.EntityName].Values
                .Where(r => Matches(r, expression.Criteria))
                .Select(r => Copy(r, expression.ColumnSet));
            return new EntityCollection(found.ToList()) { EntityName = expression.EntityName };
        }

        /// <summary>
        /// Throws here, where the real service links the records through the relationship;
        /// Disassociate below likewise throws instead of unlinking them.
        /// </summary>
        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            throw new NotSupportedException();
        }

        public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            throw new NotSupportedException();
        }

        private Entity Find(string entityName, Guid id)
        {
            EntityOf(entityName);
            Entity record;
            if (!records[entityName].TryGetValue(id, out record))
            {
                throw Fault(entityName + " With Id = " + id + " Does Not Exist");
            }
            return record;
        }

        /// <summary>
        /// The type of value that each kind of attribute takes.
        /// </summary>
        private static readonly Dictionary<AttributeTypeCode, Type> ValueTypes = new Dictionary<AttributeTypeCode, Type>
        {
            { AttributeTypeCode.String, typeof(string) }, { AttributeTypeCode.Memo, typeof(string) },
            { AttributeTypeCode.Integer, typeof(int) }, { AttributeTypeCode.BigInt, typeof(long) },
            { AttributeTypeCode.Decimal, typeof(decimal) }, { AttributeTypeCode.Money, typeof(Money) },
            { AttributeTypeCode.Double, typeof(double) }, { AttributeTypeCode.DateTime, typeof(DateTime) },
            { AttributeTypeCode.Boolean, typeof(bool) }, { AttributeTypeCode.Uniqueidentifier, typeof(Guid) },
            { AttributeTypeCode.Picklist, typeof(OptionSetValue) }, { AttributeTypeCode.State, typeof(OptionSetValue) },
            { AttributeTypeCode.Status, typeof(OptionSetValue) }, { AttributeTypeCode.Lookup, typeof(EntityReference) },
            { AttributeTypeCode.Customer, typeof(EntityReference) }, { AttributeTypeCode.Owner, typeof(EntityReference) }
        };

        private void Merge(Entity record, Entity changes)
        {
            foreach (var attribute in changes.Attributes)
            {
                var definition = AttributeOf(changes.LogicalName, attribute.Key);
                Type valueType;
                if (attribute.Value != null && ValueTypes.TryGetValue(TypeOf(definition), out valueType) && attribute.Value.GetType() != valueType)
                {
                    throw Fault("Incorrect attribute value type " + attribute.Value.GetType() + " for the '" + attribute.Key + "' attribute, which takes " + valueType + ".");
                }
                var maxLength = (int?)definition.Attribute("maxlength");
                if (maxLength != null && attribute.Value is string && ((string)attribute.Value).Length > maxLength)
                {
                    throw Fault("The length of the '" + attribute.Key + "' attribute of the '" + changes.LogicalName + "' entity exceeded the maximum allowed length of '" + maxLength + "'.");
                }
            }
            foreach (var attribute in changes.Attributes)
            {
                record[attribute.Key] = attribute.Value;
            }
        }

        private static Entity Copy(Entity record, ColumnSet columnSet)
        {
            var copy = new Entity(record.LogicalName) { Id = record.Id };
            foreach (var attribute in record.Attributes.Where(a => columnSet == null || columnSet.AllColumns || columnSet.Columns.Contains(a.Key)))
            {
                copy[attribute.Key] = attribute.Value;
            }
            return copy;
        }

        private bool Matches(Entity record, FilterExpression filter)
        {
            var results = filter.Conditions.Select(c => Matches(record, c)).Concat(filter.Filters.Select(f => Matches(record, f))).ToList();
            if (results.Count == 0)
            {
                return true;
            }
            return filter.FilterOperator == LogicalOperator.And ? results.All(r => r) : results.Any(r => r);
        }

        private bool Matches(Entity record, ConditionExpression condition)
        {
            AttributeOf(record.LogicalName, condition.AttributeName);
            var value = record.Contains(condition.AttributeName) ? Text(record[condition.AttributeName]) : null;
            // Only Equal, Like and EqualUserId are handled; the real service supports many more
            // operators, which throw here.
            switch (condition.Operator)
            {
                case ConditionOperator.Equal:
                    return value != null && string.Equals(value, Text(condition.Values[0]), StringComparison.OrdinalIgnoreCase);
                case ConditionOperator.Like:
                    // Only % is a wildcard here; in the real service's LIKE, _ also matches any
                    // single character, but here it matches only itself.
                    return value != null && Regex.IsMatch(value, "^" + Regex.Escape(Text(condition.Values[0])).Replace("%", ".*") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                case ConditionOperator.EqualUserId:
                    return value == Text(userId);
                default:
                    throw new NotSupportedException("The condition operator " + condition.Operator + " is not supported.");
            }
        }

        /// <summary>
        /// A value as the text that conditions compare.
        /// </summary>
        private static string Text(object value)
        {
            if (value is EntityReference)
            {
                value = ((EntityReference)value).Id;
            }
            if (value is OptionSetValue)
            {
                value = ((OptionSetValue)value).Value;
            }
            if (value is Money)
            {
                value = ((Money)value).Value;
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
        #endregion

        #region Messages
        /// <summary>
        /// Only WhoAmI, the three metadata retrievals, Create, Update and Assign are answered; the
        /// real service handles many other messages, which throw at the end here.
        /// </summary>
        public OrganizationResponse Execute(OrganizationRequest request)
        {
            if (request is WhoAmIRequest)
            {
                // BusinessUnitId is always empty here, while the real service returns the caller's
                // business unit.
                return Response(new WhoAmIResponse(), "UserId", userId, "OrganizationId", organizationId, "BusinessUnitId", Guid.Empty);
            }
            if (request is RetrieveAllEntitiesRequest)
            {
                var filters = ((RetrieveAllEntitiesRequest)request).EntityFilters;
                return Response(new RetrieveAllEntitiesResponse(), "EntityMetadata", entities.Keys.Select(e => EntityMetadata(e, filters)).ToArray());
            }
            if (request is RetrieveEntityRequest)
            {
                var retrieveEntity = (RetrieveEntityRequest)request;
                return Response(new RetrieveEntityResponse(), "EntityMetadata", EntityMetadata(retrieveEntity.LogicalName, retrieveEntity.EntityFilters));
            }
            if (request is RetrieveAttributeRequest)
            {
                var retrieveAttribute = (RetrieveAttributeRequest)request;
                return Response(new RetrieveAttributeResponse(), "AttributeMetadata", AttributeMetadata(retrieveAttribute.EntityLogicalName, AttributeOf(retrieveAttribute.EntityLogicalName, retrieveAttribute.LogicalName)));
            }
            if (request is CreateRequest)
            {
                return Response(new CreateResponse(), "id", Create(((CreateRequest)request).Target));
            }
            if (request is UpdateRequest)
            {
                Update(((UpdateRequest)request).Target);
                return new UpdateResponse();
            }
            if (request is AssignRequest)
            {
                var assign = (AssignRequest)request;
                // The assignee is stored without checking that it exists, which the real service
                // does check.
                Find(assign.Target.LogicalName, assign.Target.Id)["ownerid"] = assign.Assignee;
                return new AssignResponse();
            }
            throw new NotSupportedException("The message " + request.RequestName + " is not supported.");
        }

        private static OrganizationResponse Response(OrganizationResponse response, params object[] results)
        {
            for (var i = 0; i < results.Length; i += 2)
            {
                response.Results[(string)results[i]] = results[i + 1];
            }
            return response;
        }

        private static FaultException<OrganizationServiceFault> Fault(string message)
        {
            return new FaultException<OrganizationServiceFault>(new OrganizationServiceFault { Message = message }, new FaultReason(message));
        }
        #endregion

        #region Metadata
        private XElement EntityOf(string entityName)
        {
            XElement entity;
            if (entityName == null || !entities.TryGetValue(entityName, out entity))
            {
                throw Fault("Could not find an entity with name " + entityName);
            }
            return entity;
        }

        private XElement AttributeOf(string entityName, string attributeName)
        {
            var attribute = EntityOf(entityName).Elements("attribute").FirstOrDefault(a => (string)a.Attribute("name") == attributeName);
            if (attribute == null)
            {
                throw Fault("'" + entityName + "' entity doesn't contain attribute with Name = '" + attributeName + "'");
            }
            return attribute;
        }

        private static AttributeTypeCode TypeOf(XElement attribute)
        {
            return (AttributeTypeCode)Enum.Parse(typeof(AttributeTypeCode), (string)attribute.Attribute("type"));
        }

        private static string[] TargetsOf(XElement attribute)
        {
            return ((string)attribute.Attribute("targets") ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private EntityMetadata EntityMetadata(string entityName, EntityFilters filters)
        {
            var entity = EntityOf(entityName);
            var metadata = new EntityMetadata { LogicalName = entityName, SchemaName = entityName, DisplayName = Label(entity) };
            Set(metadata, "PrimaryIdAttribute", (string)entity.Attribute("id"));
            Set(metadata, "PrimaryNameAttribute", (string)entity.Attribute("primaryname"));
            if ((filters & EntityFilters.Attributes) != 0)
            {
                Set(metadata, "Attributes", entity.Elements("attribute").Select(a => AttributeMetadata(entityName, a)).ToArray());
            }
            // Only ManyToOneRelationships is filled, from the lookups' targets; the real service
            // also returns the OneToMany and ManyToMany relationships for this filter.
            if ((filters & EntityFilters.Relationships) != 0)
            {
                var relationships = from attribute in entity.Elements("attribute")
                                    from target in TargetsOf(attribute)
                                    select new OneToManyRelationshipMetadata
                                    {
                                        SchemaName = target + "_" + entityName + "_" + (string)attribute.Attribute("name"),
                                        ReferencedEntity = target,
                                        ReferencedAttribute = (string)EntityOf(target).Attribute("id"),
                                        ReferencingEntity = entityName,
                                        ReferencingAttribute = (string)attribute.Attribute("name")
                                    };
                Set(metadata, "ManyToOneRelationships", relationships.ToArray());
            }
            return metadata;
        }

        private AttributeMetadata AttributeMetadata(string entityName, XElement attribute)
        {
            var type = TypeOf(attribute);
            var options = new OptionMetadataCollection(attribute.Elements("option").Select(o => new OptionMetadata(Label(o), (int)o.Attribute("value"))).ToList());
            AttributeMetadata metadata;
            switch (type)
            {
                case AttributeTypeCode.Picklist: metadata = new PicklistAttributeMetadata { OptionSet = new OptionSetMetadata(options) }; break;
                case AttributeTypeCode.State: metadata = new StateAttributeMetadata { OptionSet = new OptionSetMetadata(options) }; break;
                case AttributeTypeCode.Status: metadata = new StatusAttributeMetadata { OptionSet = new OptionSetMetadata(options) }; break;
                case AttributeTypeCode.Boolean:
                    metadata = new BooleanAttributeMetadata(new BooleanOptionSetMetadata(options.First(o => o.Value == 1), options.First(o => o.Value == 0)));
                    break;
                case AttributeTypeCode.Lookup:
                case AttributeTypeCode.Customer:
                case AttributeTypeCode.Owner: metadata = new LookupAttributeMetadata { Targets = TargetsOf(attribute) }; break;
                case AttributeTypeCode.String: metadata = new StringAttributeMetadata(); break;
                case AttributeTypeCode.Memo: metadata = new MemoAttributeMetadata(); break;
                case AttributeTypeCode.Integer: metadata = new IntegerAttributeMetadata(); break;
                case AttributeTypeCode.BigInt: metadata = new BigIntAttributeMetadata(); break;
                case AttributeTypeCode.Decimal: metadata = new DecimalAttributeMetadata(); break;
                case AttributeTypeCode.Money: metadata = new MoneyAttributeMetadata(); break;
                case AttributeTypeCode.Double: metadata = new DoubleAttributeMetadata(); break;
                case AttributeTypeCode.DateTime: metadata = new DateTimeAttributeMetadata(); break;
                case AttributeTypeCode.Uniqueidentifier: metadata = new UniqueIdentifierAttributeMetadata(); break;
                case AttributeTypeCode.EntityName: metadata = new EntityNameAttributeMetadata(); break;
                default: throw new NotSupportedException("The attribute type " + type + " is not supported.");
            }
            metadata.LogicalName = (string)attribute.Attribute("name");
            metadata.SchemaName = metadata.LogicalName;
            metadata.DisplayName = Label(attribute);
            metadata.IsValidForCreate = (bool?)attribute.Attribute("create") ?? true;
            metadata.IsValidForUpdate = (bool?)attribute.Attribute("update") ?? true;
            Set(metadata, "AttributeType", type);
            Set(metadata, "EntityLogicalName", entityName);
            return metadata;
        }

        /// <summary>
        /// The label of an element: "label" in English (1033), "label.NNNN" in language NNNN. The
        /// user's label is the one in the organization's language, else the English one.
        /// </summary>
        private Label Label(XElement element)
        {
            var label = new Label();
            foreach (var text in element.Attributes().Where(a => a.Name.LocalName == "label" || a.Name.LocalName.StartsWith("label.")))
            {
                var language = text.Name.LocalName == "label" ? 1033 : int.Parse(text.Name.LocalName.Substring(6), CultureInfo.InvariantCulture);
                label.LocalizedLabels.Add(new LocalizedLabel(text.Value, language));
            }
            label.UserLocalizedLabel = label.LocalizedLabels.FirstOrDefault(l => l.LanguageCode == localeId) ?? label.LocalizedLabels.FirstOrDefault(l => l.LanguageCode == 1033);
            return label;
        }

        private static void Set(object metadata, string property, object value)
        {
            metadata.GetType().GetProperty(property).SetValue(metadata, value);
        }

        /// <summary>
        /// A record's value in the data file, typed by its attribute.
        /// </summary>
        private object Parse(XElement attribute, string text)
        {
            var invariant = CultureInfo.InvariantCulture;
            switch (TypeOf(attribute))
            {
                case AttributeTypeCode.Integer: return int.Parse(text, invariant);
                case AttributeTypeCode.BigInt: return long.Parse(text, invariant);
                case AttributeTypeCode.Decimal: return decimal.Parse(text, invariant);
                case AttributeTypeCode.Money: return new Money(decimal.Parse(text, invariant));
                case AttributeTypeCode.Double: return double.Parse(text, invariant);
                case AttributeTypeCode.DateTime: return DateTime.Parse(text, invariant, DateTimeStyles.RoundtripKind);
                case AttributeTypeCode.Boolean: return bool.Parse(text);
                case AttributeTypeCode.Picklist:
                case AttributeTypeCode.State:
                case AttributeTypeCode.Status: return new OptionSetValue(int.Parse(text, invariant));
                case AttributeTypeCode.Uniqueidentifier: return Guid.Parse(text);
                case AttributeTypeCode.Lookup:
                case AttributeTypeCode.Customer:
                case AttributeTypeCode.Owner:
                    // The record is looked up among the targets' rows; an owner row names its own type.
                    var id = Guid.Parse(text);
                    var row = (from target in TargetsOf(attribute)
                               from record in EntityOf(target).Elements("record")
                               where (Guid)record.Attribute((string)EntityOf(target).Attribute("id")) == id
                               select new { target, record }).First();
                    return new EntityReference((string)row.record.Attribute("owneridtype") ?? row.target, id);
                default: return text;
            }
        }
        #endregion
    }
}
