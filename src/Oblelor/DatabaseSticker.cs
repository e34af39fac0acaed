using System.Collections.Generic;
using System.Linq;
using Oblelor.Database;
using Oblelor.Models;

namespace Oblelor
{
    /// <summary>
    /// Typed access to the sticker (label) layouts of a database.
    /// </summary>
    public class DatabaseSticker
    {
        readonly IDatabaseSticker _databaseSticker;

        public DatabaseSticker(IDatabaseSticker dbSticker)
        {
            _databaseSticker = dbSticker;
        }

        public List<Sticker> Find() => _databaseSticker.Find().ToList();

        public Sticker Get(int id) => _databaseSticker.Get(id);

        public void Upsert(Sticker sticker) => _databaseSticker.Upsert(sticker);

        /// <summary>
        /// False when no sticker has the id.
        /// </summary>
        public bool Delete(int id) => _databaseSticker.Delete(id);
    }
}
