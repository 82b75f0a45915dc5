/*
 * Lets a type read itself from a JsonReader and write itself to a JsonWriter.
 */
using System.ComponentModel.Design.Serialization;

namespace JsonFx.Json
{
	public interface IJsonSerializable
	{
		void ReadJson(JsonReader reader);
		void WriteJson(JsonWriter writer);
	}
}
