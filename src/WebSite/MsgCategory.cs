namespace WebSite
{
    /// <summary>
    /// Represents a category of message.
    /// Used client and server-side to represent the icons and the display of messages.
    /// </summary>
    public enum MsgCategory
    {
        /// <summary>
        /// Represents a class of message that has been done with success. Should be display in "green" on website side
        /// </summary>
        Success = 1,

        /// <summary>
        /// Represents a class of message that is not an error, but might require your attention. Should be displayed in "orange" on website side
        /// </summary>
        Warning = 2,

        /// <summary>
        /// Represents a class of message that indicates an error. This message should require your attention. Should be displayed in "red" on website side
        /// </summary>
        Error = 3,

        /// <summary>
        /// Represents a class of informative message. Should be displayed in "blue" on website side.
        /// </summary>
        Info = 4
    }
}
