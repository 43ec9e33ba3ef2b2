using System;
using System.Collections;
using System.IO;
using System.Text.RegularExpressions;

namespace MailClient
{
	public class Header
	{
		/// <summary>
		/// Stores a header field.
		/// </summary>
		public class Field
		{
			/// <summary>
			/// The name is everything before the first colon, and the value starts after the
			/// whitespace that follows it, if any: "Subject:x" gives "x", and "Subject:" an empty
			/// value.
			/// </summary>
			private Regex regex = new Regex(@"([^:]+):\s*(.*)");
			private string name = "";
			private string value = "";
			private ArrayList attributes = new ArrayList();
			private const char ATTRIBUTE_SEPARATOR = ';';
			private const string SEPARATOR = ": ";
			
			/// <summary>
			/// Stores an attribute of a header field.
			/// </summary>
			public class Attribute
			{
				private string name = "";
				private string value = "";
				/// <summary>
				/// For example, charset="utf-8" gives name "charset" and value "utf-8". The value
				/// stops at the next quote. Text without '=' becomes the name, with an empty value.
				/// </summary>
				private Regex regex = new Regex(@"([^=]+)=\s*""?([^""]*)");
				
				public Attribute(string line)
				{	
					Match m = regex.Match(line);

					if (m.Success)
					{
						name = m.Groups[1].Value;
						value = m.Groups[2].Value;
					}
					else
					{
						name = line;
					}
				}

                /// <summary>
                /// Creates a new attribute, using the given name and value.
                /// </summary>
                /// <param name="name">The name of the attribute.</param>
                /// <param name="value">The value of the attribute.</param>
                public Attribute(string name, string value)
                {
                    this.name = name;
                    this.value = value;
                }

				public string GetName()
				{
					return this.name;
				}

				public string GetValue()
				{
					return value;
				}
			}


			/// <summary>
			/// Creates a new field, using the given name and value.
			/// </summary>
			/// <param name="name">The name of the field.</param>
			/// <param name="value">The value of the field.</param>
			public Field(string name, string value)
			{
				this.name = name;
				SetValue(value);
			}

			/// <summary>
			/// Creates a new field from a line of text. Parses the line to find the name and value.
			/// </summary>
			/// <param name="line">The line to parse.</param>
			public Field(string line)
			{
				// The match is not checked. When it fails, the groups yield empty strings, so the
				// field gets an empty name and value.
				Match m = regex.Match(line);
				name = m.Groups[1].Value;
				SetValue(m.Groups[2].Value);
			}

			/// <summary>
			/// Gets the name of the field.
			/// </summary>
			/// <returns>The name of the field.</returns>
			public string GetName()
			{
				return name;
			}

			/// <summary>
			/// Gets the value of the field.
			/// </summary>
			/// <returns>The value of the field.</returns>
			public string GetValue()
			{
				return value;
			}

			/// <summary>
			/// Sets the value of the field.
			/// </summary>
			/// <param name="value">The new value of the field.</param>
			public void SetValue(string value)
			{
				this.value = value;
				attributes.Clear();
				// Splitting ignores quotes, so a ';' inside a quoted value splits that value. The
				// first piece, such as "text/plain" in "text/plain; charset=x", becomes an
				// attribute named by that text.
				foreach (string attributeText in value.Split(ATTRIBUTE_SEPARATOR))
				{
					attributes.Add(new Attribute(attributeText.Trim()));
				}
			}

			public Attribute GetAttribute(string name)
			{
				foreach (Attribute attribute in attributes)
				{
					// Attribute names are compared case-sensitively, unlike field names in
					// Header.GetField.
					if (attribute.GetName() == name)
					{
						return attribute;
					}
				}
				return null;
			}
			
			public ArrayList Attributes
			{
				get
				{
					return attributes;
				}
			}

			/// <summary>
			/// Converts the field to a textual representation in e-mail header format.
			/// </summary>
			/// <returns>A text string containing the field.</returns>
			public string ToString()
			{
				// This hides object.ToString rather than overriding it, so it runs only when
				// called through a Field reference, as Header.ToString does. Values are rejoined
				// with ": " whatever the original spacing was.
				return name + SEPARATOR + value;
			}
		}

		private ArrayList fields = new ArrayList();

		/// <summary>
		/// Creates a new, blank e-mail header.
		/// </summary>
		public Header()
		{
		}

		/// <summary>
		/// Allows for constructing a header with all the fields in an existing header.
		/// </summary>
		public Header(Field[] fields)
		{
			this.fields.AddRange(fields);
		}

		/// <summary>
		/// Constructs a new header by parsing an existing file.
		/// </summary>
		public Header(string filePath) : this()
		{
			Parse(filePath);
		}

		/// <summary>
		/// Parses a message header into its constituent fields.
		/// </summary>
		public void Parse(string filePath)
		{
			// Reads only up to the first empty line, which ends the header. An empty file, or one
			// that starts with a blank line, yields a single field with an empty name and value.
			StreamReader reader = new StreamReader(filePath);
			try
			{
				string line;
				string fieldText = "";
				
				while ((line = reader.ReadLine()) != null)
				{
					if (line.Length == 0) break;
					else if (fieldText.Length == 0 || line[0] == '\t' || line[0] == ' ')
					{
						// Continuation lines starting with a tab or a space are appended without
						// the line break, and their leading whitespace is kept.
						fieldText += line;
					}
					else
					{
						fields.Add(new Field(fieldText));
						fieldText = line;
					}
				}
				
				fields.Add(new Field(fieldText));
			}
			finally
			{
				reader.Close();
			}
		}

		/// <summary>
		/// Finds information about a field in the header.
		/// </summary>
		public Field GetField(string name)
		{
			foreach (Field f in fields)
			{
				// The comparison ignores case, and the first match wins when a field repeats.
				if (f.GetName().ToLower() == name.ToLower())
				{
					return f;
				}
			}
			return null;
		}

		/// <summary>
		/// Gets the value of a field, using a static method to create the header automatically.
		/// </summary>
		public static string GetFieldValue(string filePath, string fieldName)
		{
			// Reads and parses the file again on every call.
			Header h = new Header(filePath);
			return h.GetFieldValue(fieldName);
		}
      
		public void AddField(Field field)
		{
			fields.Add(field);
		}

		public void RemoveField(Field field)
		{
			fields.Remove(field);
		}

        /// <summary>
        /// Does the header contain a specified named field.
        /// </summary>
        /// <param name="name">The name of the field.</param>
        /// <returns>True if the field is present.</returns>
		public bool ContainsField(string name)
		{
			if (GetField(name) != null)
			{
				return true;
			}
			return false;
		}

		public Field.Attribute GetFieldAttribute(string fieldName, string attributeName)
		{
			Field f = GetField(fieldName);
			if (f != null)
			{
				return f.GetAttribute(attributeName);
			}
			return null;
		}

		/// <summary>
		/// Gets the value of the specified field.
		/// </summary>
		/// <param name="name">The name of requested field.</param>
		/// <returns>The value of the field, null if that field is not present.</returns>
		public string GetFieldValue(string name)
		{
			foreach (Field f in fields)
			{
				if (f.GetName().ToLower() == name.ToLower())
				{
					return f.GetValue();
				}
			}
			return null;
		}

		/// <summary>
		/// Converts the header to a textual representation in e-mail header format.
		/// </summary>
		/// <returns>A text string containing the header.</returns>
		public string ToString()
		{
			string text = "";
			foreach (Field f in fields)
			{
				// Each field ends with CRLF. No blank line is added to end the header.
				text += f.ToString() + "\r\n";
			}
			return text;
		}
	}
}
