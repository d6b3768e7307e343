using System;

namespace FenneRia.Services.Services.Export;

/// <summary>
/// Ordered column definition for tabular exports
/// </summary>
/// <param name="Header">Column header text</param>
/// <param name="Value">Function to obtain the column value for a row</param>
/// <typeparam name="T">Row model type</typeparam>
public sealed record TabularColumn<T>(string Header, Func<T, string> Value);
