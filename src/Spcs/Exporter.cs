/*
 * Exports one table of the accounting database as a tab-separated or XML file. Export reads the
 * records that DataWrapper.Iterate visits and builds one row of values per record, in the order of
 * the query's fields. Lookup fields open a second table, find a matching record using constants or
 * values from the current record, and read a value from it. The rows are then rendered and handed
 * to the query's SaveFile with the upload handler from the export settings. Open must run first so
 * the ApiWrapper has an open database, and Close releases it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using log4net;
using Selletec.ErpLink.Contracts;

namespace Selletec.ErpLink.VismaSpcs
{
    internal class Exporter : IExporter, ISession
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(Exporter));

        private readonly ConnectionSettings _connection;
        private readonly ExportSettings _settings;
        private readonly ApiWrapper _apiWrapper;
        private readonly LogLevel _logLevel;


        public Exporter(ConnectionSettings connection, ExportSettings settings, LogLevel logLevel)
        {
            _connection = connection ?? throw new ArgumentNullException("connection");
            _settings = settings ?? throw new ArgumentNullException("settings");
            _logLevel = logLevel;
            _apiWrapper = new ApiWrapper(connection.AdkPath);
        }

        public void Open()
        {
            // Validation runs before the database is opened, so a missing path fails before any
            // ADK call.
            _connection.Validate();
            _apiWrapper.OpenDatabase(_connection.SystemPath, _connection.CompanyPath);
        }

        public void Close()
        {
            _apiWrapper.CloseDatabase();
        }


        public void Export(ExportQuery query)
        {
            // Only VismaSpcsExportQuery is handled, and any other query type throws
            // InvalidCastException on this cast.
            Export((VismaSpcsExportQuery) query);
        }

        private void Export(VismaSpcsExportQuery exportQuery)
        {
            var rows = FetchRows(exportQuery);
            // ExportCsv chooses both the format and the extension, so a query named Customers with
            // ExportCsv true is saved as Customers.csv.
            string exportContent = exportQuery.ExportCsv ? GenerateCsvFile(exportQuery, rows) : GenerateXmlFile(exportQuery, rows);
            string fileExtension = exportQuery.ExportCsv ? ".csv" : ".xml";

            exportQuery.SaveFile(exportContent, exportQuery.Name + fileExtension, _settings.UploadHandlerName);
        }

        private string GenerateXmlFile(VismaSpcsExportQuery query, IEnumerable<List<FieldValue>> rows)
        {
            // Each row becomes an element named after the query, with one child per field, all
            // placed under Root; formatting is disabled, so the text carries no indentation.
            var rowXmls = rows.Select(row => CreateRowXml(query.Name, row));
            var document = new XDocument(new XElement("Root", rowXmls));
            return document.ToString(SaveOptions.DisableFormatting);
        }

        private static XElement CreateRowXml(string name, IEnumerable<FieldValue> row)
        {
            return new XElement(name, row.Select(CreateFieldXml));
        }

        private static XElement CreateFieldXml(FieldValue v)
        {
            // Label overrides the element name, and a null value becomes an empty element; labels
            // and names must be valid XML names or XElement throws.
            return new XElement(v.Field.Label ?? v.Field.Name, v.Value ?? string.Empty);
        }

        private string GenerateCsvFile(VismaSpcsExportQuery query, IEnumerable<List<FieldValue>> rows)
        {
            StringBuilder buffer = new StringBuilder();
            // The header uses the same label-or-name rule as the XML output, and the values follow
            // in the same order because FetchRow maps query.Fields in sequence.
            buffer.AppendLine(string.Join("\t", query.Fields.Select(f => f.Label ?? f.Name).ToArray()));

            foreach (List<FieldValue> row in rows) {
                buffer.AppendLine(string.Join("\t", row.Select(PrepareValue).ToArray()));
            }

            return buffer.ToString();
        }

        private static string PrepareValue(FieldValue fieldValue)
        {
            // Null becomes an empty cell.
            if (fieldValue.Value == null) return string.Empty;

            // When the field's Type text equals String, tabs become underscores and double quotes
            // are removed so the value keeps the tab-separated layout; for example, a"b, a tab,
            // then c becomes ab_c.
            if (fieldValue.Field.Type == TypeCode.String.ToString()) 
                return ((string) fieldValue.Value).Replace('\t', '_').Replace("\"", string.Empty);

            // Other values use invariant culture, so a double 1234.5 is written as 1234.5 whatever
            // the machine's locale.
            return Convert.ToString(fieldValue.Value, System.Globalization.CultureInfo.InvariantCulture);
        }


        private IEnumerable<List<FieldValue>> FetchRows(VismaSpcsExportQuery exportQuery)
        {
            // Name is required because it names the table and also each XML row element.
            if (exportQuery.Name == null) throw new ArgumentException("Name must be defined", "exportQuery");

            using (DataWrapper wrapper = CreateWrapper(exportQuery.Name))
            {
                List<List<FieldValue>> rows = new List<List<FieldValue>>();

                // The handler runs once per visited record and returns false each time. Rows are
                // collected eagerly, so the list is complete before the wrapper is disposed.
                Func<bool> handler = () =>
                                        {
                                            rows.Add(FetchRow(wrapper, exportQuery));
                                            return false;
                                        };

                wrapper.Iterate(handler);
                _log.InfoFormat("{0} items for export: {1}", exportQuery.Name, rows.Count);

                return rows;
            }
        }

        private static string GetTableApiName(string tableName)
        {
            // Maps a table name to its ADK table name, for example customer to ADK_DB_CUSTOMER.
            return "ADK_DB_" + tableName.ToUpperInvariant();
        }

        private List<FieldValue> FetchRow(DataWrapper wrapper, VismaSpcsExportQuery query)
        {
            return query.Fields.Select(field => GetFieldValue(wrapper, query, field)).ToList();
        }

        private FieldValue GetFieldValue(DataWrapper wrapper, VismaSpcsExportQuery query, VismaSpcsExportField field)
        {
            var lookup = field as VismaSpcsExportLookup;
            // Plain fields are read from the current record, and lookups are read from another
            // table.
            if (lookup == null) return GetValue(query.Name, field, wrapper);
            
            return LookUpForValue(wrapper, query, lookup);
        }

        private FieldValue LookUpForValue(DataWrapper wrapper, VismaSpcsExportQuery query, VismaSpcsExportLookup lookup)
        {
            // Search keys come from constants or from the outer record before the lookup table is
            // opened.
            var keyFields = GetSearchFields(wrapper, query, lookup);

            // A fresh lookup wrapper is created and disposed for every lookup field of every row.
            using (DataWrapper lookupTableWrapper = CreateWrapper(lookup.Table)) 
            {
                // When no record matches, the field gets null, which later renders as an empty
                // cell or element.
                return Find(lookup, lookupTableWrapper, keyFields) ? GetValue(lookup.Table, lookup, lookupTableWrapper) : new FieldValue(lookup, null);
            }
        }

        private static bool Find(VismaSpcsExportLookup lookup, DataWrapper lookupTableWrapper, Dictionary<string, object> keyFields)
        {
            // UsePrimaryKey selects FindByFields; otherwise Search is used with the same key
            // dictionary.
            if (!lookup.UsePrimaryKey) return lookupTableWrapper.Search(keyFields);
            return lookupTableWrapper.FindByFields(keyFields);
        }

        private Dictionary<string, object> GetSearchFields(DataWrapper wrapper, VismaSpcsExportQuery query, VismaSpcsExportLookup lookup)
        {
            // Keys are full API names in the lookup table, so search field NAME on table article
            // becomes ADK_ARTICLE_NAME; two search fields resolving to the same name make
            // ToDictionary throw ArgumentException.
            return lookup.SearchFields.ToDictionary(searchField => GetFieldApiName(lookup.Table, searchField.Name), 
                                                      searchField => GetSearchFieldValue(wrapper, query, searchField));
        }

        private object GetSearchFieldValue(DataWrapper wrapper, VismaSpcsExportQuery query, VismaSpcsExportSearchField searchField)
        {
            TypeCode fieldType = GetFieldType(searchField.Type);
            
            // A constant Value takes precedence and is parsed with the field's type; otherwise
            // ValueOf copies a field of the outer query's current record.
            if (searchField.Value != null) return Field.ParseValue(fieldType, searchField.Value);

            if (searchField.ValueOf != null)
                return wrapper.GetField(GetFieldApiName(query.Name, searchField.ValueOf), fieldType);

            throw new InvalidOperationException("Invalid export query configuration: search field Value and ValueOf both are missing.");
        }

        private FieldValue GetValue(string tableName, VismaSpcsExportField field, DataWrapper wrapper)
        {
            object value = wrapper.GetField(GetFieldApiName(tableName, field.Name), GetFieldType(field.Type));
            return new FieldValue(field, value);
        }

        private static TypeCode GetFieldType(string fieldType)
        {
            // A missing type means String. Names are parsed case-sensitively here, unlike in
            // Field, so double throws ArgumentException while Double works.
            return fieldType == null ? TypeCode.String : (TypeCode) Enum.Parse(typeof(TypeCode), fieldType);
        }

        private static string GetFieldApiName(string table, string field)
        {
            // Names already starting with ADK_ are kept as given, and that check is
            // case-sensitive. Other names are qualified with the table, so table customer and
            // field name give ADK_CUSTOMER_NAME.
            if (!field.StartsWith("ADK_")) field = "ADK_" + table + "_" + field;
            return field.ToUpperInvariant();
        }

        private DataWrapper CreateWrapper(string tableName)
        {
            return new DataWrapper(_apiWrapper, GetTableApiName(tableName), _logLevel);
        }

        /// <summary>
        /// Pairs a configured field with the value read for one record.
        /// </summary>
        private class FieldValue
        {
            public VismaSpcsExportField Field { get; private set; }
            public object Value { get; private set; }

            public FieldValue(VismaSpcsExportField field, object value)
            {
                Field = field;
                Value = value;
            }
        }
    }
}
