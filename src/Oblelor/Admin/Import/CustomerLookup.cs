/*
 * Keeps an in-memory index of customers by exact email and by normalized phone, filled from
 * DatabaseCustomer.Find or through AddCustomer. A customer's phone and cell share one dictionary,
 * and a later customer with the same key replaces the earlier entry.
 */
using System.Collections.Generic;
using Pos.Shared;

namespace Oblelor.Admin.Import;

public class CustomerLookup
{
    private readonly Dictionary<string, Customer> _lookupByEmail = new();

    private readonly Dictionary<string, Customer> _lookupByPhone = new();

    /// <summary>
    /// This constructor leaves both indexes empty until Init is called.
    /// </summary>
    public CustomerLookup()
    {
    }

    public CustomerLookup(DatabaseCustomer db)
    {
        Init(db);
    }

    public void Init(DatabaseCustomer db)
    {
        foreach (var customer in db.Find())
            AddCustomer(customer);
    }

    /// <summary>
    /// Blank emails and numbers are not indexed, so such customers can never be found through them.
    /// </summary>
    public void AddCustomer(Customer customer)
    {
        if (!string.IsNullOrWhiteSpace(customer.Email)) _lookupByEmail[customer.Email] = customer;
        if (!string.IsNullOrWhiteSpace(customer.Phone))
            _lookupByPhone[customer.Phone.PhoneNormalized()] = customer;
        if (!string.IsNullOrWhiteSpace(customer.Cell)) _lookupByPhone[customer.Cell.PhoneNormalized()] = customer;
    }

    /// <summary>
    /// The query is normalized the same way as the stored keys, so formatting differences between
    /// numbers do not prevent a match.
    /// </summary>
    public Customer? GetByPhone(string phone)
    {
        return _lookupByPhone.GetValueOrDefault(phone.PhoneNormalized());
    }

    public Customer? GetByEmail(string email)
    {
        // Email keys use the dictionary's default comparer, so the match is exact and
        // case-sensitive.
        return _lookupByEmail.GetValueOrDefault(email);
    }
}
