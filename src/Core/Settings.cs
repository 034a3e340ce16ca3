using BepInEx.Configuration;

namespace BrasaVo.Core
{
    /// <summary>
    /// One config entry of a feature, read each time, so it holds what the entry holds.
    /// </summary>
    public class Setting<T>
    {
        private readonly ConfigEntry<T> _entry;

        internal Setting(ConfigEntry<T> entry)
        {
            _entry = entry;
        }

        public T Value => _entry.Value;
    }

    public static class Settings
    {
        public static Setting<T> Register<T>(string feature, ConfigEntry<T> entry)
        {
            return new Setting<T>(entry);
        }
    }
}
