using System.Text.Json.Serialization;

namespace Melsavio.Services;

/// <summary>Firestore REST document body: <c>{"fields": …}</c>.</summary>
internal sealed record FirestoreDocument<T>([property: JsonPropertyName("fields")] T Fields);

/// <summary>Firestore REST string value: <c>{"stringValue": …}</c>.</summary>
internal sealed record FirestoreValue<T>([property: JsonPropertyName("stringValue")] T StringValue);

/// <summary>Firestore REST integer value, sent as a decimal string: <c>{"integerValue": "…"}</c>.</summary>
internal sealed record FirestoreIntegerValue<T>([property: JsonPropertyName("integerValue")] T IntegerValue);
