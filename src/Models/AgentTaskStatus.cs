namespace WordOllama.Models
{
    /// <summary>
    /// Status of an agent task.
    /// </summary>
    public enum AgentTaskStatus
    {
        /// <summary>
        /// As value 0, Pending is the default for an unset status.
        /// </summary>
        Pending,
        Running,
        Completed,
        Failed,
        Cancelled
    }
}
