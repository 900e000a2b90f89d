/*
 * Writes an order XML document into the accounting database, one top-level element at a time. Each
 * child element of the root becomes a Component, which is located by key or search field and then
 * created or updated as its import action allows. Chosen fields are then read back into a variable
 * dictionary that later components can reference. A read-back variable whose name starts with
 * SaveCustomerNo: is sent to the service agent as that contact's customer number instead. Open
 * must run before Import, and Import returns the SalesOrderNumber variable if a component stored
 * one.
 */
using System;
using System.Xml;
using log4net;
using Selletec.ErpLink.Contracts;
using Selletec.ErpLink.Xml;
using System.Collections.Generic;
using System.Xml.Xsl;

namespace Selletec.ErpLink.VismaSpcs
{
    /// <summary>
    /// Imports XmlDocument order to Visma.Net database.
    /// </summary>
    internal class Importer : IImporter, IExtensionProvider, ISession
    {
		private const string SALES_ORDER_NUMBER_KEY = "SalesOrderNumber";
        private const string CUSTOMER_NUMBER_KEY_PREFIX = "SaveCustomerNo:";
		
        private static readonly ILog _log = LogManager.GetLogger(typeof(Importer));
		
		private readonly ConnectionSettings _connection;
        private readonly ApiWrapper _apiWrapper;
		private readonly LogLevel _logLevel;

		/// <summary>
		/// Recreated by each Import call, so variables never carry over between orders; every
		/// component receives this same instance.
		/// </summary>
		private Dictionary<string, object> _variables;

		/// <summary>
		/// Null when no component has retrieved a SalesOrderNumber variable.
		/// </summary>
		private string SalesOrderNumber { get { return _variables.ContainsKey(SALES_ORDER_NUMBER_KEY) ? _variables[SALES_ORDER_NUMBER_KEY].ToString() : null; } }

        public Importer(ConnectionSettings connection, LogLevel logLevel)
		{
			_connection = connection ?? throw new ArgumentNullException("connection");
			_apiWrapper = new ApiWrapper(connection.AdkPath);
			_logLevel = logLevel;
        }

        public void Open()
        {
            _connection.Validate();
            _apiWrapper.OpenDatabase(_connection.SystemPath, _connection.CompanyPath);
        }

        public void Close()
        {
            _apiWrapper.CloseDatabase();
        }


        /// <summary>
        /// Actually imports order to database.
        /// </summary>
        /// <param name="order">Order.</param>
        public string Import(XmlDocument order)
        {
            if (order == null) throw new ArgumentNullException("order");
            if (order.DocumentElement == null) throw new ArgumentException("DocumentElement is null.", "order");

			_variables = new Dictionary<string, object>();

            // Each Component is built just before it is processed, after earlier components have
            // saved their variables. Non-element children such as comments are skipped.
            foreach (XmlNode node in order.DocumentElement.ChildNodes) {
                var element = node as XmlElement;

                if (element != null) Process(new Component(element, _variables));
            }

            return SalesOrderNumber;
        }

        public void AddXsltExtensions(XsltArgumentList argumentList)
        {
            // A new extension object is created per call, so its line counter starts at zero for
            // each argument list.
            argumentList.AddExtensionObject(CommonExtension.Namespace, new CommonExtension());
        }


        private void Process(Component component)
        {
            if (_logLevel >= LogLevel.Debug) _log.Debug("Importing " + component.Name);

            using (DataWrapper dataWrapper = new DataWrapper(_apiWrapper, component.ApiName, _logLevel))
            {
                // For example, OnlyCreate with an existing record skips saving but still reads
                // back fields, while OnlyUpdate with no match does neither.
                bool isExistingRecord = FindRecord(component, dataWrapper);

                if (UpdateIsAllowed(component.Action, isExistingRecord)) {
                    UpdateRecord(dataWrapper, component.UpdatedFields);
                    SaveRecord(dataWrapper, isExistingRecord);
                    // After a save the record counts as existing, so a newly created record also
                    // has its fields read back.
                    isExistingRecord = true;
                }

                if (isExistingRecord) RetrieveInformation(dataWrapper, component.RetrievedFields);
            }
        }

