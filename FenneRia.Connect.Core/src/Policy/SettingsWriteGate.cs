/*
 * Reads the "connectWriteEnabled" installation setting on every access, passing true as the
 * default. CapabilityPolicy refuses Mutation and Destructive requests while it returns false.
 */
using FenneRia.Connect.Common;
using FenneRia.Services.Services.Settings;

namespace FenneRia.Connect.Core.Policy
{
    /// <summary>The settings-backed <see cref="IConnectWriteGate"/>.</summary>
    public sealed class SettingsWriteGate : IConnectWriteGate
    {
        private readonly ISettingsService _settings;

        public SettingsWriteGate(ISettingsService settings) => _settings = settings;

        /// <inheritdoc />
        public bool WritesEnabled => _settings.GetInstallationBool("connectWriteEnabled", true);
    }
}
