namespace X3
{
    /// <summary>
    /// Denotes the status of a performed task.
    /// </summary>
    public enum Status
    {
        /// <summary>
        /// The task was performed successfully.
        /// </summary>
        Successful,

        /// <summary>
        /// The task failed.
        /// </summary>
        Failure
    }
}
