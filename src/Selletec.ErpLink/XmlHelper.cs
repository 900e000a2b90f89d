using System;
using System.Xml;

namespace Selletec.ErpLink
{
	public static class XmlHelper
	{
		/// <summary>
		/// Returns the attribute's value, or the default value when the element has no such attribute.
		/// </summary>
		public static string GetAttribute(XmlElement element, string name, string defaultValue)
		{
			return element.HasAttribute(name) ? element.GetAttribute(name) : defaultValue;
		}

		/// <summary>
		/// Returns the attribute's value, or null when the element has no such attribute and it is not required.
		/// </summary>
		public static string GetAttribute(XmlElement element, string name, bool required)
		{
			if (required && !element.HasAttribute(name)) {
				throw new InvalidOperationException(string.Format("Required attribute is missing. [Element: \"{0}\" Attribute: \"{1}\"]", element.Name, name));
			}

			return GetAttribute(element, name, null);
		}
	}
}
