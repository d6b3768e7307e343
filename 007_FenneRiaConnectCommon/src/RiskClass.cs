namespace FenneRia.Connect.Common;

/// <summary>
/// Risk classes are listed from least to most harmful, so their order carries meaning.
/// </summary>
public enum RiskClass
{
    Safe,
    LocalEffect,
    MutatingAdditive,
    Destructive
}
