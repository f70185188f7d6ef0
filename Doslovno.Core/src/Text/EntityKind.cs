namespace Doslovno.Core.Text;

/// <summary>Категория сущности, найденной в распознанном тексте.</summary>
public enum EntityKind
{
    Url,
    Email,
    IpAddress,
    Phone,
    Date,
    Number,
}
