namespace Melreto.Infrastructure.IOC;

/// <summary>
/// Marks a class in a scanned assembly as a singleton export. Without a contract type the class is
/// exported as itself; a class may carry several exports, which then share one instance.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
public sealed class ExportAttribute : Attribute
{
    public ExportAttribute()
    {
    }

    public ExportAttribute(Type contractType)
    {
        ContractType = contractType;
    }

    public Type? ContractType { get; }
}
