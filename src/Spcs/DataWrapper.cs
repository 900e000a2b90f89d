/*
 * Holds one record buffer for a single table and drives ApiWrapper against it: fields are set,
 * records are found by key or by a scan over all rows, and the buffer is added or updated. The
 * constructor creates the buffer and keeps its handle, every method passes that handle to
 * ApiWrapper, and Dispose releases it once. At Debug log level each call is logged with the table
 * name, field name, value type and value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using Selletec.ErpLink.Contracts;

namespace Selletec.ErpLink.VismaSpcs
{
    internal class DataWrapper : IDisposable
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(DataWrapper));
        private readonly LogLevel _logLevel;
        private readonly ApiWrapper _apiWrapper;
        private readonly string _name;

        /// <summary>
        /// Zero means the buffer has been released.
        /// </summary>
        private int _handle;

        public DataWrapper(ApiWrapper apiWrapper, string apiName, LogLevel logLevel)
        {
            if (string.IsNullOrEmpty(apiName))
                throw new ArgumentNullException("apiName");
            if (apiWrapper == null)
                throw new ArgumentNullException("apiWrapper");

            _apiWrapper = apiWrapper;
            _name = apiName;
            _logLevel = logLevel;

            _handle = _apiWrapper.CreateDataStructure(apiName);
        }

        public void Dispose()
        {
            // The zero check makes a second Dispose do nothing.
            if (_handle != 0)
            {
                _apiWrapper.DeleteDataStructure(_handle);
                _handle = 0;
            }
        }

        public bool FindByField(string apiName, object value, string sortOrderValue)
        {
            // A null key cannot be searched for, so it counts as not found and the API is not
            // called.
            if (value == null) return false;

            if (_logLevel == LogLevel.Debug)
                _log.DebugFormat("[{0}].FindByField( {1}:{2} = \"{3}\" )", _name, apiName, value.GetType().Name, value);

            // The sort order is applied before the key value is written and Find is called; an
            // empty value keeps the current order.
            if (!string.IsNullOrEmpty(sortOrderValue))
            {
                if (_logLevel == LogLevel.Debug)
                    _log.DebugFormat("[{0}].SetSortOrder( {1} )", _name, sortOrderValue);
                _apiWrapper.SetSortOrder(_handle, sortOrderValue);
            }
            _apiWrapper.SetField(_handle, apiName, value);
            var result = _apiWrapper.Find(_handle);

            if (_logLevel == LogLevel.Debug)
                _log.Debug(string.Format("Result: {0}", result));

            return result;
        }

        public bool FindByFields(Dictionary<string, object> fieldValues)
        {
            if (fieldValues == null)
                throw new ArgumentNullException("fieldValues");
            // An empty dictionary is rejected with the same exception as null.
            if (fieldValues.Count == 0)
                throw new ArgumentNullException("fieldValues");
            // A null or empty-string value skips the lookup and reports not found.
            if (fieldValues.Any(x => x.Value == null || x.Value.Equals(string.Empty)))
                return false;

            if (_logLevel == LogLevel.Debug)
                _log.DebugFormat("[{0}].FindByField( {1})", _name, string.Join(",", fieldValues.Select(GetFieldValueForLog).ToArray()));

            // Every value is written into the buffer first, and a single Find follows.
            fieldValues.ToList().ForEach(fieldValue =>
            {
                _apiWrapper.SetField(_handle, fieldValue.Key, fieldValue.Value);
            });

            var result = _apiWrapper.Find(_handle);

            if (_logLevel == LogLevel.Debug)
                _log.Debug(string.Format("Result: {0}", result));

            return result;
        }

        public bool Search(string apiName, object value)
        {
            if (value == null) return false;

            if (_logLevel == LogLevel.Debug)
                _log.DebugFormat("[{0}].Search( {1}:{2} = \"{3}\" )", _name, apiName, value.GetType().Name, value);

            // Iterate returns false when it stopped on a matching row, so the result is negated.
            // Example: rows A, B, C with the value in B stops at B, Iterate gives false and Search
            // gives true with the buffer on B; with no match the walk ends, Iterate gives true and
            // Search gives false.
            bool result = Iterate(() => RowContainsValue(apiName, value));

            if (_logLevel == LogLevel.Debug)
                _log.DebugFormat("Result: {0}", !result);
            return !result;
        }

        public bool Search(Dictionary<string, object> fieldValues)
        {
            if (fieldValues == null)
                throw new ArgumentNullException("fieldValues");
            if (fieldValues.Count == 0)
                throw new ArgumentNullException("fieldValues");
            if (fieldValues.Any(x => x.Value == null || x.Value.Equals(string.Empty)))
                return false;

            if (_logLevel == LogLevel.Debug)
                _log.DebugFormat("[{0}].Search( {1} )", _name, string.Join(",", fieldValues.Select(GetFieldValueForLog).ToArray()));

            bool result = Iterate(() => RowContainsValues(fieldValues));

            if (_logLevel == LogLevel.Debug)
                _log.DebugFormat("Result: {0}", !result);
            return !result;
        }

        /// <summary>
        /// Walks the records with First and then Next, calling breakPredicate on each; returns
        /// false as soon as it is true, and true when the end is reached, which includes a table
        /// with no records.
        /// </summary>
        public bool Iterate(Func<bool> breakPredicate)
        {
            var recordFound = _apiWrapper.First(_handle);

            while (recordFound)
            {
                if (breakPredicate())
                {
                    return false;
                }
                recordFound = _apiWrapper.Next(_handle);
            }
            return true; // end of data reached
        }

        public void SetField(string apiName, object value)
        {
            if (value == null)
                throw new ArgumentNullException("value");

            if (_logLevel == LogLevel.Debug)
                _log.Debug(string.Format("[{0}].SetField( {1}:{2} = \"{3}\" )", _name, apiName, value.GetType().Name, value));
            _apiWrapper.SetField(_handle, apiName, value);
        }

        public void SetDataField(string apiName, RowWrapper data)
        {
            if (data == null)
                throw new ArgumentNullException("data");

            if (_logLevel == LogLevel.Debug)
                _log.Debug(string.Format("[{0}].SetDataField( {1}:{2} = [{3} rows] )", _name, apiName, data.Name, data.Count));

            // Links the rows held by data to this record through its row block handle.
            _apiWrapper.SetDataField(_handle, apiName, data.RowsHandle);
        }

        public object GetField(string apiName, TypeCode type)
        {
            if (_logLevel == LogLevel.Debug)
                _log.Debug(string.Format("[{0}].GetField( {1} ):{2}", _name, apiName, type));

            var result = _apiWrapper.GetField(_handle, apiName, type);

            if (_logLevel == LogLevel.Debug)
                _log.Debug("Result: " + result);

            return result;
        }

        public void CreateRecord()
        {
            if (_logLevel == LogLevel.Debug)
                _log.Debug("[" + _name + "].CreateRecord()");
            // Add and Update act on what earlier SetField and SetDataField calls wrote into the
            // buffer.
            _apiWrapper.Add(_handle);
        }

        public void UpdateRecord()
        {
            if (_logLevel == LogLevel.Debug)
                _log.Debug("[" + _name + "].UpdateRecord()");
            _apiWrapper.Update(_handle);
        }

        private bool RowContainsValue(string fieldApiName, object value)
        {
            // The runtime type of value picks the getter, so only bool, DateTime, double and
            // string values can be compared; other types make GetField throw.
            TypeCode type = Type.GetTypeCode(value.GetType());
            // Equals on boxed values compares type and value, e.g. the string "C100" matches only
            // a field that reads back as exactly "C100".
            return (value.Equals(_apiWrapper.GetField(_handle, fieldApiName, type)));
        }

        private bool RowContainsValues(Dictionary<string, object> fieldValues)
        {
            // Every field must match, and checking stops at the first one that differs.
            return fieldValues.All(fv=>RowContainsValue(fv.Key, fv.Value));
        }

        private string GetFieldValueForLog(KeyValuePair<string,object> fieldValue)
        {
            // Both callers reject null values before logging, so GetType is not called on null
            // here.
            return string.Format("{0}:{1} = \"{2}\"", fieldValue.Key, fieldValue.Value.GetType().Name, fieldValue.Value);
        }
    }
}
