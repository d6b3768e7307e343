/*
 * Declares an abstract record with no members, usable only as a base for derived records.
 */
namespace FenneRia.State;

public abstract record WorkspaceCommand;
