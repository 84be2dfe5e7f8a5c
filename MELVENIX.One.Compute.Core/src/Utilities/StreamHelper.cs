/*
 * Writes an object to a stream as UTF-8 JSON with Json.NET, using the given serializer settings or
 * the defaults when null.
 */
using System.Text;
using Newtonsoft.Json;

namespace MELVENIX.One.Compute.Core.Utilities;

public static class StreamHelper
{
	/// <summary>
	/// Serialize an object to a Stream
	/// </summary>
	public static void Serialize(
		object? @object, Stream stream, 
		bool leaveOpen = false,
		JsonSerializerSettings? serializerSettings = null
	)
	{
		// Disposing the writer flushes it and also closes the stream, unless leaveOpen is true.
		using var sw = new StreamWriter(stream, Encoding.UTF8, 1024, leaveOpen);
		var serializer = JsonSerializer.Create(serializerSettings);
		serializer.Serialize(sw, @object);
	}
}
