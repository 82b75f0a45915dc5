using System;
using System.ComponentModel.Design.Serialization;

namespace JsonFx.Json
{
	/// <summary>
	/// Token kinds produced by the JSON reader. End is zero, so a default value means end of input.
	/// NaN and the infinities are accepted as literals beyond standard JSON.
	/// </summary>
	internal enum JsonToken
	{
		/// <summary>
		/// End of the JSON string
		/// </summary>
		End = 0,
		
		/// <summary>
		/// Literal null
		/// </summary>
		Null = 1,

		/// <summary>
		/// Literal false
		/// </summary>
		False = 2,

		/// <summary>
		/// Literal true
		/// </summary>
		True = 3,

		/// <summary>
		/// Literal NaN
		/// </summary>
		NaN = 4,

		/// <summary>
		/// Literal Infinity
		/// </summary>
		PositiveInfinity = 5,

		/// <summary>
		/// Literal -Infinity
		/// </summary>
		NegativeInfinity = 6,

		/// <summary>
		/// A JSON number
		/// </summary>
		Number = 7,

		/// <summary>
		/// A JSON string (delimited by double quotes)
		/// </summary>
		String = 8,

		/// <summary>
		/// Array begin  [
		/// </summary>
		ArrayStart = 9,

		/// <summary>
		/// Array end    ]
		/// </summary>
		ArrayEnd = 10,

		/// <summary>
		/// Object begin {
		/// </summary>
		ObjectStart = 11,

		/// <summary>
		/// Object end   }
		/// </summary>
		ObjectEnd = 12,

		/// <summary>
		/// Name delimiter :
		/// </summary>
		NameDelim = 13,

		/// <summary>
		/// Value delimiter ,
		/// </summary>
		ValueDelim = 14
	}
}
