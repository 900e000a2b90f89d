/*
 * Builds one table import step from an XML element. The element name gives the table, and
 * attributes give the field prefix, sort order, action and the names of the key and search fields.
 * Child Set, Get and Row elements give the field lists, each field named with an ADK_<prefix>_
 * form so it can later be resolved through the API constant map. Set and Row fields get values
 * through Field.ParseValue with the variables dictionary, and any without a value are dropped; Get
 * fields are kept without values. All state is fixed in the constructor and only read afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Selletec.ErpLink.VismaSpcs
{
    /// <summary>
    /// It defines operations that must be done with a DB table.
    /// </summary>
    internal class Component
    {
        private const string API_PREFIX = "ADK_";
        private const string FIELD_PREFIX_ATTRIBUTE = "fieldPrefix";
        private const string KEY_FIELD_ATTRIBUTE = "key";
        private const string SEARCH_FIELD_ATTRIBUTE = "searchField";
        private const string TABLE_API_PREFIX = "ADK_DB_";
        private const string ACTION_ATTRIBUTE = "action";
        /// <summary>
        /// Used when the element has no action attribute.
        /// </summary>
        private const ComponentImportAction DEFAULT_ACTION = ComponentImportAction.CreateOrUpdate;
        private const string SORT_ORDER_ATTRIBUTE = "sortOrder";
        private readonly string _name;
        private readonly string _fieldApiPrefix;
        private readonly string _sortOrder;
        private readonly Field _keyField;
        private readonly Field _searchField;
        private readonly Field[] _retrievedFields;
        private readonly Field[] _updatedFields;
        private readonly Field[][] _updatedRows;
        private readonly ComponentImportAction _action;

        /// <summary>
        /// Component name, e.g. CUST, CUSI, SIST, ARTI.
        /// It corresponds to appropriate Visma Standard API table name, e.g. 'CUST'
        /// corresponds to 'ADK_DB_CUST'.
        /// </summary>
        public string Name { get { return _name; } }

        /// <summary>
        /// Constructs Visma Standard API name for table display name, e.g. 'ADK_DB_CUST'
        /// for table 'Client'.
        /// </summary>
        public string ApiName { get { return TABLE_API_PREFIX + Name; } }

        /// <summary>
        /// Defines, which fields should be used for searching of records or
        /// updating of records.
        /// </summary>
        public Field KeyField { get { return _keyField; } }

        /// <summary>
        /// Defines fields for creating record or for updating record.
        /// </summary>
        public Field[] UpdatedFields
        {
            // Throws rather than returning null, so callers that need Set fields fail with the
            // component name in the message.
            get
            {
                if (_updatedFields == null)
                    throw new InvalidOperationException(String.Format(
                                            "Component does not have fields for import. [Name: \"{0}\"]",
                                            _name));
                return _updatedFields;
            }
        }

        public Field[][] UpdatedRows
        {
            get
            {
                // Null here means the element had no Row children.
                if (_updatedRows == null)
                    throw new InvalidOperationException(String.Format(
                                            "Component does not have rows for import. [Name: \"{0}\"]",
                                            _name));
                return _updatedRows;
            }
        }

        /// <summary>
        /// Defines fields for retrieving from database by some parameters.
        /// </summary>
        public Field[] RetrievedFields { get { return _retrievedFields; } }
        public ComponentImportAction Action { get { return _action; } }
        public string SortOrder { get { return _sortOrder; } }
        public Field SearchField { get { return _searchField; } }

        /// <param name="element">element name defines table name</param>
        public Component(XmlElement element, Dictionary<string, object> variables)
        {
            if (element == null)
                throw new ArgumentNullException("element");

            _name = element.Name.ToUpperInvariant();
            // Example: an element named Cust with fieldPrefix CUST gives Name CUST and field
            // prefix ADK_CUST_.
            _fieldApiPrefix = API_PREFIX + XmlHelper.GetAttribute(element, FIELD_PREFIX_ATTRIBUTE, Name) + "_";
            _sortOrder = XmlHelper.GetAttribute(element, SORT_ORDER_ATTRIBUTE, false);

            _updatedRows = GetRows(element, _fieldApiPrefix, variables);
            // element["Set"] is the first child element named Set, or null when there is none,
            // which leaves the list null and makes UpdatedFields throw.
            _updatedFields = GetFields(element["Set"], _fieldApiPrefix, variables, true);
            _retrievedFields = GetFields(element["Get"], _fieldApiPrefix, variables, false);

            // Key and search fields are looked up by name among the Set fields only, so a name
            // that is not in Set with a value is not found there.
            _keyField = element.HasAttribute(KEY_FIELD_ATTRIBUTE) ?
                            Field.Find(_updatedFields, element.GetAttribute(KEY_FIELD_ATTRIBUTE)) :
                            null;
            _searchField = element.HasAttribute(SEARCH_FIELD_ATTRIBUTE) ?
                            Field.Find(_updatedFields, element.GetAttribute(SEARCH_FIELD_ATTRIBUTE)) :
                            null;
            // Enum.Parse is case-sensitive here, so the attribute must match a
            // ComponentImportAction member name exactly.
            _action = (ComponentImportAction)Enum.Parse(typeof(ComponentImportAction),
                                                        XmlHelper.GetAttribute(element, ACTION_ATTRIBUTE, DEFAULT_ACTION.ToString()));
        }

        private static Field[][] GetRows(XmlNode componentElement, string fieldApiPrefix, Dictionary<string, object> variables)
        {
            // Only direct Row children are taken; each becomes one field array, in document order.
            XmlNodeList rowElements = componentElement.SelectNodes("Row");
            if (rowElements == null) return null;
            // No rows gives null rather than an empty array, so UpdatedRows throws for such a
            // component.
            if (rowElements.Count == 0) return null;

            List<Field[]> result = new List<Field[]>(rowElements.Count);
            foreach (XmlElement rowElement in rowElements)
            {
                result.Add(GetFields(rowElement, fieldApiPrefix, variables, true));
            }
            return result.ToArray();
        }

        private static Field[] GetFields(XmlNode fieldsContainer,
                                         string fieldApiPrefix,
                                         Dictionary<string, object> variables,
                                         bool parseValue
                                         )
        {
            if (fieldsContainer == null) return null;

            var result = new List<Field>();
            foreach (XmlNode node in fieldsContainer.ChildNodes)
            {
                var element = node as XmlElement;
                // Text and comment nodes between field elements are skipped.
                if (element == null) continue;

                var field = new Field(element, fieldApiPrefix);
                if (parseValue)
                {
                    field.ParseValue(element, variables);
                    // Fields left without a value are dropped, so the result can be shorter than
                    // the number of child elements.
                    if (!(field.HasValue))
                        continue;
                }
                result.Add(field);
            }

            return result.ToArray();
        }
    }
}
