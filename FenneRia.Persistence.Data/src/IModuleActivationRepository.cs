using System.Collections.Generic;
using FenneRia.Common.Models.Modules;

namespace FenneRia.Persistence.Data
{
    /// <summary>
    /// Persistence for module-activation rows (<see cref="ModuleActivationState"/>). Schema v53;
    /// a best-effort cache of what the licensing server says, not the trust boundary.
    /// </summary>
    public interface IModuleActivationRepository
    {
        /// <summary>Every cached row. Empty until a license reply or an activation is saved.</summary>
        IReadOnlyList<ModuleActivationState> GetAll();

        /// <summary>The cached row for one module, or null when it has never been seen.</summary>
        ModuleActivationState Get(ModuleId moduleId);

        /// <summary>
        /// Inserts or replaces the cached row for state's module. It only caches the licensing
        /// server's answer and does not grant access.
        /// </summary>
        void Upsert(ModuleActivationState state);
    }
}
