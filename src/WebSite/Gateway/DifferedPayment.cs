using System;
using System.IO;
using Oblelor;
using Newtonsoft.Json;
using Pos.Shared;

namespace WebSite.Gateway {
    /// <summary>
    /// Keeps an order as a JSON file, keyed by a random tag, while the customer is away at an
    /// external payment page.
    /// </summary>
    public static class DifferedPayment {
        private const string Folder = "differed-payments";
        private static readonly TemporaryStorage TemporaryStorage = new TemporaryStorage(Folder, TemporaryStorage.FileType.Json, 30);

        /// <summary>
        /// Create a guid to be used by the gateway for the redirect and put the order in storage
        /// </summary>
        public static string GenerateTag(Pos.Shared.InternetOrder reservation) {
            // The "N" format gives 32 hex digits without hyphens, usable in a file name and in a
            // query string.
            string tag = $"{Guid.NewGuid():N}";
            Save(tag, reservation);
            return tag;
        }

        public static Pos.Shared.InternetOrder LoadFromTag(string tag) {
            string filename = TemporaryStorage.GetFilename(tag);
            // An unknown or removed tag throws, and unreadable JSON below throws as well.
            if (!File.Exists(filename)) {
                throw new OblelorException("File with tag " + tag + " not found");
            }
            try {
                return JsonConvert.DeserializeObject<Pos.Shared.InternetOrder>(File.ReadAllText(filename));
            }
            catch (Exception e) {
                throw new OblelorException("Invalid reservation with tag " + tag + ". " + e.Message);
            }
        }

        /// <summary>
        /// Delete all older than 30 days.
        /// Return deleted files
        /// </summary>
        public static int DeleteOld() {
           return TemporaryStorage.DeleteOld();
        }

        /// <summary>
        /// Make sure GenerateTag() was called before.
        /// </summary>
        public static void UpdateTag(string tag, Pos.Shared.InternetOrder reservation) {
            Save(tag, reservation);
        }

        /// <summary>
        /// Overwrites any existing file for the tag. UpdateTag accepts any tag, even one that was
        /// never generated.
        /// </summary>
        private static void Save(string tag, Pos.Shared.InternetOrder reservation) {
            string filename = TemporaryStorage.GetFilename(tag);
            File.WriteAllText(filename, JsonConvert.SerializeObject(reservation));
        }
    }
}
