/*
 * Immutable request record whose only input is one job identifier string.
 */
namespace FenneRia.Connect.Common.Indexing;

public sealed record GetJobRequest(string JobId);
