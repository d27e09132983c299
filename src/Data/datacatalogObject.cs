/*
 * Models a catalog entry read with System.Text.Json: its name and types, an optional
 * JSON-Schema-like description of its shape, and free-form properties kept as raw JsonElement
 * values. Schema holds a dictionary of Property entries, and each Property can nest its own
 * properties dictionary, so the types form a recursive tree. JsonPropertyName attributes map keys
 * such as $schema, $id, enum and the x- extensions that cannot be written as C# identifiers.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace jalmevio.Data;

public class datacatalogObject
{
	public string? name { get; set; }
	public string? type { get; set; }
	public string? subType { get; set; }
	public Schema? schema { get; set; }
	public Dictionary<string, JsonElement>? properties { get; set; }
	public long? lastUdpatedOn { get; set; }
	public string? lastUpdatedBy { get; set; }

	public class DeleteIndicator
	{
		public string? path { get; set; }
		public bool? value { get; set; }
	}

	public class SchemaProperty
	{
		public string[]? IdentifierPaths { get; set; }
		public string? VariationPath { get; set; }
		public string? TimestampPath { get; set; }
		public DeleteIndicator? DeleteIndicator { get; set; }
	}

	public class Property
	{
		public string? description { get; set; }
		public string? type { get; set; }
		public int? maxLength { get; set; }
		[JsonPropertyName("x-localized")]
		public bool? localized { get; set; }
		/// <summary>
		/// Unlike the other members this is a non-nullable int, so a missing key leaves it at 0.
		/// </summary>
		[JsonPropertyName("x-PropertiesMaxLength")]
		public int propertiesMaxLength { get; set; }
		public Dictionary<string, Property>? properties { get; set; }
		public string[]? required { get; set; }
		public bool? additionalProperties { get; set; }
		public string? format { get; set; }
		/// <summary>
		/// Enum values stay as JsonElement so strings, numbers or other JSON kinds all deserialize.
		/// </summary>
		[JsonPropertyName("enum")]
		public JsonElement[]? enums { get; set; }

	}

	public class Schema
	{
		[JsonPropertyName("$schema")]
		public string? schema { get; set; }
		[JsonPropertyName("x-stream")]
		public bool? xStream { get; set; }
		[JsonPropertyName("$id")]
		public string? id { get; set; }
		public string? title { get; set; }
		public string? description { get; set; }
		public string? type { get; set; }
		public Dictionary<string, Property>? properties { get; set; }
		public string[]? required { get; set; }
		public bool? additionalProperties { get; set; }
	}
}
