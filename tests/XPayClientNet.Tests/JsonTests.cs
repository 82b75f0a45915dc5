/*
 * Tests JsonReader's decoding and rejection of input, CTX.JsonArray filling the reply table,
 * JsonNameAttribute.GetJsonName on enum values and fields, and
 * JsonDeserializationException.GetLineAndColumn.
 */
using System;
using System.Collections.Generic;
using JsonFx.Json;
using Xunit;
using XPayClientNet;

public class JsonTests
{
	enum Named
	{
		[JsonName("first")] First,
		Plain
	}

	[Fact]
	public void GatewayReplyFillsTheReplyTable()
	{
		object reply = new JsonReader("{\"LGD_RESPCODE\":\"0000\",\"LGD_RESPMSG\":\"ok\",\"LGD_RESPONSE\":[" +
			"{\"LGD_TID\":\"t1\",\"LGD_AMOUNT\":1000,\"LGD_NOTE\":null},{\"LGD_TID\":\"t2\",\"LGD_EXTRA\":\"x\"}]}").Deserialize();
		Assert.True(reply is System.Collections.IDictionary);

		XPayClient client = new XPayClient();
		client.Init(TestHome.Make(), "test");
		CTX tx = new CTX(client);
		// The column names come from the first row only. Numbers are stored as text ("1000"). A
		// column missing from a row gives null, and a name found only in a later row gives "".
		tx.JsonArray((object[])((IDictionary<string, object>)reply)["LGD_RESPONSE"]);

		Assert.Equal(2, tx.m_nResArrayCount);
		Assert.Equal(3, tx.m_nResEntryCount);
		Assert.Equal(new string[] { "LGD_TID", "LGD_AMOUNT", "LGD_NOTE" }, tx.m_szResNames);
		Assert.Equal("1000", tx.Response("LGD_AMOUNT", 0));
		Assert.Equal("t2", tx.Response("LGD_TID", 1));
		Assert.Null(tx.Response("LGD_AMOUNT", 1));
		Assert.Equal("", tx.Response("LGD_EXTRA", 1));

		tx = new CTX(client);
		// An empty array leaves zero rows and zero names.
		tx.JsonArray(new object[0]);
		Assert.Equal(0, tx.m_nResArrayCount);
		Assert.Equal(0, tx.m_nResEntryCount);
	}

	[Fact]
	public void ReaderDecodesEscapesNumbersAndLiterals()
	{
		IDictionary<string, object> map = (IDictionary<string, object>)new JsonReader(
			" {\"s\":\"q\\\" b\\\\ s\\/ \\b\\f\\n\\r\\t \\u00e9\\uD55C\", \"i\":-42, \"l\":12345678901, \"d\":1.5, \"e\":2E2," +
			" \"t\":true, \"f\":false, \"n\":null, \"nan\":NaN, \"inf\":Infinity, \"ninf\":-Infinity, \"a\":[], \"o\":{}} ").Deserialize();

		Assert.Equal("q\" b\\ s/ \b\f\n\r\t \u00e9\uD55C", map["s"]);
		Assert.Equal(-42, map["i"]);
		Assert.Equal(12345678901L, map["l"]);
		Assert.Equal(1.5, map["d"]);
		Assert.Equal(200.0, map["e"]);
		Assert.Equal(true, map["t"]);
		Assert.Equal(false, map["f"]);
		Assert.Null(map["n"]);
		Assert.True(double.IsNaN((double)map["nan"]));
		Assert.Equal(double.PositiveInfinity, map["inf"]);
		Assert.Equal(double.NegativeInfinity, map["ninf"]);
		Assert.Empty((object[])map["a"]);
		Assert.Empty((IDictionary<string, object>)map["o"]);
	}

	/// <summary>
	/// Each input fails at a different step. The cases are an illegal start character, an
	/// unterminated object, an empty text, a second value, a trailing comma, a missing ':', an
	/// unknown escape, and a '-' with no digits.
	/// </summary>
	[Theory]
	[InlineData("<html><body>Error</body></html>")]
	[InlineData("{\"LGD_RESPCODE\":\"0000\"")]
	[InlineData("")]
	[InlineData("{} {}")]
	[InlineData("[1,]")]
	[InlineData("{\"a\" 1}")]
	[InlineData("\"\\x\"")]
	[InlineData("-")]
	public void ReaderGivesNullForTextThatIsNotOneValue(string text)
	{
		Assert.Null(new JsonReader(text).Deserialize());
	}

	[Fact]
	public void GetJsonNameReadsTheAttribute()
	{
		// GetJsonName gives null when there is no attribute, for an undefined enum value, and for
		// null. It accepts a FieldInfo as well as an enum value, and throws ArgumentException for
		// any other type.
		Assert.Equal("first", JsonNameAttribute.GetJsonName(Named.First));
		Assert.Null(JsonNameAttribute.GetJsonName(Named.Plain));
		Assert.Null(JsonNameAttribute.GetJsonName((Named)7));
		Assert.Null(JsonNameAttribute.GetJsonName(null));
		Assert.Equal("first", JsonNameAttribute.GetJsonName(typeof(Named).GetField("First")));
		Assert.Throws<ArgumentException>(() => JsonNameAttribute.GetJsonName("text"));
	}

	[Fact]
	public void GetLineAndColumnCountsFromOne()
	{
		int line, col;
		new JsonDeserializationException("", 4).GetLineAndColumn("ab\ncd", out line, out col);
		Assert.Equal(2, line);
		Assert.Equal(2, col);

		// An offset past the end is clamped, giving column 4, one past "abc".
		new JsonDeserializationException("", 99).GetLineAndColumn("abc", out line, out col);
		Assert.Equal(1, line);
		Assert.Equal(4, col);
	}
}
