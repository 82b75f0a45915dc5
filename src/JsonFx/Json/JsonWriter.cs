namespace JsonFx.Json
{
	/// <summary>
	/// The writer that IJsonSerializable.WriteJson is handed. Nothing in this library writes JSON,
	/// so the type has no members of its own.
	/// </summary>
	public class JsonWriter
	{
	}
}
