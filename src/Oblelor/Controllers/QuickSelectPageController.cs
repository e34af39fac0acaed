using Oblelor.Database;
using Oblelor.Com;
using Oblelor.Models;

namespace Oblelor.Controllers {
    public static class QuickSelectPageController {

        /// <summary>
        /// Page id 1 is treated as the default page. It is created, stored and broadcast only when
        /// it is absent.
        /// </summary>
        public static void EnsureDefaultPageExist(IDatabaseQuickSelectPage db, IBroadcaster broadcaster) {
            var page = db.Get(1);
            if (page == null) {
                page = new QuickSelectPage();
                db.Upsert(page);
                page.Save(db, broadcaster);
            }
        }

        /// <summary>
        /// Stores the page first and then broadcasts it, so listeners receive a state that has
        /// already been saved.
        /// </summary>
        public static void Save(this QuickSelectPage page, IDatabaseQuickSelectPage db, IBroadcaster broadcaster) {
            db.Upsert(page);
            broadcaster.Broadcast(page);
        }
    }
}
