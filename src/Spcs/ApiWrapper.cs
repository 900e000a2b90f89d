/*
 * Loads the ADK .NET wrapper assembly at run time and reaches its table, record, field and
 * navigation calls through reflection. The constructor finds the Api class and three of its nested
 * types, then caches every public static int constant and every public static method by name.
 * Later calls resolve table and field names through the constant map and invoke methods from the
 * method map with a null target. Most calls return an ADKERROR value whose lRc field CheckError
 * reads, and any code other than OK becomes an InvalidOperationException built from the API's own
 * error texts. Handles from CreateDataStructure and CreateDataRowStructure are plain ints that the
 * caller passes back into later calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

using Selletec.ErpLink.Common;

namespace Selletec.ErpLink.VismaSpcs
{
    /// <summary>
    /// Uses reflection of .NET wrapper for Visma Standard ADK API.
    /// </summary>
    internal class ApiWrapper
    {
        /// <summary>
        /// Used only in GetObjectId's error message, to say whether a missing name was wanted as a
        /// field or as a table.
        /// </summary>
        private const string FIELD_OBJECT_DESCRIPTION = "Field";
        private const string TABLE_OBJECT_DESCRIPTION = "Table";
        /// <summary>
        /// Size in characters of the buffers handed to the API for string, date and error text
        /// results; the same number is passed as the buffer length argument.
        /// </summary>
        private const int STRING_FIELD_LENGTH = 200;

        /// <summary>
        /// List of Visma Standard API constants, e.g. ADK_DB_CUST - integer value for
        /// 'Client' DB table, ADK_CUST_CUSTCODE - integer value for 'Client.Code' field,
        /// etc.
        /// </summary>
        private readonly Dictionary<string, int> _apiConstants;
        public Dictionary<string, int> ApiConstants { get { return _apiConstants; } }

        /// <summary>
        /// Visma Standard API methods.
        /// </summary>
        private readonly Dictionary<string, MethodInfo> _apiMethods;
        /// <summary>
        /// The nested types are used to read fields of returned error values and to turn enum
        /// member names into values.
        /// </summary>
        private readonly Type _apiClass;
        private readonly Type _errorType;
        private readonly Type _errorTextType;
        private readonly Type _sortOrderType;

        public ApiWrapper(string adkNetWrapperAssembly)
        {
            if (string.IsNullOrEmpty(adkNetWrapperAssembly))
                throw new ArgumentNullException("adkNetWrapperAssembly");
            if (!System.IO.File.Exists(adkNetWrapperAssembly))
                throw new InvalidOperationException(String.Format("File was not found, please check utility settings. [AdkPath: \"{0}\"]",
                                                        adkNetWrapperAssembly));

            // LoadFile needs an absolute path, so a relative setting is first resolved against the
            // current directory.
            Assembly wrapperAssembly = Assembly.LoadFile(System.IO.Path.GetFullPath(adkNetWrapperAssembly));

            // Nested types are named with reflection's '+' separator between the outer and inner
            // class names.
            _apiClass = wrapperAssembly.GetType("AdkNetWrapper.Api");
            _errorType = wrapperAssembly.GetType("AdkNetWrapper.Api+ADKERROR");
            _errorTextType = wrapperAssembly.GetType("AdkNetWrapper.Api+ADK_ERROR_TEXT_TYPE");
            _sortOrderType = wrapperAssembly.GetType("AdkNetWrapper.Api+ADK_SORT_ORDER");

            // Both maps are read from _apiClass, so these calls must stay after it is assigned.
            _apiConstants = RetrieveConstants(_apiClass);
            _apiMethods = RetrieveMethods(_apiClass);
        }

        /// <summary>
        /// Uses all *public static integer literal(const)* fields as constants and puts
        /// them into dictionary where key is a Field.Name and value is a Field.Value,
        /// e.g. ADK_DB_CUST=?, ADK_CUST_CUSTCODE=?, etc.
        /// </summary>
        private static Dictionary<string, int> RetrieveConstants(IReflect adkApiType)
        {
            // Only public static fields are read; instance fields and non-public constants are
            // ignored.
            FieldInfo[] allFields = adkApiType.GetFields(
                                        BindingFlags.Static |
                                        BindingFlags.Public);
            Dictionary<string, int> result = new Dictionary<string, int>();
            foreach (FieldInfo field in allFields)
            {
                // Literal marks a const field; static readonly fields are not literals and are
                // skipped.
                if ((field.Attributes & FieldAttributes.Literal) != 0) // constant field
                {
                    // Constants of other types, such as strings or enums, are left out because the
                    // map holds ints only.
                    if (field.FieldType != typeof(int)) continue; // integer constant

                    // For a static field the argument to GetValue is ignored and the value comes
                    // from the type itself.
                    result.Add(field.Name, (int)field.GetValue(adkApiType));
                }
            }
            return result;
        }

        /// <summary>
        /// Uses all *public static* methods in dictionary where key is a Method.Name and
        /// value is a Method.
        /// </summary>
        private static Dictionary<string, MethodInfo> RetrieveMethods(IReflect adkApiType)
        {
            MethodInfo[] allMethods = adkApiType.GetMethods(
                                        BindingFlags.Static |
                                        BindingFlags.Public);
            Dictionary<string, MethodInfo> result = new Dictionary<string, MethodInfo>();
            foreach (MethodInfo method in allMethods)
            {
                // Keys are bare method names, so Add throws if two public static methods share a
                // name, and overloads cannot both be held.
                result.Add(method.Name, method);
            }
            return result;
        }

        public void OpenDatabase(string systemPath, string companyPath)
        {
            if (string.IsNullOrEmpty(companyPath))
                throw new ArgumentNullException("companyPath");
            if (string.IsNullOrEmpty(systemPath))
                throw new ArgumentNullException("systemPath");
            // An empty constant map is treated as a failed load, since every table and field
            // lookup depends on it.
            if (ApiConstants.Count == 0)
                throw new InvalidOperationException("Initialization failed: API constants not found.");

            object[] parameters = new object[2];
            parameters[0] = systemPath;
            parameters[1] = companyPath;

            // AdkOpen takes the system path first and the company path second; its error value is
            // checked like every other call.
            object error = _apiMethods["AdkOpen"].Invoke(null, parameters);
            CheckError(error);
        }

        public void CloseDatabase()
        {
            // No error value from AdkClose is inspected here.
            _apiMethods["AdkClose"].Invoke(null, new object[0]);
        }

        public int CreateDataStructure(string apiName)
        {
            // The table name, e.g. ADK_DB_CUST, becomes its integer id through the constant map;
            // an unknown name throws before the API is called.
            int dataId = GetObjectId(apiName, TABLE_OBJECT_DESCRIPTION);
            // The result is a handle rather than an error value, so no CheckError follows; the
            // caller passes it to Add, Update, SetField and the navigation calls.
            return (int)_apiMethods["AdkCreateData"].Invoke(null, new object[] { dataId });
        }
        public void DeleteDataStructure(int handle)
        {
            object error = _apiMethods["AdkDeleteStruct"].Invoke(null, new object[] { handle });
            CheckError(error);
        }

        public int CreateDataRowStructure(string apiName, int count)
        {
            int dataId = GetObjectId(apiName, TABLE_OBJECT_DESCRIPTION);
            // Creates a block of count rows for the table; GetDataRow later picks single rows from
            // it, and SetDataField attaches it to a record.
            return (int)_apiMethods["AdkCreateDataRow"].Invoke(null,
                                                               new object[] { dataId, count }
                                                               );
        }

        public void Add(int handle)
        {
            object error = _apiMethods["AdkAdd"].Invoke(null, new object[] { handle });
            CheckError(error);
        }
        public void Update(int handle)
        {
            object error = _apiMethods["AdkUpdate"].Invoke(null, new object[] { handle });
            CheckError(error);
        }

        public void SetDataField(int handle, string apiName, int dataHandle)
        {
            int fieldId = GetObjectId(apiName, FIELD_OBJECT_DESCRIPTION);
            // Stores the row block handle dataHandle in a field of the record at handle, linking
            // the rows to that record.
            object error = _apiMethods["AdkSetData"]
                                .Invoke(null, new object[] { handle, fieldId, dataHandle });
            CheckError(error);
        }
        public void SetField(int handle, string apiName, object value)
        {
            int fieldId = GetObjectId(apiName, FIELD_OBJECT_DESCRIPTION);
            // The branch follows the runtime type of value, e.g. a boxed double goes to
            // AdkSetDouble; int, decimal and other types reach the final throw even for numeric
            // fields.
            if (value is bool)
            {
                object[] parameters = new object[3];
                parameters[0] = handle;
                parameters[1] = fieldId;
                // Booleans are passed as ints: true becomes 1 and false becomes 0.
                parameters[2] = ((bool)value) ? 1 : 0; // int = 1 for true
                CheckError(_apiMethods["AdkSetBool"].Invoke(null, parameters));
            }
            else if (value is DateTime)
            {
                // Dates are converted from text to a number before they are stored; see
                // SetDateField.
                SetDateField(handle, fieldId, (DateTime)value);
            }
            else if (value is double)
            {
                object[] parameters = new object[3];
                parameters[0] = handle;
                parameters[1] = fieldId;
                parameters[2] = value;
                CheckError(_apiMethods["AdkSetDouble"].Invoke(null, parameters));
            }
            else if (value is string)
            {
                object[] parameters = new object[3];
                parameters[0] = handle;
                parameters[1] = fieldId;
                parameters[2] = value;
                CheckError(_apiMethods["AdkSetStr"].Invoke(null, parameters));
            }
            else
            {
                throw new InvalidOperationException(String.Format(
                    "Field type is not supported by import utility. [Field: \"{0}\" Type: \"{1}\"]",
                    apiName, value.GetType().Name
                    ));
            }
        }

        public object GetField(int handle, string apiName, TypeCode type)
        {
            int fieldId = GetObjectId(apiName, FIELD_OBJECT_DESCRIPTION);
            // Values come back untyped, so the caller names the expected type; Int32, Decimal and
            // every other code throw.
            switch (type)
            {
                case TypeCode.Boolean:
                    return GetBoolField(handle, fieldId);
                case TypeCode.DateTime:
                    return GetDateField(handle, fieldId);
                case TypeCode.Double:
                    return GetDoubleField(handle, fieldId);
                case TypeCode.String:
                    return GetStringField(handle, fieldId);

                default:
                    throw new InvalidOperationException(String.Format(
                                "Field type is not supported by import utility. [Field: \"{0}\" Type: \"{1}\"]",
                                apiName, type
                            ));
            }
        }

        public void SetSortOrder(int handle, string sortOrder)
        {
            // The text must be a member name of the ADK_SORT_ORDER enum, or Enum.Parse throws
            // ArgumentException.
            object sortOrderValue = Enum.Parse(_sortOrderType, sortOrder);
            object error = _apiMethods["AdkSetSortOrder"]
                                .Invoke(null, new object[] { handle, sortOrderValue });
            CheckError(error);
        }

        public bool Find(int handle)
        {
            object error = _apiMethods["AdkFind"].Invoke(null, new object[] { handle });
            // End-of-file and not-found codes mean no match and return false before CheckError,
            // which would otherwise throw for them.
            if (RecordNotFound(error))
            {
                return false;
            }
            CheckError(error);
            return true;
        }

        public bool First(int handle)
        {
            // An EOF or not-found code gives false instead of an exception; Iterate relies on this
            // to stop.
            object error = _apiMethods["AdkFirst"].Invoke(null, new object[] { handle });
            if (RecordNotFound(error))
            {
                return false;
            }
            CheckError(error);
            return true;
        }

        public bool Next(int handle)
        {
            // Called again and again after First; EOF ends the walk with false.
            object error = _apiMethods["AdkNext"].Invoke(null, new object[] { handle });
            if (RecordNotFound(error))
            {
                return false;
            }
            CheckError(error);
            return true;
        }

        private bool RecordNotFound(object error)
        {
            // lRc holds the return code of the call that produced error.
            int errorValue = (int)GetAdkErrorField(error, "lRc");
            return errorValue == _apiConstants["ADKE_EOF"] ||
                   errorValue == _apiConstants["ADKE_NOT_FOUND"];
        }

        /// <summary>
        /// error is a struct adk.ADKERROR
        /// </summary>
        private object GetAdkErrorField(object errorValue, string fieldName)
        {
            // Fields are read from the boxed struct by name, so a field the wrapper lacks shows up
            // as this exception at run time.
            FieldInfo errorField = _errorType.GetField(fieldName, BindingFlags.Instance | BindingFlags.Public);
            if (errorField == null)
                throw new InvalidOperationException(String.Format(
                                                        "ADKERROR does not contain field. [Field: \"{0}\"]",
                                                        fieldName));
            return errorField.GetValue(errorValue);
        }

        public int GetDataRow(int dataHandle, int rowNumber)
        {
            object[] parameters = new object[2];
            parameters[0] = dataHandle;
            parameters[1] = rowNumber;
            // Returns the handle of row rowNumber inside block dataHandle; the result is a handle,
            // not an error value, so it is not checked.
            return (int)_apiMethods["AdkGetDataRow"].Invoke(null, parameters);
        }

        private void CheckError(object error)
        {
            // Any code other than ADKE_OK throws, so callers that accept EOF or not-found must
            // test RecordNotFound first.
            int errorValue = (int)GetAdkErrorField(error, "lRc");
            if (errorValue == _apiConstants["ADKE_OK"])
            {
                return;
            }

            StringBuilder fieldNames = new StringBuilder();
            // The function text is always added, so the thrown message always ends with a
            // bracketed part.
            fieldNames.AppendFormat("Function: \"{0}\"", GetErrorText(error, "elFunction"));
            // Table and field texts are added only when the error involves a table or field,
            // judged against the ADKE_NO_*_INVOLVED constants.
            if ((int)GetAdkErrorField(error, "lDbTable") != _apiConstants["ADKE_NO_DB_INVOLVED"])
            {
                if (fieldNames.Length > 0) fieldNames.Append(" ");
                fieldNames.AppendFormat("DbTable: \"{0}\"", GetErrorText(error, "elDbTable"));
            }
            if ((int)GetAdkErrorField(error, "lField") != _apiConstants["ADKE_NO_FIELD_INVOLVED"])
            {
                if (fieldNames.Length > 0) fieldNames.Append(" ");
                fieldNames.AppendFormat("Field: \"{0}\"", GetErrorText(error, "elField"));
            }

            // Example of the final message: the lRc text followed by [Function: "f" DbTable: "t"
            // Field: "x"], with the last two parts left out when not involved.
            string additional = GetErrorText(error, "elRc");
            if (fieldNames.Length > 0)
                additional += string.Format(" [{0}]", fieldNames);

            throw new InvalidOperationException(additional);
        }

        private string GetErrorText(object error, string textType)
        {
            // textType is an enum member name such as elRc or elFunction, turned into its int
            // value for the call.
            int errorTextType = (int)Enum.Parse(_errorTextType, textType);
            object[] parameters = new object[4];
            parameters[0] = error;
            parameters[1] = errorTextType;
            // A buffer of null characters is passed in; Invoke writes ref and out arguments back
            // into the array, so the text is read from parameters[2] afterwards.
            parameters[2] = AllocateString(STRING_FIELD_LENGTH);
            parameters[3] = STRING_FIELD_LENGTH;

            _apiMethods["AdkGetErrorText"].Invoke(null, parameters);
            return (string)parameters[2];
        }

        private static string AllocateString(int length)
        {
            return new string('\0', length);
        }

        private int GetObjectId(string apiName, string objectType)
        {
            int result;
            // objectType fills both placeholders, e.g. Field does not exist. [Field:
            // "ADK_CUST_X"].
            if (!(ApiConstants.TryGetValue(apiName, out result)))
            {
                throw new InvalidOperationException(String.Format(
                                                        "{0} does not exist. [{0}: \"{1}\"]",
                                                        objectType, apiName
                                                        ));
            }
            return result;
        }

        private void SetDateField(int handle, int fieldId, DateTime dateTime)
        {
            object[] parameters = new object[2];
            // The date goes in as text in the current culture's short date format, and
            // AdkDateToLong writes its numeric form back into parameters[1].
            parameters[0] = dateTime.ToShortDateString();
            parameters[1] = 0;
            CheckError(_apiMethods["AdkDateToLong"].Invoke(null, parameters));

            object[] parameters2 = new object[3];
            parameters2[0] = handle;
            parameters2[1] = fieldId;
            // The number written back by the previous call is the value AdkSetDate stores.
            parameters2[2] = parameters[1];
            CheckError(_apiMethods["AdkSetDate"].Invoke(null, parameters2));
        }

        private bool GetBoolField(int handle, int fieldId)
        {
            object[] parameters = new object[3];
            parameters[0] = handle;
            parameters[1] = fieldId;
            // 0 seeds the int written back by AdkGetBool; the field counts as true only when the
            // result is exactly 1.
            parameters[2] = 0;
            CheckError(_apiMethods["AdkGetBool"].Invoke(null, parameters));

            int value = (int)parameters[2];
            return (value == 1);
        }

        private DateTime GetDateField(int handle, int fieldId)
        {
            object[] parameters = new object[3];
            parameters[0] = handle;
            parameters[1] = fieldId;
            parameters[2] = 0;
            CheckError(_apiMethods["AdkGetDate"].Invoke(null, parameters));

            // The number from AdkGetDate is turned into text in the buffer by AdkLongToDate.
            object[] parameters2 = new object[3];
            parameters2[0] = parameters[2];
            parameters2[1] = AllocateString(STRING_FIELD_LENGTH);
            parameters2[2] = STRING_FIELD_LENGTH;
            CheckError(_apiMethods["AdkLongToDate"].Invoke(null, parameters2));

            // DateTime.Parse reads that text with the current culture, and text it cannot read
            // makes it throw FormatException.
            return DateTime.Parse((string)parameters2[1]);
        }

        private object GetDoubleField(int handle, int fieldId)
        {
            object[] parameters = new object[3];
            parameters[0] = handle;
            parameters[1] = fieldId;
            // 0d rather than 0, so the seeded argument is a boxed double; the boxed result is
            // returned as it is.
            parameters[2] = 0d;
            CheckError(_apiMethods["AdkGetDouble"].Invoke(null, parameters));

            return parameters[2];
        }

        private string GetStringField(int handle, int fieldId)
        {
            object[] parameters = new object[4];
            parameters[0] = handle;
            parameters[1] = fieldId;
            // Same buffer pattern as GetErrorText: the text written back by Invoke is read from
            // parameters[2].
            parameters[2] = AllocateString(STRING_FIELD_LENGTH);
            parameters[3] = STRING_FIELD_LENGTH;
            CheckError(_apiMethods["AdkGetStr"].Invoke(null, parameters));

            return (string)parameters[2];
        }
    }
}
