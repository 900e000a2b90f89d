/*
 * Describes one field of an import component, built from its XML element. The element name is
 * upper-cased and prefixed to form the API name, and a type attribute selects the TypeCode. The
 * value is filled later by ParseValue, which reads a named variable from the shared dictionary,
 * builds a nested Component for Object-typed fields, or converts the element text. Unknown types,
 * undefined variables, type mismatches and malformed text surface as InvalidOperationException,
 * and Find looks a field up by name ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Selletec.ErpLink.VismaSpcs
{
    /// <summary>
    /// Short utility class that provides parsing of field type and value.
    /// </summary>
    internal class Field
    {
        private const string TYPE_ATTRIBUTE = "type";
        private const string VARIABLE_ATTRIBUTE = "variable";


        private readonly string _name;
        private readonly TypeCode _type;
        private readonly string _apiPrefix;
        private readonly string _variable;
        /// <summary>
        /// Stays null until ParseValue runs, and also afterwards when the text is empty or the
        /// variable holds null.
        /// </summary>
        private object _value;


        public string ApiName { get { return _apiPrefix + _name; } }
        public string Name { get { return _name; } }
        public object Value { get { return _value; } }
        public TypeCode Type { get { return _type; } }
        public string Variable { get { return _variable; } }
        public bool IsDataField { get { return _type == TypeCode.Object; } }
        public bool HasValue { get { return _value != null; } }

        /// <summary>
        /// Object-typed fields carry a nested Component instead of a scalar, and this casts Value
        /// to it, so read Data only when IsDataField is true.
        /// </summary>
        public Component Data { get { return (Component) _value; } }


        public Field(XmlElement fieldElement, string apiPrefix)
        {
            if (fieldElement == null) throw new ArgumentNullException("fieldElement");
            if (apiPrefix == null) throw new ArgumentNullException("apiPrefix");

            _apiPrefix = apiPrefix;

            // Upper-casing the name means, for example, element name with prefix ADK_X_ gives
            // ApiName ADK_X_NAME.
            _name = fieldElement.Name.ToUpperInvariant();
            _type = ParseFieldType(fieldElement);
            // GetAttribute returns an empty string when the attribute is missing, so Variable is
            // empty rather than null for fields without a variable.
            _variable = fieldElement.GetAttribute(VARIABLE_ATTRIBUTE);
        }


        internal static object ParseValue(TypeCode type, string value)
        {
            // Empty text yields null before the type is examined, so a blank element passes even
            // for a type the switch below rejects.
            if (string.IsNullOrEmpty(value)) return null;

            switch (type) {
                case TypeCode.String:
                    return value;
                case TypeCode.Boolean:
                    return ParseBooleanField(value);
                case TypeCode.DateTime:
                    // Dates are read as XML date strings and converted to local time.
                    return XmlConvert.ToDateTime(value, XmlDateTimeSerializationMode.Local);
                case TypeCode.Double:
                    // XmlConvert uses the invariant XML number format, so 12.5 parses to 12.5
                    // while 12,5 throws FormatException.
                    return XmlConvert.ToDouble(value);
                // Only the four types above convert text, even though ParseFieldType accepts any
                // TypeCode name, so a field typed Int32 with text throws here.
                default:
                    throw new InvalidOperationException(string.Format("Type of the field is not supported by the import utility. [Type: \"{0}\"]", type));
            }
        }

        public void ParseValue(XmlElement fieldElement, Dictionary<string, object> variables)
        {
            if (variables == null) throw new ArgumentNullException("variables");

            // A variable reference wins over both the element text and the Object type, and the
            // variable's value is used as is after a type check.
            if (!string.IsNullOrEmpty(Variable)) {
                _value = GetVariable(variables);
                return;
            }

            if (Type == TypeCode.Object) {
                // Only the first child node becomes the nested component, and the direct cast
                // throws if that node is text or a comment rather than an element.
                _value = new Component((XmlElement) fieldElement.FirstChild, variables);
                return;
            }

            try {
                _value = ParseValue(Type, fieldElement.InnerText);
            } catch (FormatException ex) {
                throw new InvalidOperationException(
                    string.Format("Field value has invalid format. [Field: \"{0}\" Value: \"{1}\"]", Name, fieldElement.InnerText),
                    ex);
            }
        }

        private object GetVariable(IDictionary<string, object> variables)
        {
            // The variable must already be stored in the dictionary when this runs, or the field
            // is rejected.
            if (!variables.ContainsKey(Variable)) {
                throw new InvalidOperationException(string.Format("Field references undefined variable. [Field: \"{0}\" Variable: \"{1}\"]", Name, Variable));
            }

            object value = variables[Variable];
            // A stored null skips the type check and is returned as null.
            if (value != null) CheckValueType(value);
            
            return value;
        }

        private void CheckValueType(object value)
        {
            // The runtime type must map to exactly this field's TypeCode and no conversion is
            // attempted, so a Double variable feeding a String field throws.
            TypeCode valueType = System.Type.GetTypeCode(value.GetType());
            if (valueType != Type) {
                throw new InvalidOperationException(string.Format("Value type mismatch. [ValueType: \"{0}\" FieldType: \"{1}\" Field: \"{2}\"]", valueType, 
                                                                    Type, Name));
            }
        }

        private static object ParseBooleanField(string value)
        {
            if (!string.IsNullOrEmpty(value)) {
                // Accepts 1 and 0, and true and false in any case; anything else, such as yes,
                // throws FormatException, which ParseValue rewraps.
                if (value == "1" ||value.Equals("true", StringComparison.OrdinalIgnoreCase)) return true;
                if (value == "0" || value.Equals("false", StringComparison.OrdinalIgnoreCase)) return false;
            }

            throw new FormatException();
        }

        private static TypeCode ParseFieldType(XmlElement field)
        {
            // A missing type attribute defaults to String, and parsing ignores case, so double and
            // DOUBLE both give Double.
            var stringType = XmlHelper.GetAttribute(field, TYPE_ATTRIBUTE, TypeCode.String.ToString());
            TypeCode result;
            try {
                result = (TypeCode) Enum.Parse(typeof(TypeCode), stringType, true);
            } catch (ArgumentException ) {
                throw new InvalidOperationException(
                    string.Format("Field type is not supported. [Field: \"{0}\" Type: \"{1}\"]", field.Name, stringType));
            }

            return result;
        }

        public static Field Find(Field[] fields, string fieldName)
        {
            // A linear scan where the first match wins if names repeat; null is returned when
            // nothing matches.
            foreach (Field v in fields) {
				if (v.Name.Equals(fieldName, StringComparison.OrdinalIgnoreCase)) {
					return v;
				}
			}

			return null;
        }
    }
}
