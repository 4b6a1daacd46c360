/*
 * Geometric primitive choices for ShapeContent.ShapeKind, defaulting there to Rectangle.
 */
using System.Text.Json.Serialization;

namespace Jaltedex.Model;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ShapeKind { Rectangle, Ellipse, Line, Triangle }
