/*
 * Pairs a time zone identifier with a label shown for choosing it.
 */
namespace FenneRia.Services.Services.Time;

public sealed record TimeZoneChoice(string Id, string Label);
