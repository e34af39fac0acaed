using System;

namespace Pos.Shared
{
    /// <summary>
    /// Rights of an employee, kept as bit flags in Employee.Permissions (an int in the admin
    /// forms). None, Free and Null are not rights an employee holds: None asks only for a
    /// connected employee, Free skips the check (login), Null marks the till entry points that
    /// every computer may call.
    /// </summary>
    [Flags]
    public enum Permission
    {
        None = 0,
        PointOfSale = 1 << 0,
        Report = 1 << 1,
        AdminReport = 1 << 2,
        Employee = 1 << 3,
        Setting = 1 << 4,
        Settings = 1 << 5,
        ProductEdit = 1 << 6,
        GiftCard = 1 << 7,
        EjournalList = 1 << 8,
        TransactionDelete = 1 << 9,
        Edit_Store = 1 << 10,
        GestionPages = 1 << 11,
        AdvanceMarketing = 1 << 12,
        CanBackOffice = 1 << 13,
        TechSupport = 1 << 14,

        /// <summary>
        /// No check at all, not even a connected employee.
        /// </summary>
        Free = 1 << 29,

        /// <summary>
        /// Entry points open to every till.
        /// </summary>
        Null = 1 << 30,
    }
}
