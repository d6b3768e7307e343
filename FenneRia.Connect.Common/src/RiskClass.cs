namespace FenneRia.Connect.Common;

/// <summary>
/// Risk classes are listed from least to most harmful, so their order carries meaning.
/// </summary>
/// <remarks>
/// The names after the four classes are aliases that the capabilities and tools use for the same
/// classes. Every change a tool makes to files, syncs or the workspace is
/// <see cref="MutatingAdditive"/> or <see cref="Destructive"/>, the two classes that need the
/// write switch and the write licence.
/// </remarks>
public enum RiskClass
{
    Safe,
    LocalEffect,
    MutatingAdditive,
    Destructive,

    ReadOnly = Safe,
    Query = Safe,
    Read = Safe,
    Operational = LocalEffect,
    Operation = LocalEffect,
    AdditiveWrite = MutatingAdditive,
    Mutation = MutatingAdditive,
    ManagedWrite = MutatingAdditive,
    NonDestructiveCreate = MutatingAdditive,
    Write = MutatingAdditive,
    LocalWrite = MutatingAdditive,
    RemoteWrite = MutatingAdditive,
    DestructiveWrite = Destructive,
    Admin = Destructive
}
