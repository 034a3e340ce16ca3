namespace BrasaVo
{
    /// <summary>
    /// One version number for every mod this repository ships.
    /// </summary>
    internal static class ModVersion
    {
        /// <summary>
        /// Matches PluginVersion in UniqueItemsPlugin, which holds its own copy.
        /// </summary>
        public const string Value = "1.0.12";
    }
}
