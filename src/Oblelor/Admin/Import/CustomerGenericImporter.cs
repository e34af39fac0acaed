/*
 * Matches each incoming customer row to an existing customer, first by email and then by phone,
 * and creates a new customer when neither matches. It then applies name, notes and phone, saves
 * unless in preview, and brings the credit balance to the imported value by recording a Credit
 * entry for the difference. The CustomerLookup is filled from the database at construction and
 * updated after every row, so later rows in the same file find customers handled earlier. Counts
 * and errors accumulate in the base class's Stats.
 */
using System;
using System.Collections.Generic;
using Pos.Shared;

namespace Oblelor.Admin.Import;

public class CustomerFields : IImportDataField
{
    public string Email { get; set; }
    public string Name { get; set; }

    public string Phone { get; set; }

    public int NbPoints { get; set; }

    public decimal? Credit { get; set; }

    public string Notes { get; set; }


    /// <summary>
    /// Lists only the non-null email, name, phone and credit; points and notes are left out of the
    /// summary.
    /// </summary>
    public override string ToString()
    {
        var list = new List<string>();
        if (Email != null) list.Add("Courriel: '" + Email + "'");
        if (Name != null) list.Add("Nom: '" + Name + "'");
        if (Phone != null) list.Add("Tel: '" + Phone + "'");
        if (Credit != null) list.Add($"Credit: '{Credit:C}");

        return string.Join(", ", list);
    }

    /// <summary>
    /// True when email, phone or name has visible text; SkipIfNeeded uses it to refuse creating
    /// empty customers.
    /// </summary>
    public bool HasMinimalField()
    {
        return !string.IsNullOrWhiteSpace(Email) || !string.IsNullOrWhiteSpace(Phone) ||
               !string.IsNullOrWhiteSpace(Name);
    }
}

public class CustomerGenericImporter : GenericImporterBase
{
    private readonly CustomerLookup _lookup = new();

    public ImportOptionsCustomer ImportOptions = new();

    public CustomerGenericImporter(IDatabase db) : base(db, ObjectType.Client)
    {
        _lookup.Init(db.Customers);
    }

    /// <summary>
    /// Callers must pass a fully parsed row, because CurrentDataField is set first so every stats
    /// call below attaches this row.
    /// </summary>
    public void UpdateOrCreate(CustomerFields fields)
    {
        CurrentDataField = fields;
        Customer? customer = null;
        // Email takes priority: when Email is non-null the phone is never looked up, so an unknown
        // email creates a new customer even if the phone belongs to someone else.
        if (fields.Email != null)
        {
            customer = _lookup.GetByEmail(fields.Email);
            if (customer == null)
            {
                customer = new Customer();
                customer.Email = fields.Email;
            }
        }

        if (customer == null && fields.Phone != null)
        {
            customer = _lookup.GetByPhone(fields.Phone);
            if (customer == null)
            {
                customer = new Customer();
                customer.Cell = fields.Phone;
            }
        }

        // Reached only when both email and phone are null; a name alone cannot identify or create
        // a customer.
        if (customer == null)
        {
            Stats.AddError(ObjectType.Client, "Aucun champs pertinent pour la création", fields);
            return;
        }

        if (ImportOptions.IsPreview)
            //We must CLONE because we are not supposed to change data wherein.
            customer = customer.Clone<Customer>();

        customer.Db = Db;
        // The imported phone is stored as the cell only if the customer has neither phone nor cell
        // matching it.
        if (fields.Phone != null && !customer.HasPhoneOrCell(fields.Phone))
            customer.Cell = Util.PhoneNumberFormatting(fields.Phone);
        // A zero Id means the customer is new; SkipIfNeeded records created, updated, skipped or
        // error and returns true to stop before anything is saved.
        if (SkipIfNeeded(customer.Id == 0, ImportOptions)) return;
        if (!string.IsNullOrWhiteSpace(fields.Name)) customer.Name = fields.Name;
        if (fields.Notes != null) customer.Notes = fields.Notes;
        if (!ImportOptions.IsPreview) customer.Save();
        // Added to the lookup even in preview, so duplicates later in the same file match this
        // customer.
        _lookup.AddCustomer(customer);
        // Runs after Save so a newly created customer already has the Id the Credit entry needs.
        UpdateCredit(fields, customer);
    }

    /// <summary>
    /// Records only the difference between the target and current balance: current 50 and imported
    /// 80 gives a Credit of 30; equal values count as skipped.
    /// </summary>
    private void UpdateCredit(CustomerFields fields, Customer customer)
    {
        if (fields.Credit is null) return;

        var current = Credit.GetBalanceOfCustomer(customer.Id);
        if (fields.Credit != current)
            try
            {
                if (!ImportOptions.IsPreview)
                {
                    var credit = new Credit();
                    credit.IdCustomer = customer.Id;
                    credit.Amount = (decimal)fields.Credit - current;
                    credit.Save();
                }

                // A zero starting balance counts as a new credit account, any other balance as an
                // update.
                if (current == 0)
                    Stats.AddCreated(ObjectType.CreditAccount, fields);
                else
                    Stats.AddUpdated(ObjectType.CreditAccount, fields);
            }
            catch (Exception e)
            {
                Stats.AddError(ObjectType.CreditAccount, e.Message, fields);
            }
        else Stats.AddSkipped(ObjectType.CreditAccount, fields);
    }
}
