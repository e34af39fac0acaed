using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Oblelor;
using Oblelor.Models;
using ProtoBuf;

namespace Pos.Shared
{
    /// <summary>
    /// A customer: contact, addresses, groups, points and credit, account password and
    /// preferences. Kept as a protobuf blob in the customer table (email, name, points and
    /// wish-list code beside it in columns).
    /// </summary>
    [ProtoContract]
    public class Customer : IStandardObject
    {
        const int SaltSize = 16;
        const int HashSize = 32;
        const int HashIterations = 10000;
        const string HashPrefix = "pbkdf2";

        [ProtoMember(1)] public int Id { get; set; }

        public ObjectType ObjType => ObjectType.Client;

        /// <summary>
        /// Full name ("first last").
        /// </summary>
        [ProtoMember(2)] public string Name { get; set; }
        [ProtoMember(3)] public string Company { get; set; }
        [ProtoMember(4)] public string Email { get; set; }
        [ProtoMember(5)] public string Phone { get; set; }
        [ProtoMember(6)] public string Cell { get; set; }

        /// <summary>
        /// "fr" or "en".
        /// </summary>
        [ProtoMember(7)] public string Lang { get; set; }

        [ProtoMember(8)] public DateTime BirthDay { get; set; }
        [ProtoMember(9)] public DateTime DateCreated { get; set; }
        [ProtoMember(10)] public DateTime DateLastTransaction { get; set; }

        [ProtoMember(11)] public Address BillingAddress { get; set; }
        [ProtoMember(12)] public Address ShippingAddress { get; set; }

        /// <summary>
        /// Ships to ShippingAddress rather than to the billing address.
        /// </summary>
        [ProtoMember(13)] public bool IsShipAddressDifferent { get; set; }

        [ProtoMember(14)] public HashSet<int> IdGroups { get; set; }

        /// <summary>
        /// Points (stamps) earned and not used.
        /// </summary>
        [ProtoMember(15)] public int Points { get; set; }

        /// <summary>
        /// Balance of the store credit.
        /// </summary>
        [ProtoMember(16)] public decimal Credit { get; set; }

        [ProtoMember(17)] public bool Newsletter { get; set; }
        [ProtoMember(18)] public bool Contest { get; set; }
        [ProtoMember(19)] public CommunicationFlag CommunicationFlag { get; set; }
        [ProtoMember(20)] public string Notes { get; set; }

        /// <summary>
        /// Where the customer comes from (import, web, store, ...).
        /// </summary>
        [ProtoMember(21)] public string Source { get; set; }

        [ProtoMember(22)] public int IdReferrer { get; set; }

        /// <summary>
        /// Single-use promotion codes used, with the number of times.
        /// </summary>
        [ProtoMember(23)] public Dictionary<string, int> PromoCodeUsed { get; set; }

        /// <summary>
        /// Products the customer wants to hear about when back in stock.
        /// </summary>
        [ProtoMember(24)] public HashSet<int> IdProductNotification { get; set; }

        [ProtoMember(25)] public string WishListCode { get; set; }

        /// <summary>
        /// Id of the last web order the customer completed.
        /// </summary>
        [ProtoMember(26)] public int LastCompletedOrderOnline { get; set; }

        /// <summary>
        /// Salted hash of the account password; empty for a customer without account. Kept in a
        /// field: protobuf-net would take SetPassword as the property's setter and hash the hash.
        /// </summary>
        [JsonIgnore] public string Password => _password;
        [ProtoMember(27)] string _password;

        IDatabase _db;

        [JsonIgnore]
        public IDatabase Db
        {
            get => _db ?? GlobalDb.DefaultNotNull;
            set => _db = value;
        }

        public string FirstName
        {
            get
            {
                var name = Name?.Trim();
                if (string.IsNullOrEmpty(name)) return name;
                var i = name.IndexOf(' ');
                return i < 0 ? name : name.Substring(0, i);
            }
        }

        public string LastName
        {
            get
            {
                var name = Name?.Trim();
                if (string.IsNullOrEmpty(name)) return null;
                var i = name.IndexOf(' ');
                return i < 0 ? null : name.Substring(i + 1).Trim();
            }
        }

        public bool IsEnglish => Translation.IsEnglish(Lang);

