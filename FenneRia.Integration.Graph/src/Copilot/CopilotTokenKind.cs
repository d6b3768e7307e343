/*
 * Grant type read from a token; Indeterminate when claims don't decide.
 */
namespace FenneRia.Integration.Graph.Copilot;

public enum CopilotTokenKind
{
    Indeterminate,
    Delegated,
    AppOnly,
}
