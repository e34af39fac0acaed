using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Oblelor.Models;
using Pos.Shared;
using ProtoBuf;

namespace Oblelor
{
    /// <summary>
    /// An employee who logs into the back office (username and password) or into a till (the
    /// password alone). Kept as a protobuf blob in the employees table, the username mirrored in
    /// its Name column.
    /// </summary>
    [ProtoContract]
    public class Employee : IStandardObject
    {
        const int SaltSize = 16;
        const int HashSize = 32;
        // The tills log in with the password alone, which is checked against every employee on
        // each call, so the hash is kept cheap.
        const int HashIterations = 1000;

        [ProtoMember(1)] public int Id { get; set; }

        public ObjectType ObjType => ObjectType.Employee;

        [ProtoMember(2)] public string Username { get; set; }

        [ProtoMember(3)] public Permission Permissions { get; set; }

        [ProtoMember(4)] public bool Disabled { get; set; }

        [ProtoMember(5)] public DateTime DateCreated { get; set; }

        [ProtoMember(6)] public DateTime DateLastConnection { get; set; }

        /// <summary>
        /// Stores the employee may work in; empty means every store.
        /// </summary>
        [ProtoMember(7)] public HashSet<int> IdStores { get; set; }

        [ProtoMember(8), JsonIgnore] public byte[] PasswordSalt { get; set; }

        [ProtoMember(9), JsonIgnore] public byte[] PasswordHash { get; set; }

        /// <summary>
        /// The built-in administrator with every right. It has no password, so it cannot log in
        /// with one.
        /// </summary>
        public static Employee SuperAdmin { get; } = new Employee
        {
            Id = -1,
            Username = "superadmin",
            Permissions = (Permission)~0,
        };

        public bool HasAcessToAllStores => IdStores == null || IdStores.Count == 0;

        public bool HasAccessToStore(int id)
        {
            return HasAcessToAllStores || IdStores.Contains(id);
        }

        /// <summary>
        /// None asks only for a connected employee and Free or Null for nobody; any other value
        /// needs every one of its rights.
        /// </summary>
        public bool HasPermission(Permission permissionRequired)
        {
            if (permissionRequired == Permission.None || permissionRequired == Permission.Free || permissionRequired == Permission.Null)
                return true;
            return (Permissions & permissionRequired) == permissionRequired;
        }

        /// <summary>
        /// Keeps only a salted hash of the password.
        /// </summary>
        public void SetPassword(string password)
        {
            if (password == null) throw new ArgumentNullException(nameof(password));
            var salt = new byte[SaltSize];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(salt);
            PasswordSalt = salt;
            PasswordHash = Hash(password, salt);
        }

        /// <summary>
        /// A disabled employee has no valid password.
        /// </summary>
        public bool HasPassword(string password)
        {
            if (Disabled || string.IsNullOrEmpty(password) || PasswordHash == null || PasswordSalt == null)
                return false;
            var hash = Hash(password, PasswordSalt);
            // Constant-time comparison of the two hashes.
            var diff = hash.Length ^ PasswordHash.Length;
            for (int i = 0; i < hash.Length && i < PasswordHash.Length; i++)
                diff |= hash[i] ^ PasswordHash[i];
            return diff == 0;
        }

        static byte[] Hash(string password, byte[] salt)
        {
            using (var kdf = new Rfc2898DeriveBytes(password, salt, HashIterations))
                return kdf.GetBytes(HashSize);
        }

        public byte[] Serialized()
        {
            using (var ms = new MemoryStream())
            {
                Serializer.Serialize(ms, this);
                return ms.ToArray();
            }
        }

        public static Employee Deserialize(byte[] data)
        {
            return Serializer.Deserialize<Employee>(new MemoryStream(data));
        }

        public override string ToString() => Username;
    }
}
