using System.Linq;

namespace FenneRia.Persistence.Data;

/// <summary>
/// Phase 2.1.24 — Counters returned from
/// <see cref="ExposureRepository.ReconcileForScope"/>.
/// </summary>
public sealed record ExposureReconcileResult(int Inserted, int Updated, int Staled);
