namespace X3
{
    /// <summary>
    /// Type of actions.
    /// </summary>
    public enum Action
    {
        /// <summary>
        /// Load is first and unnumbered, so it is the default value.
        /// </summary>
        Load,
        Install,
        Uninstall
    }
}
