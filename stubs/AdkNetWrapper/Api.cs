// Stand-in for AdkNetWrapper.dll, the .NET wrapper of Visma Administration's ADK, which can't be had here.
// Written from ApiWrapper's calls alone: a small company database of the tables that the shipped XSLT and
// export queries use, kept in Company.xml in the company folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Linq;

namespace AdkNetWrapper
{
	/// <summary>
	/// Keeps the opened company's tables in memory and writes them to Company.xml only when
	/// AdkClose runs, unlike the ADK, which stores each record in the company database as soon as
	/// AdkAdd or AdkUpdate succeeds; a process that ends without AdkClose therefore loses every
	/// change made here.
	/// </summary>
	public static class Api
	{
		public const int ADKE_OK = 0;
		public const int ADKE_EOF = 1;
		public const int ADKE_NOT_FOUND = 2;
		public const int ADKE_NO_DB_INVOLVED = -1;
		public const int ADKE_NO_FIELD_INVOLVED = -2;
		public const int ADKE_FOLDER_NOT_FOUND = 10;
		public const int ADKE_NOT_OPEN = 11;
		public const int ADKE_BAD_HANDLE = 12;
		public const int ADKE_WRONG_FIELD = 13;
		public const int ADKE_WRONG_TYPE = 14;
		public const int ADKE_BAD_DATE = 15;
		public const int ADKE_NO_RECORD = 16;
		public const int ADKE_DUPLICATE = 17;

		// Tables; a field's id is its table's id times 100 plus its place. The first field is the table's number.
		public const int ADK_DB_CUST = 1;
		public const int ADK_DB_ARTI = 2;
		public const int ADK_DB_ORDER = 3;
		public const int ADK_DB_OROW = 4;

		public const int ADK_CUST_CUSTCODE = 101;
		public const int ADK_CUST_NAME = 102;
		public const int ADK_CUST_EMAIL = 103;
		public const int ADK_CUST_ADDRESS = 104;
		public const int ADK_CUST_CITY = 105;

		public const int ADK_ARTI_ARTCODE = 201;
		public const int ADK_ARTI_NAME = 202;
		public const int ADK_ARTI_PRICE = 203;

		public const int ADK_ORDER_ORDERNO = 301;
		public const int ADK_ORDER_NAME = 302;
		public const int ADK_ORDER_CUSTCODE = 303;
		public const int ADK_ORDER_ORDERDATE = 304;
		public const int ADK_ORDER_REFERENCE = 305;
		public const int ADK_ORDER_ROWS = 306;

		public const int ADK_OROW_ARTCODE = 401;
		public const int ADK_OROW_TEXT = 402;
		public const int ADK_OROW_QUANTITY = 403;
		public const int ADK_OROW_PRICE = 404;

		private const string COMPANY_FILE = "Company.xml";

		public struct ADKERROR
		{
			public int lRc;
			public int lDbTable;
			public int lField;
			public string szFunction;
		}

		public enum ADK_ERROR_TEXT_TYPE
		{
			elRc,
			elFunction,
			elDbTable,
			elField
		}

		/// <summary>
		/// The field that a table is walked by: its number (the first field) or its name (the second).
		/// </summary>
		public enum ADK_SORT_ORDER
		{
			eNumber,
			eName
		}

		private enum Kind
		{
			Str,
			Double,
			Bool,
			Date,
			Rows
		}

		private static readonly Dictionary<int, string> _names = typeof(Api).GetFields()
			.Where(f => f.IsLiteral && f.Name.StartsWith("ADK_")).ToDictionary(f => (int) f.GetValue(null), f => f.Name);
		private static readonly Dictionary<string, int> _ids = _names.ToDictionary(n => n.Value, n => n.Key);

		// Fields that are not strings.
		private static readonly Dictionary<int, Kind> _kinds = new Dictionary<int, Kind> {
			{ ADK_ARTI_PRICE, Kind.Double }, { ADK_ORDER_ORDERNO, Kind.Double }, { ADK_ORDER_ORDERDATE, Kind.Date },
			{ ADK_ORDER_ROWS, Kind.Rows }, { ADK_OROW_QUANTITY, Kind.Double }, { ADK_OROW_PRICE, Kind.Double }
		};
		private static readonly Dictionary<int, int> _rowTables = new Dictionary<int, int> { { ADK_ORDER_ROWS, ADK_DB_OROW } };

