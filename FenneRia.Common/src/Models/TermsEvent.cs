/*
 * Terms events, Shown or Accepted, serialized as their member names.
 */
using System.Text.Json.Serialization;

namespace FenneRia.Models;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum TermsEvent
{
    Shown,
    Accepted
}
