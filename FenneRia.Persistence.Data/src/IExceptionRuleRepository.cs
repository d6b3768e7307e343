using System.Collections.Generic;
using FenneRia.Common.Models.Protect;

namespace FenneRia.Persistence.Data
{
    /// <summary>
    /// Persistence for exception rules (<see cref="ExceptionRule"/>). Schema v60.
    /// This holds plain CRUD only — first-match selection, the Default control and
    /// the enabled flag's meaning are an engine/UI concern.
    /// </summary>
    public interface IExceptionRuleRepository
    {
        // Ascending SortOrder (first-match order), then Id ascending.
        List<ExceptionRule> GetAll();
        /// <summary>
        /// Looks up one rule by its id.
        /// </summary>
        ExceptionRule GetById(long id);

        // Returns new Id
        long Create(string name, string description,
            ExceptionRuleKind kind, string paramsJson, bool enabled = true);

        // Returns false when Id is not found.
        bool Update(long id, string name, string description,
            ExceptionRuleKind kind, string paramsJson, bool enabled);
        
        // Returns false when Id is not found.
        bool Delete(long id);
    }
}
