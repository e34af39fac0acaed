using Oblelor.Models;

namespace Pos.Shared
{
    /// <summary>
    /// A product as its store sees it (the product table keeps its code and brand in columns).
    /// </summary>
    public interface IProduct : IStandardObject
    {
        string Code { get; }
        string Title { get; }
        int IdCategoryBrand { get; }
        bool IsDeleted { get; }
        byte[] Serialized();
    }

    /// <summary>
    /// Something ordered for later pickup or delivery (a web order or a reservation).
    /// </summary>
    public interface IReservation
    {
    }

    /// <summary>
    /// Something applied in order of priority (lowest first), then of secondary priority.
    /// </summary>
    public interface IPriority
    {
        float Priority { get; }
        float PrioritySecondary { get; }
    }
}