		private static readonly Dictionary<int, string> _messages = new Dictionary<int, string> {
			{ ADKE_OK, "No error." },
			{ ADKE_EOF, "End of table." },
			{ ADKE_NOT_FOUND, "Record was not found." },
			{ ADKE_FOLDER_NOT_FOUND, "Company or system folder was not found." },
			{ ADKE_NOT_OPEN, "No company is open." },
			{ ADKE_BAD_HANDLE, "Data structure does not exist." },
			{ ADKE_WRONG_FIELD, "Field does not belong to the table." },
			{ ADKE_WRONG_TYPE, "Field is of another type." },
			{ ADKE_BAD_DATE, "Date is not valid." },
			{ ADKE_NO_RECORD, "No record is found to update." },
			{ ADKE_DUPLICATE, "A record with this number exists." }
		};

		private static readonly Dictionary<int, Buffer> _buffers = new Dictionary<int, Buffer>();
		private static Dictionary<int, List<Dictionary<int, object>>> _tables;
		private static string _companyFile;
		private static int _lastHandle;


		public static ADKERROR AdkOpen(string systemPath, string companyPath)
		{
			return Run(() => {
				if (!Directory.Exists(systemPath) || !Directory.Exists(companyPath)) throw new AdkException(ADKE_FOLDER_NOT_FOUND);

				_companyFile = Path.Combine(companyPath, COMPANY_FILE);
				_tables = _names.Keys.Where(id => id < 100).ToDictionary(id => id, id => new List<Dictionary<int, object>>());
				if (!File.Exists(_companyFile)) return;

				foreach (XElement table in XDocument.Load(_companyFile).Root.Elements()) {
					int id = _ids["ADK_DB_" + table.Name.LocalName];
					_tables[id] = FromXml(id, table);
				}
			});
		}

		public static void AdkClose()
		{
			if (_tables == null) return;

			new XElement("Company", _tables.Select(t => new XElement(ShortName(t.Key), ToXml(t.Value)))).Save(_companyFile);
			_tables = null;
			_buffers.Clear();
		}

		public static int AdkCreateData(int table)
		{
			return _tables != null && _tables.ContainsKey(table) ? AddBuffer(new Buffer { Table = table }) : 0;
		}

		public static int AdkCreateDataRow(int table, int count)
		{
			if (_tables == null || !_tables.ContainsKey(table)) return 0;

			int[] rows = Enumerable.Range(0, count).Select(i => AdkCreateData(table)).ToArray();
			return AddBuffer(new Buffer { Table = table, Rows = rows });
		}

		public static int AdkGetDataRow(int rows, int index)
		{
			Buffer buffer;
			return _buffers.TryGetValue(rows, out buffer) && buffer.Rows != null && index >= 0 && index < buffer.Rows.Length ? buffer.Rows[index] : 0;
		}

		public static ADKERROR AdkDeleteStruct(int handle)
		{
			return Run(() => _buffers.Remove(GetBuffer(handle).Handle));
		}

		public static ADKERROR AdkSetStr(int handle, int field, string value)
		{
			return Run(() => Field(handle, field, Kind.Str).Values[field] = value);
		}

		public static ADKERROR AdkSetDouble(int handle, int field, double value)
		{
			return Run(() => Field(handle, field, Kind.Double).Values[field] = value);
		}

		public static ADKERROR AdkSetBool(int handle, int field, int value)
		{
			return Run(() => Field(handle, field, Kind.Bool).Values[field] = value != 0 ? 1 : 0);
		}

		public static ADKERROR AdkSetDate(int handle, int field, int value)
		{
			return Run(() => Field(handle, field, Kind.Date).Values[field] = value);
		}

		/// <summary>
		/// Sets a row field to copies of the rows of a row structure.
		/// </summary>
		public static ADKERROR AdkSetData(int handle, int field, int rows)
		{
			return Run(() => {
				int[] rowHandles = GetBuffer(rows).Rows ?? throw new AdkException(ADKE_BAD_HANDLE);
				Field(handle, field, Kind.Rows).Values[field] = rowHandles.Select(row => new Dictionary<int, object>(GetBuffer(row).Values)).ToList();
			});
		}

		public static ADKERROR AdkGetStr(int handle, int field, ref string value, int length)
		{
			return Call(ref value, () => (string) (Field(handle, field, Kind.Str).Values.GetValueOrDefault(field) ?? string.Empty));
		}

		public static ADKERROR AdkGetDouble(int handle, int field, ref double value)
		{
			return Call(ref value, () => (double) (Field(handle, field, Kind.Double).Values.GetValueOrDefault(field) ?? 0d));
		}

		public static ADKERROR AdkGetBool(int handle, int field, ref int value)
		{
			return Call(ref value, () => (int) (Field(handle, field, Kind.Bool).Values.GetValueOrDefault(field) ?? 0));
		}

		public static ADKERROR AdkGetDate(int handle, int field, ref int value)
		{
			return Call(ref value, () => (int) (Field(handle, field, Kind.Date).Values.GetValueOrDefault(field) ?? 0));
		}

