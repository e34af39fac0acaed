using Oblelor;
using Pos.Shared;
using System;
using System.Linq;

namespace WebSite.Models
{
    /// <summary>
    /// A store's opening hours reduced to exceptions from today until one month from now.
    /// </summary>
    public class OpenHourStore
    {
        public string StoreName;
        public OpeningHours Hours;

        public OpenHourStore(Store store)
        {
            StoreName = store.Name;
            // Works on a clone so the store's own exceptions are not cut down.
            Hours = store.OpeningHours.Clone();
            if (Hours?.Exceptions != null)
            {
                Hours.Exceptions = Hours.Exceptions.Where(e => e.Date >= DateTime.Today && e.Date < DateTime.Now.AddMonths(1)).OrderBy(e => e.Date).ToArray();
                // An empty list is turned into null, so clients see no exceptions at all.
                if (Hours.Exceptions.Length == 0)
                    Hours.Exceptions = null;
            }
        }
    }
}