        private static bool UpdateIsAllowed(ComponentImportAction action, bool isExistingRecord)
        {
            switch (action) {
                case ComponentImportAction.OnlyCreate:
                    return !isExistingRecord;
                case ComponentImportAction.OnlyUpdate:
                    return isExistingRecord;
                case ComponentImportAction.CreateOrUpdate:
                    return true;
                default:
                    throw new InvalidOperationException(string.Format("Component import action is not supported. [Action: \"{0}\"]", action));
            }
        }

        private static bool FindRecord(Component component, DataWrapper dataWrapper)
        {
            // The key field is tried first, using the component's sort order. The search field is
            // used only when there is no key field or the key finds no match.
            if (component.KeyField != null && dataWrapper.FindByField(component.KeyField.ApiName, component.KeyField.Value, component.SortOrder)) {
                return true;
            }

            return component.SearchField != null && dataWrapper.Search(component.SearchField.ApiName, component.SearchField.Value);
        }

        private void UpdateRecord(DataWrapper dataWrapper, IEnumerable<Field> fields)
        {
            foreach (Field field in fields) 
            {
                // Object fields are written as a row set built from the nested component; other
                // fields are written directly, nulls included.
                if (field.IsDataField) dataWrapper.SetDataField(field.ApiName, PrepareRowData(field.Data));
                else dataWrapper.SetField(field.ApiName, field.Value);
            }
        }

        private RowWrapper PrepareRowData(Component component)
        {
            // The row wrapper is sized to the number of rows, and each row is made active before
            // its fields are set.
            RowWrapper result = new RowWrapper(_apiWrapper, component.ApiName, component.UpdatedRows.Length, _logLevel);

            for (int i = 0; i < component.UpdatedRows.Length; i++)
            {
                result.ChangeActiveRow(i);
                var rowFields = component.UpdatedRows[i];
                foreach (Field field in rowFields)
                {
                    result.SetField(field.ApiName, field.Value);
                }
            }

            return result;
        }

        private static void SaveRecord(DataWrapper dataWrapper, bool isExistingRecord)
        {
            // Existing records are updated in place; otherwise a new record is created.
            if (isExistingRecord) dataWrapper.UpdateRecord();
            else dataWrapper.CreateRecord();
        }

        private void RetrieveInformation(DataWrapper dataWrapper, IEnumerable<Field> fields)
        {
            if (fields == null) return;

            foreach (Field field in fields) 
            {
                object value = dataWrapper.GetField(field.ApiName, field.Type);
                SaveRetrievedValue(field.Variable, value);
            }
        }

        private void SaveRetrievedValue(string name, object value)
        {
            // A non-null value for a SaveCustomerNo: variable goes to the service instead of the
            // dictionary, and the text after the prefix is the contact id, so SaveCustomerNo:42
            // gives contact 42. A null value under such a name is stored as an ordinary variable.
            if (value != null && name.StartsWith(CUSTOMER_NUMBER_KEY_PREFIX)) {
                SaveCustomerNumber(GetContactId(name), value.ToString());
            }
            else {
                // Add throws if two components retrieve into the same variable name.
                _variables.Add(name, value);
            }
        }

        private static void SaveCustomerNumber(string contactId, string customerNumber)
        {
            // Blank customer numbers are not sent.
            if (string.IsNullOrEmpty(customerNumber)) {
                return;
            }

            // Service failures are logged and swallowed, so the import continues.
            try {
                ServiceAgent.Current.SaveCustomerNumber(contactId, customerNumber);
            } catch (Exception ex) {
                _log.Error(ex);
            }
        }

        private static string GetContactId(string variableName)
        {
            if (!variableName.StartsWith(CUSTOMER_NUMBER_KEY_PREFIX)) {
                throw new InvalidOperationException("Variable name does not contain ContactId. [Name: \"" + variableName + "\"]");
            }

            return variableName.Substring(CUSTOMER_NUMBER_KEY_PREFIX.Length);
        }
    }
}