		/// <summary>
		/// Turns a date, written as the current culture writes it, into its number, yyyyMMdd.
		/// </summary>
		public static ADKERROR AdkDateToLong(string date, ref int value)
		{
			return Call(ref value, () => {
				DateTime result;
				if (!DateTime.TryParse(date, out result)) throw new AdkException(ADKE_BAD_DATE);
				return result.Year * 10000 + result.Month * 100 + result.Day;
			});
		}

		public static ADKERROR AdkLongToDate(int value, ref string date, int length)
		{
			return Call(ref date, () => {
				DateTime result;
				if (!DateTime.TryParseExact(value.ToString(), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out result)) throw new AdkException(ADKE_BAD_DATE);
				return result.ToShortDateString();
			});
		}

		public static ADKERROR AdkSetSortOrder(int handle, ADK_SORT_ORDER sortOrder)
		{
			return Run(() => GetBuffer(handle).SortOrder = sortOrder);
		}

		/// <summary>
		/// Loads the first record, in the sort order, that is equal on the fields set on the structure.
		/// </summary>
		public static ADKERROR AdkFind(int handle)
		{
			return Run(() => {
				Buffer buffer = GetBuffer(handle);
				Dictionary<int, object> record = Sorted(buffer).FirstOrDefault(r => buffer.Values.All(v => v.Value is IList<Dictionary<int, object>> || Equals(r.GetValueOrDefault(v.Key), v.Value)));
				if (record == null) throw new AdkException(ADKE_NOT_FOUND, buffer.Table);

				Load(buffer, record);
			});
		}

		public static ADKERROR AdkFirst(int handle)
		{
			return Run(() => {
				Buffer buffer = GetBuffer(handle);
				buffer.Walk = Sorted(buffer);
				buffer.Position = -1;
				MoveNext(buffer);
			});
		}

		public static ADKERROR AdkNext(int handle)
		{
			return Run(() => MoveNext(GetBuffer(handle)));
		}

		/// <summary>
		/// Stores the structure as a new record; an empty number gets the next one.
		/// </summary>
		public static ADKERROR AdkAdd(int handle)
		{
			return Run(() => {
				Buffer buffer = GetBuffer(handle);
				List<Dictionary<int, object>> records = _tables[buffer.Table];
				int number = buffer.Table * 100 + 1;
				if (string.IsNullOrEmpty(Convert.ToString(buffer.Values.GetValueOrDefault(number)))) {
					double next = records.Select(r => ToNumber(r.GetValueOrDefault(number))).DefaultIfEmpty(0).Max() + 1;
					buffer.Values[number] = _kinds.GetValueOrDefault(number) == Kind.Str ? next.ToString(CultureInfo.InvariantCulture) : (object) next;
				}

				if (records.Any(r => Equals(r.GetValueOrDefault(number), buffer.Values[number]))) throw new AdkException(ADKE_DUPLICATE, buffer.Table, number);

				buffer.Record = new Dictionary<int, object>(buffer.Values);
				records.Add(buffer.Record);
			});
		}

		/// <summary>
		/// Writes the structure back into the record that it was loaded from.
		/// </summary>
		public static ADKERROR AdkUpdate(int handle)
		{
			return Run(() => {
				Buffer buffer = GetBuffer(handle);
				if (buffer.Record == null) throw new AdkException(ADKE_NO_RECORD, buffer.Table);

				foreach (KeyValuePair<int, object> value in buffer.Values) buffer.Record[value.Key] = value.Value;
			});
		}

		public static void AdkGetErrorText(ADKERROR error, int textType, ref string text, int length)
		{
			switch ((ADK_ERROR_TEXT_TYPE) textType) {
				case ADK_ERROR_TEXT_TYPE.elRc:
					text = _messages[error.lRc];
					break;
				case ADK_ERROR_TEXT_TYPE.elFunction:
					text = error.szFunction;
					break;
				case ADK_ERROR_TEXT_TYPE.elDbTable:
					text = _names[error.lDbTable];
					break;
				case ADK_ERROR_TEXT_TYPE.elField:
					text = _names[error.lField];
					break;
			}
		}


		private static ADKERROR Run(Action action, [CallerMemberName] string function = null)
		{
			var error = new ADKERROR { lRc = ADKE_OK, lDbTable = ADKE_NO_DB_INVOLVED, lField = ADKE_NO_FIELD_INVOLVED, szFunction = function };
			try {
				action();
			} catch (AdkException ex) {
				error.lRc = ex.Code;
				error.lDbTable = ex.Table;
				error.lField = ex.Field;
			}

			return error;
		}

