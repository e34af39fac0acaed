/*
 * Reads lists, members and emails to unsubscribe from MailChimp, and pushes one customer at a time
 * to it.
 */
using System.Collections.Generic;

namespace Oblelor.Modules.MailChimp
{
    public interface IMailChimpApi
    {
        List<string> GetEmailsToUnsubscribe();
        void SyncToMailChimp(Pos.Shared.Customer customer);
        IList<MailChimpList> GetLists();
        IList<MailChimpMember> GetMembers();
    }
}
