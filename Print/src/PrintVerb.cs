/*
 * Two verbs, print and screen making, written to JSON by name.
 */
using Essential;
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace Print;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum PrintVerb
{
    Print = 0, // 印刷
    ScreenMaking, // スクリーン製版
}
