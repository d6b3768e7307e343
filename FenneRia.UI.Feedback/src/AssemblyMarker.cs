namespace FenneRia.UI.Feedback;

/// <summary>
/// Names this assembly for the app's file provider, which serves the embedded <c>wwwroot</c>
/// (the feedback components' stylesheet) beside the app's own.
/// </summary>
public sealed class AssemblyMarker;
