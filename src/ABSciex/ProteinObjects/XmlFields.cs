/*
 * Maps objects to XML by reflection over their public instance fields. Write turns each non-null
 * field into a child element named after the field, each list item into a child named after its
 * type, and each simple value into text. Read builds a value of a given type from an element. Fill
 * sets the fields of an existing object from its child elements and recurses into nested objects
 * that are already present.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;

namespace ABSciex.ProteinObjects
{
	/// <summary>
	/// Writes the public fields of an object as XML elements, and reads them back.
	/// Used for the parameter files, the method files and the data files of the workflow directory.
	/// </summary>
	internal static class XmlFields
	{
		static bool IsSimple(Type t)
		{
			return t.IsPrimitive || t.IsEnum || t == typeof(string);
		}

		public static void Write(XmlWriter w, string name, object o)
		{
			w.WriteStartElement(name);
			if (IsSimple(o.GetType()))
			{
				// Other simple values use the invariant culture, so 1.5f is written "1.5" on every
				// locale.
				w.WriteString(o is bool flag ? XmlConvert.ToString(flag) : Convert.ToString(o, CultureInfo.InvariantCulture));
			}
			else if (o is IEnumerable list)
			{
				foreach (object item in list)
				{
					Write(w, item.GetType().Name, item);
				}
			}
			else
			{
				foreach (FieldInfo f in o.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
				{
					object v = f.GetValue(o);
					if (v != null)
					{
						Write(w, f.Name, v);
					}
				}
			}
			w.WriteEndElement();
		}

		public static string ToXMLString(string name, object o)
		{
			StringWriter sw = new StringWriter(CultureInfo.InvariantCulture);
			using (XmlWriter w = XmlWriter.Create(sw, new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true }))
			{
				Write(w, name, o);
			}
			return sw.ToString();
		}

		public static object Read(XElement e, Type t)
		{
			if (t == typeof(string))
			{
				return e.Value;
			}
			if (t.IsEnum)
			{
				return Enum.Parse(t, e.Value);
			}
			if (t.IsPrimitive)
			{
				return Convert.ChangeType(e.Value, t, CultureInfo.InvariantCulture);
			}
			if (t.IsArray)
			{
				ArrayList items = new ArrayList();
				foreach (XElement c in e.Elements())
				{
					items.Add(Read(c, t.GetElementType()));
				}
				// An element with no children gives an empty array, not null.
				return items.ToArray(t.GetElementType());
			}
			object o = Activator.CreateInstance(t);
			if (o is IList list)
			{
				foreach (XElement c in e.Elements())
				{
					list.Add(Read(c, t.GetGenericArguments()[0]));
				}
				return o;
			}
			Fill(e, o);
			return o;
		}

		/// <summary>
		/// Sets the fields named by the child elements; nested objects already present are updated in place.
		/// </summary>
		public static void Fill(XElement e, object o)
		{
			foreach (XElement c in e.Elements())
			{
				FieldInfo f = o.GetType().GetField(c.Name.LocalName, BindingFlags.Public | BindingFlags.Instance);
				if (f == null)
				{
					// Unknown element names are skipped, so extra data in a file does not stop
					// reading.
					continue;
				}
				object current = f.GetValue(o);
				// Strings, enums, primitives and collections are replaced. A non-null nested
				// object is filled in place, so its fields that the element does not name keep
				// their values.
				if (current != null && !IsSimple(f.FieldType) && !(current is IEnumerable))
				{
					Fill(c, current);
				}
				else
				{
					f.SetValue(o, Read(c, f.FieldType));
				}
			}
		}
	}
}
