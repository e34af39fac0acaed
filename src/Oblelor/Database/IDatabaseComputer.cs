/*
 * Stores computer records: upsert, delete by integer id, authorization check by fingerprint, and
 * lookup by fingerprint, computer name or both.
 */
using System.Collections.Generic;
using System.Data.SqlClient;

namespace Oblelor.Database
{
    public interface IDatabaseComputer
    {
        void Upsert(Computer computer);
        bool IsAuthorized(string fingerPrint);
        Computer Get(string fingerPrint, string computerName);
        Computer GetByFingerPrint(string fingerPrint);
        Computer GetByComputerName(string computerName);
        IEnumerable<Computer> Find();
        void Delete(int id);
    }
}
