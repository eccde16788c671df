namespace WordOllama.Models
{
    /// <summary>
    /// Represents the role of a chat message sender.
    /// </summary>
    public enum ChatRole
    {
        /// <summary>
        /// System is value 0, so an unset ChatRole reads as System.
        /// </summary>
        System,
        User,
        Assistant
    }
}
