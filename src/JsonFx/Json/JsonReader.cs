/*
 * Parses a single JSON value by recursive descent over one string, using one cursor, index, that
 * every method shares. Tokenize skips white space and names the next token without moving past it.
 * ReadValue passes that token to ReadObject, ReadArray or ReadString, to ReadNumber, or reads a
 * literal itself. Each of these starts on its opening character and leaves index just past the
 * value. Every syntax error is thrown as JsonDeserializationException with the cursor position.
 * Deserialize catches it and returns null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace JsonFx.Json
{
	/// <summary>
	/// Reads one JSON value from a string: an object as Dictionary&lt;string, object&gt; in the order
	/// of its names, an array as object[], a string, a bool, null, or a number as int, long or double.
	/// </summary>
	public class JsonReader
	{
		#region Constants

		/// <summary>
		/// The literal of each literal token, indexed by its JsonToken value.
		/// </summary>
		private static readonly string[] Literals = { "", "null", "false", "true", "NaN", "Infinity", "-Infinity" };

		#endregion Constants

		#region Fields

		private readonly string source;
		/// <summary>
		/// Offset of the next unread character. It is only ever moved forward.
		/// </summary>
		private int index;

		#endregion Fields

		#region Constructors

		public JsonReader(string input)
		{
			this.source = input;
			this.index = 0;
		}

		#endregion Constructors

		#region Methods

		/// <summary>
		/// Returns the value, or null when the text is not one JSON value followed by white space alone.
		/// </summary>
		public object Deserialize()
		{
			try
			{
				object value = this.ReadValue(this.Tokenize());
				// A second Tokenize must reach the end, so "{} {}" is rejected even though its
				// first value is complete.
				if (this.Tokenize() != JsonToken.End)
				{
					throw new JsonDeserializationException("Text after the JSON value", this.index);
				}
				return value;
			}
			catch (JsonDeserializationException)
			{
				// The text "null" also yields null, so a null result alone does not show that
				// parsing failed.
				return null;
			}
		}

		/// <summary>
		/// Skips white space and names the token that starts at the current position, without consuming it.
		/// </summary>
		private JsonToken Tokenize()
		{
			// Char.IsWhiteSpace accepts any Unicode white space, not just space, tab, CR and LF.
			while (this.index < this.source.Length && Char.IsWhiteSpace(this.source[this.index]))
			{
				this.index++;
			}
			if (this.index >= this.source.Length)
			{
				return JsonToken.End;
			}

			char c = this.source[this.index];
			switch (c)
			{
				case '{': return JsonToken.ObjectStart;
				case '}': return JsonToken.ObjectEnd;
				case '[': return JsonToken.ArrayStart;
				case ']': return JsonToken.ArrayEnd;
				case ':': return JsonToken.NameDelim;
				case ',': return JsonToken.ValueDelim;
				case '"': return JsonToken.String;
			}

			// Tries Literals[1] to Literals[6] as prefixes at the cursor. A source too short for a
			// literal compares unequal. "-Infinity" is matched here before the '-' test below, so
			// it becomes a literal, while "-5" matches no literal and falls through to Number.
			for (int t = (int)JsonToken.Null; t <= (int)JsonToken.NegativeInfinity; t++)
			{
				if (String.CompareOrdinal(this.source, this.index, Literals[t], 0, Literals[t].Length) == 0)
				{
					return (JsonToken)t;
				}
			}

			// Only the first character is checked. ReadNumber rejects a malformed remainder.
			if (c == '-' || (c >= '0' && c <= '9'))
			{
				return JsonToken.Number;
			}
			throw new JsonDeserializationException("Illegal JSON sequence", this.index);
		}

		private object ReadValue(JsonToken token)
		{
			switch (token)
			{
				case JsonToken.ObjectStart: return this.ReadObject();
				case JsonToken.ArrayStart: return this.ReadArray();
				case JsonToken.String: return this.ReadString();
				case JsonToken.Number: return this.ReadNumber();
			}
			// Tokens outside the literal range reach this point, such as End, '}', ']', ':' or
			// ','. For example, "[1,]" hands ArrayEnd here and fails.
			if (token < JsonToken.Null || token > JsonToken.NegativeInfinity)
			{
				throw new JsonDeserializationException("Expected a JSON value", this.index);
			}

			// Consumes the literal's text. Null matches no case below and returns null.
			this.index += Literals[(int)token].Length;
			switch (token)
			{
				case JsonToken.False: return false;
				case JsonToken.True: return true;
				case JsonToken.NaN: return Double.NaN;
				case JsonToken.PositiveInfinity: return Double.PositiveInfinity;
				case JsonToken.NegativeInfinity: return Double.NegativeInfinity;
			}
			return null;
		}

		/// <summary>
		/// Entered with index on '{' and returns with index past the matching '}'.
		/// </summary>
		private Dictionary<string, object> ReadObject()
		{
			Dictionary<string, object> result = new Dictionary<string, object>();

			this.index++;
			JsonToken token = this.Tokenize();
			if (token == JsonToken.ObjectEnd)
			{
				this.index++;
				return result;
			}

			while (true)
			{
				if (token != JsonToken.String)
				{
					throw new JsonDeserializationException("Expected an object member name", this.index);
				}
				string name = this.ReadString();

				if (this.Tokenize() != JsonToken.NameDelim)
				{
					throw new JsonDeserializationException("Expected ':'", this.index);
				}
				this.index++;
				// A repeated name overwrites the earlier value, so the last one wins.
				result[name] = this.ReadValue(this.Tokenize());

				token = this.Tokenize();
				if (token == JsonToken.ObjectEnd)
				{
					this.index++;
					return result;
				}
				if (token != JsonToken.ValueDelim)
				{
					throw new JsonDeserializationException("Expected ',' or '}'", this.index);
				}
				this.index++;
				// After a comma the loop requires a string name, so a trailing comma as in
				// {"a":1,} fails at the name check.
				token = this.Tokenize();
			}
		}

		/// <summary>
		/// Same shape as ReadObject. Values are collected in a List and returned as object[].
		/// </summary>
		private object[] ReadArray()
		{
			List<object> result = new List<object>();

			this.index++;
			JsonToken token = this.Tokenize();
			if (token == JsonToken.ArrayEnd)
			{
				this.index++;
				return result.ToArray();
			}

			while (true)
			{
				result.Add(this.ReadValue(token));

				token = this.Tokenize();
				if (token == JsonToken.ArrayEnd)
				{
					this.index++;
					return result.ToArray();
				}
				if (token != JsonToken.ValueDelim)
				{
					throw new JsonDeserializationException("Expected ',' or ']'", this.index);
				}
				this.index++;
				// After a comma the next token goes straight to ReadValue, which rejects ']' and
				// so rejects a trailing comma.
				token = this.Tokenize();
			}
		}

		/// <summary>
		/// Entered on the opening quote. On success index ends just past the closing quote.
		/// </summary>
		private string ReadString()
		{
			StringBuilder builder = new StringBuilder();

			// skip the opening quote
			for (this.index++; this.index < this.source.Length; this.index++)
			{
				char c = this.source[this.index];
				if (c == '"')
				{
					this.index++;
					return builder.ToString();
				}
				if (c != '\\')
				{
					builder.Append(c);
					continue;
				}

				// A backslash at the very end breaks out of the loop and is reported as an
				// unterminated string.
				if (++this.index >= this.source.Length)
				{
					break;
				}
				switch (this.source[this.index])
				{
					case '"': builder.Append('"'); break;
					case '\\': builder.Append('\\'); break;
					case '/': builder.Append('/'); break;
					case 'b': builder.Append('\b'); break;
					case 'f': builder.Append('\f'); break;
					case 'n': builder.Append('\n'); break;
					case 'r': builder.Append('\r'); break;
					case 't': builder.Append('\t'); break;
					case 'u':
					{
						int code;
						// With index on 'u', the four hex digits are at index+1 to index+4, so
						// index+4 must be inside the string. AllowHexSpecifier accepts hex digits
						// only, with no sign or "0x".
						if (this.index + 4 >= this.source.Length ||
							!Int32.TryParse(this.source.Substring(this.index + 1, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code))
						{
							throw new JsonDeserializationException("Illegal \\u escape", this.index);
						}
						builder.Append((char)code);
						// This skips the four digits. The loop's own increment then steps past the
						// last one.
						this.index += 4;
					}break;
					default:
						throw new JsonDeserializationException("Illegal escape", this.index);
				}
			}
			throw new JsonDeserializationException("Unterminated JSON string", this.index);
		}

		/// <summary>
		/// Scans an optional '-', then digits, an optional fraction and an optional exponent. A
		/// whole number is returned as int if it fits, else long, else double. For example, -42
		/// becomes int, 12345678901 becomes long, and 1.5 or 2E2 becomes double (200.0). Leading
		/// zeros are accepted, so "007" gives 7.
		/// </summary>
		private object ReadNumber()
		{
			int start = this.index;
			bool whole = true;

			if (this.source[this.index] == '-')
			{
				this.index++;
			}
			// SkipDigits throws when there are no digits, so "-", "1." and "1e" are all rejected.
			this.SkipDigits();
			if (this.index < this.source.Length && this.source[this.index] == '.')
			{
				whole = false;
				this.index++;
				this.SkipDigits();
			}
			if (this.index < this.source.Length && (this.source[this.index] == 'e' || this.source[this.index] == 'E'))
			{
				whole = false;
				this.index++;
				if (this.index < this.source.Length && (this.source[this.index] == '+' || this.source[this.index] == '-'))
				{
					this.index++;
				}
				this.SkipDigits();
			}

			string text = this.source.Substring(start, this.index - start);
			if (whole)
			{
				int n;
				long l;
				if (Int32.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out n))
				{
					return n;
				}
				if (Int64.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out l))
				{
					return l;
				}
			}

			double d;
			if (!Double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
			{
				throw new JsonDeserializationException("Illegal JSON number", start);
			}
			return d;
		}

		/// <summary>
		/// Skips one or more digits.
		/// </summary>
		private void SkipDigits()
		{
			// Throws when no digit is found, so every part of a number must have at least one
			// digit.
			int start = this.index;
			while (this.index < this.source.Length && this.source[this.index] >= '0' && this.source[this.index] <= '9')
			{
				this.index++;
			}
			if (this.index == start)
			{
				throw new JsonDeserializationException("Expected a digit", this.index);
			}
		}

		#endregion Methods
	}
}
