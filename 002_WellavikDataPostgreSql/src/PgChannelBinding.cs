namespace Wellavik.Data.PostgreSql
{
    /// <summary>
    /// Numeric values are fixed at 0 to 2, with higher values demanding more binding.
    /// </summary>
    public enum PgChannelBinding
    {
        /// <summary>Channel Binding deaktiviert.</summary>
        Disable = 0,

        /// <summary>Channel Binding verwenden, falls der Server es anbietet.</summary>
        Prefer = 1,

        /// <summary>Channel Binding ist erforderlich.</summary>
        Require = 2
    }

}
