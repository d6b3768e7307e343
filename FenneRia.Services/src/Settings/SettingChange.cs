/*
 * Records which setting key changed and in which scope.
 */
namespace FenneRia.Services.Services.Settings;

public sealed record SettingChange(string Key, SettingScope Scope);
