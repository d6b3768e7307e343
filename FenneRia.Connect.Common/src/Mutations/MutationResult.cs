/*
 * Positional record reporting an operation's outcome; Item may be null.
 */
namespace FenneRia.Connect.Common.Mutations;

public sealed record MutationResult(
    string Operation,
    bool Applied,
    string Summary,
    ItemRef? Item);
