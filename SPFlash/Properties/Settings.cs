using System.Configuration;

namespace SPFlash.Properties
{
    /// <summary>
    /// User settings of SPFlash
    /// </summary>
    internal sealed partial class Settings
    {
        /// <summary>
        /// Mono saves every setting that still holds its default value as an empty value, which then
        /// reads back as "" or false; assigning each setting its own value before saving stores it properly.
        /// </summary>
        public Settings()
        {
            // Hooked in the constructor, so it runs before every save of any instance.
            SettingsSaving += delegate
                                  {
                                      // Reading each value and writing it back marks it as
                                      // explicitly set, including settings never touched at run
                                      // time.
                                      foreach (SettingsProperty property in Properties)
                                          this[property.Name] = this[property.Name];
                                  };
        }
    }
}
