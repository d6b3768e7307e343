namespace FenneRia.Services.Services.Comparison;
/// <summary>
/// Explains what evidence was used to determine a row.
/// </summary>
public sealed record ComparisonBasis(
    ComparisonBasisKind Kind,
    string Summary,
    bool DefinitiveForProfile);
