using System;

namespace Pos.Shared
{
    /// <summary>
    /// Communication choices of a customer (bit flags).
    /// </summary>
    [Flags]
    public enum CommunicationFlag
    {
        None = 0,

        /// <summary>
        /// The customer does not want to be written to by mail.
        /// </summary>
        OptOutMail = 1,
    }
}
