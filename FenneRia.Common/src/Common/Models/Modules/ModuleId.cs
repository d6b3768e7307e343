namespace FenneRia.Common.Models.Modules;

/// <summary>Durable identifier of a module, for example "fenneria.cost". Compared by value.</summary>
public readonly record struct ModuleId(string Value)
{
    public override string ToString() => Value;
}

/// <summary>Identifier of one entitlement-gated feature of a module.</summary>
public readonly record struct ModuleFeatureId(string Value)
{
    public override string ToString() => Value;
}

/// <summary>Identifier of the licence provider that issued an entitlement.</summary>
public readonly record struct LicenseProviderId(string Value)
{
    public override string ToString() => Value;
}
