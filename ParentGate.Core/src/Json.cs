using System.Text.Json;
using System.Text.Json.Serialization;

namespace ParentGate.Core;

/// <summary>The one JSON shape ParentGate writes and reads: camelCase names, nulls left out.</summary>
public static class Json
{
	/// <summary>
	/// Property names are read in any case, and null properties are left off: new IpcRequest { Op =
	/// "hello" } gives {"op":"hello"}.
	/// </summary>
	private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
	{
		PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
		PropertyNameCaseInsensitive = true,
		DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
	};

	public static string Serialize<T>(T value)
	{
		return JsonSerializer.Serialize(value, Options);
	}

	public static T? Deserialize<T>(string json)
	{
		return JsonSerializer.Deserialize<T>(json, Options);
	}
}
