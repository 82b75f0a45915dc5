using System;
using System.Runtime.Serialization;

namespace JsonFx.Json
{
	/// <summary>
	/// The exception thrown when an error occurs during JSON serialization.
	/// </summary>
	public class JsonSerializationException : InvalidOperationException
	{
		#region Constructors

		public JsonSerializationException()
		{
		}

		public JsonSerializationException(string message)
			: base(message)
		{
		}

		public JsonSerializationException(string message, Exception innerException)
			: base(message, innerException)
		{
		}

		public JsonSerializationException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
		#endregion Constructors
	}

	/// <summary>
	/// The exception thrown when an error occurs during JSON deserialization.
	/// </summary>
	public class JsonDeserializationException : JsonSerializationException
	{
		#region Constructors

		public JsonDeserializationException(string message, int index)
			: base(message)
		{
			this.index = index;
		}

		public JsonDeserializationException(string message, Exception innerException, int index)
			: base(message, innerException)
		{
			this.index = index;
		}

		public JsonDeserializationException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
		#endregion Constructors

		#region Properties

		/// <summary>
		/// Stays -1 when no position is known, as with the serialization constructor.
		/// </summary>
		private int index = -1;
		/// <summary>
		/// Gets the location in the source where the error occurred.
		/// </summary>
		public int Index
		{
			get { return this.index; }
		}
		#endregion Properties

		#region Methods

		/// <summary>
		/// Gets the corresponding line and column number based on the Index position.
		/// </summary>
		public void GetLineAndColumn(string source, out int line, out int col)
		{
			if (source == null)
			{
				throw new ArgumentNullException();
			}

			col = 1;
			line = 1;

			bool seenNewLine = false;
			// The offset is clamped to the source length, and a negative Index leaves line and col
			// at 1. Only '\n' counts as a line break; the character after it is column 1.
			for (int i=System.Math.Min(this.index, source.Length); i>0; i--)
			{
				if (source[i-1] == '\n')
				{
					line++;
					seenNewLine = true;
				}

				if (!seenNewLine)
				{
					col++;
				}
			}
		}
		#endregion Methods
	}

}