        // The billing address, field by field.
        public string Address1 => BillingAddress?.Street1;
        public string Address2 => BillingAddress?.Street2;
        public string City => BillingAddress?.Locality;
        public string PostalCode => BillingAddress?.PostalCode;
        public string Province => BillingAddress?.Region;
        public string ProvinceCode => BillingAddress?.RegionCode;
        public string CountryCode => BillingAddress?.CountryCode;

        /// <summary>
        /// The billing address, created empty when there is none (callers fill it in place).
        /// </summary>
        public Address GetBillingAddress()
        {
            if (BillingAddress == null) BillingAddress = new Address();
            return BillingAddress;
        }

        public void SetBillingAddress(Address address)
        {
            BillingAddress = address;
        }

        /// <summary>
        /// The shipping address when the customer ships elsewhere than the billing address,
        /// otherwise null.
        /// </summary>
        public Address GetShippingAddress()
        {
            return IsShipAddressDifferent ? ShippingAddress : null;
        }

        /// <summary>
        /// A null or empty address, or the billing one, means shipping to the billing address.
        /// </summary>
        public void SetShippingAddress(Address address)
        {
            if (address == null || address.IsEmpty || address == BillingAddress)
            {
                IsShipAddressDifferent = false;
                return;
            }
            ShippingAddress = address;
            IsShipAddressDifferent = true;
        }

        public string GetPhoneOrCell()
        {
            return string.IsNullOrWhiteSpace(Phone) ? Cell : Phone;
        }

        /// <summary>
        /// The number is the customer's phone or cell, comparing the digits only.
        /// </summary>
        public bool HasPhoneOrCell(string phone)
        {
            var digits = Digits(phone);
            if (digits.Length == 0) return false;
            return Digits(Phone) == digits || Digits(Cell) == digits;
        }

        static string Digits(string s) => s == null ? string.Empty : new string(s.Where(char.IsDigit).ToArray());

        /// <summary>
        /// The groups of the customer; one without group is in the default group.
        /// </summary>
        [JsonIgnore]
        public List<Group> Groups
        {
            get
            {
                var ids = IdGroups != null && IdGroups.Count > 0 ? (IEnumerable<int>)IdGroups : new[] { Group.IdDefault };
                return ids.Select(id => Db.Groups.Cache(id)).Where(g => g != null).ToList();
            }
        }

        public bool IsDefaultGroup => IdGroups == null || IdGroups.All(id => id == Group.IdDefault);

        public bool IsPartOfGroup(int idGroup)
        {
            if (IdGroups != null && IdGroups.Contains(idGroup)) return true;
            return idGroup == Group.IdDefault && IsDefaultGroup;
        }

        /// <summary>
        /// Keeps a salted hash of the account password.
        /// </summary>
        public void SetPassword(string password)
        {
            if (string.IsNullOrEmpty(password)) throw new ArgumentNullException(nameof(password));
            var salt = new byte[SaltSize];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(salt);
            _password = HashPrefix + "$" + Convert.ToBase64String(salt) + "$" + Convert.ToBase64String(Hash(password, salt));
        }

        /// <summary>
        /// False for a customer without account.
        /// </summary>
        public bool IsPasswordMatch(string password)
        {
            if (string.IsNullOrEmpty(password) || string.IsNullOrEmpty(Password)) return false;
            var parts = Password.Split('$');
            if (parts.Length != 3 || parts[0] != HashPrefix) return false;
            byte[] salt, expected;
            try
            {
                salt = Convert.FromBase64String(parts[1]);
                expected = Convert.FromBase64String(parts[2]);
            }
            catch (FormatException)
            {
                return false;
            }
            var hash = Hash(password, salt);
            var diff = hash.Length ^ expected.Length;
            for (int i = 0; i < hash.Length && i < expected.Length; i++)
                diff |= hash[i] ^ expected[i];
            return diff == 0;
        }

        static byte[] Hash(string password, byte[] salt)
        {
            using (var kdf = new Rfc2898DeriveBytes(password, salt, HashIterations))
                return kdf.GetBytes(HashSize);
        }

        /// <summary>
        /// Inserts (id 0, dated now) or updates the customer.
        /// </summary>
        public void Save()
        {
            if (Id == 0 && DateCreated == DateTime.MinValue)
                DateCreated = DateTime.Now;
            Db.Customers.Save(this);
        }

        public override string ToString() => Name ?? Email;
    }
}