		/// <summary>
		/// Runs a function whose result goes out through a ref parameter, which stays as it was on an error.
		/// </summary>
		private static ADKERROR Call<TValue>(ref TValue value, Func<TValue> function, [CallerMemberName] string functionName = null)
		{
			TValue result = value;
			ADKERROR error = Run(() => result = function(), functionName);
			value = result;
			return error;
		}

		private static int AddBuffer(Buffer buffer)
		{
			buffer.Handle = ++_lastHandle;
			_buffers.Add(buffer.Handle, buffer);
			return buffer.Handle;
		}

		private static Buffer GetBuffer(int handle)
		{
			if (_tables == null) throw new AdkException(ADKE_NOT_OPEN);

			Buffer buffer;
			if (!_buffers.TryGetValue(handle, out buffer)) throw new AdkException(ADKE_BAD_HANDLE);
			return buffer;
		}

		/// <summary>
		/// Returns the structure after checking that the field belongs to its table and is of the kind.
		/// </summary>
		private static Buffer Field(int handle, int field, Kind kind)
		{
			Buffer buffer = GetBuffer(handle);
			if (field / 100 != buffer.Table || !_names.ContainsKey(field)) throw new AdkException(ADKE_WRONG_FIELD, buffer.Table, field);
			if (_kinds.GetValueOrDefault(field) != kind) throw new AdkException(ADKE_WRONG_TYPE, buffer.Table, field);
			return buffer;
		}

		private static List<Dictionary<int, object>> Sorted(Buffer buffer)
		{
			int key = buffer.Table * 100 + 1 + (int) buffer.SortOrder;
			return _tables[buffer.Table].OrderBy(r => r.GetValueOrDefault(key), Comparer<object>.Default).ToList();
		}

		private static void MoveNext(Buffer buffer)
		{
			if (buffer.Walk == null || ++buffer.Position >= buffer.Walk.Count) {
				buffer.Walk = null;
				Load(buffer, null);
				throw new AdkException(ADKE_EOF, buffer.Table);
			}

			Load(buffer, buffer.Walk[buffer.Position]);
		}

		/// <summary>
		/// Loads a record into the structure; with none, the structure is emptied.
		/// </summary>
		private static void Load(Buffer buffer, Dictionary<int, object> record)
		{
			buffer.Record = record;
			buffer.Values = record == null ? new Dictionary<int, object>() : new Dictionary<int, object>(record);
		}

		private static double ToNumber(object value)
		{
			double result;
			return double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out result) ? result : 0;
		}

		/// <summary>
		/// A table's or field's name without its prefix, e.g. CUST for ADK_DB_CUST and NAME for ADK_CUST_NAME.
		/// </summary>
		private static string ShortName(int id)
		{
			return _names[id].Substring(id < 100 ? "ADK_DB_".Length : ("ADK_" + ShortName(id / 100) + "_").Length);
		}

		private static IEnumerable<XElement> ToXml(IEnumerable<Dictionary<int, object>> records)
		{
			return records.Select(r => new XElement("Record", r.Select(v => new XElement(ShortName(v.Key),
				v.Value is List<Dictionary<int, object>> rows ? ToXml(rows) : v.Value))));
		}

		private static List<Dictionary<int, object>> FromXml(int table, XElement records)
		{
			string prefix = "ADK_" + ShortName(table) + "_";
			return records.Elements("Record").Select(r => r.Elements().ToDictionary(e => _ids[prefix + e.Name.LocalName], e => ParseValue(_ids[prefix + e.Name.LocalName], e))).ToList();
		}

		private static object ParseValue(int field, XElement value)
		{
			switch (_kinds.GetValueOrDefault(field)) {
				case Kind.Str:
					return value.Value;
				case Kind.Double:
					return (double) value;
				case Kind.Rows:
					return FromXml(_rowTables[field], value);
				default:
					return (int) value;
			}
		}


		/// <summary>
		/// A data structure: the record buffer of a table, or a row structure that holds row buffers.
		/// </summary>
		private class Buffer
		{
			public int Handle;
			public int Table;
			public Dictionary<int, object> Values = new Dictionary<int, object>();
			public Dictionary<int, object> Record;
			public ADK_SORT_ORDER SortOrder;
			public List<Dictionary<int, object>> Walk;
			public int Position;
			public int[] Rows;
		}

		private class AdkException : Exception
		{
			public readonly int Code;
			public readonly int Table;
			public readonly int Field;

			public AdkException(int code, int table = ADKE_NO_DB_INVOLVED, int field = ADKE_NO_FIELD_INVOLVED)
			{
				Code = code;
				Table = table;
				Field = field;
			}
		}
	}
}
