using Torritix.Client.Framework.AutoUpdate.Interfaces;

namespace Torritix.Client.Framework.AutoUpdate
{
    /// <summary>
    /// Holds the product experience settings
    /// </summary>
    internal interface ISettingsHelper
    {
        /// <summary>
        /// Current settings
        /// </summary>
        DefaultProductExperienceSettings Settings { get; set; }

        /// <summary>
        /// Copy of the settings
        /// </summary>
        DefaultProductExperienceSettings SettingsCopy { get; set; }

        /// <summary>
        /// Updates the default settings from the given product experience settings
        /// </summary>
        /// <param name="productExperienceSettings">Product experience settings</param>
        void UpdateDefaultSettings(IProductExperienceSettings productExperienceSettings);

        /// <summary>
        /// Allows or disallows updating the settings
        /// </summary>
        /// <param name="allowUpdateSettings">Whether settings may be updated</param>
        void AllowUpdateSettings(bool allowUpdateSettings);
    }
}
