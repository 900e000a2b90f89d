/*
 * Holds a fixed-size block of rows for one table and writes field values into one chosen row at a
 * time; DataWrapper.SetDataField links the block to a record through RowsHandle. ChangeActiveRow
 * must be called before SetField, which otherwise throws.
 */
using System;
using System.Diagnostics;
using log4net;
using Selletec.ErpLink.Contracts;


namespace Selletec.ErpLink.VismaSpcs
{
    internal class RowWrapper
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(RowWrapper));

        private readonly ApiWrapper _apiWrapper;
        private readonly LogLevel _logLevel;

        /// <summary>
        /// Null until ChangeActiveRow picks a row.
        /// </summary>
        private int? _activeRowHandle;

        public string Name { get; }

        public int Count { get; }

        public int RowsHandle { get; }

        private int ActiveRowHandle
        {
            get
            {
                if (!_activeRowHandle.HasValue)
                    throw new InvalidOperationException(string.Format("Active row is not chosen. [Struct: \"{0}\"]", Name));
                return _activeRowHandle.Value;
            }
        }

        public RowWrapper(ApiWrapper apiWrapper, string apiName, int count, LogLevel logLevel)
        {
            if (string.IsNullOrEmpty(apiName))
                throw new ArgumentNullException("apiName");
            // A block needs at least one row, so zero or a negative count throws before the API is
            // called.
            if (count <= 0)
                throw new ArgumentOutOfRangeException("count", count, "Value must be positive.");
            if (apiWrapper == null)
                throw new ArgumentNullException("apiWrapper");

            _apiWrapper = apiWrapper;
            Count = count;
            Name = apiName;
            _logLevel = logLevel;

            RowsHandle = _apiWrapper.CreateDataRowStructure(Name, count);
        }

        public void ChangeActiveRow(int rowIndex)
        {
            if (_logLevel == LogLevel.Debug)
                _log.Debug(string.Format("[{0}].ChangeActiveRow( {1} )", Name, rowIndex));
            // Each call replaces the active row, and later SetField calls write into the row
            // returned here.
            _activeRowHandle = _apiWrapper.GetDataRow(RowsHandle, rowIndex);
        }

        public void SetField(string apiName, object value)
        {
            if (value == null)
                throw new ArgumentNullException("value");

            if (_logLevel == LogLevel.Debug)
                _log.Debug(string.Format("[{0}].SetField( {1}:{2} = \"{3}\" )", Name, apiName, value.GetType().Name, value));

            // Values go to the active row's handle, not to RowsHandle, so only that one row
            // changes.
            _apiWrapper.SetField(ActiveRowHandle, apiName, value);
        }
    }
}
