using System.Collections.Generic;

namespace Pos.Shared
{
    /// <summary>
    /// Region names with numeric ids; the report looks names up by id.
    /// </summary>
    public class AdminRegion
    {
        public int Id;
        public string Name;

        public AdminRegion(string name, int id)
        {
            Name = name;
            Id = id;
        }

        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// A new list is built on every read, so callers can change it without affecting others.
        /// </summary>
        public static List<AdminRegion> All
        {
            get
            {
                // Id 0 has an empty name and is skipped by the report; 99 is the catch-all
                // "Autre".
                return new List<AdminRegion>()
                {
                    new AdminRegion("", 0),
                    new AdminRegion("Bas-Saint-Laurent", 1),
                    new AdminRegion("Saguenay–Lac-Saint-Jean", 2),
                    new AdminRegion("Capitale-Nationale", 3),
                    new AdminRegion("Mauricie", 4),
                    new AdminRegion("Estrie", 5),
                    new AdminRegion("Montréal", 6),
                    new AdminRegion("Outaouais", 7),
                    new AdminRegion("Abitibi-Témiscamingue", 8),
                    new AdminRegion("Côte-Nord", 9),
                    new AdminRegion("Nord-du-Québec", 10),
                    new AdminRegion("Gaspésie–Îles-de-la-Madeleine", 11),
                    new AdminRegion("Chaudière-Appalaches", 12),
                    new AdminRegion("Laval", 13),
                    new AdminRegion("Lanaudière", 14),
                    new AdminRegion("Laurentides", 15),
                    new AdminRegion("Montérégie", 16),
                    new AdminRegion("Centre-du-Québec", 17),
                    new AdminRegion("Autre", 99),
                };
            }
        }
    }
}
