/*
 * Holds the auto-update directories and the interactive-install flag for one agent, with each
 * directory placed under the agent's data directory. The constructors and Update all assign
 * through the property setters. As a result, every directory change is passed to
 * Helpers.IsValidSetting along with that data directory, and PropertyChanged is raised only when a
 * value actually differs. The agent and its data directory are fixed at construction, while Update
 * can later replace the flag and the three directories.
 */
using Torritix.Client.Framework.AutoUpdate.Common;
using Torritix.Client.Framework.AutoUpdate.Interfaces;
using Torritix.Client.Framework.Interfaces;
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;

namespace Torritix.Client.Framework.AutoUpdate
{
    public class DefaultProductExperienceSettings : IProductExperienceSettings, INotifyPropertyChanged
    {
        #region Members

        private IAgent Agent { get; }

        bool _AllowInteractiveInstalls;

        /// <summary>
        /// Root for every relative directory; it is read-only, so later Update calls always combine
        /// against the same base.
        /// </summary>
        private string AgentDataDirectory { get; }

        string _DependencyExtractionDirectory;

        string _InstallerDownloadsDirectory;

        string _ManifestDownloadsDirectory;

        public bool AllowInteractiveInstalls
        {
            get => _AllowInteractiveInstalls;
            set
            {
                if (value == _AllowInteractiveInstalls) return;

                _AllowInteractiveInstalls = value;
                NotifyPropertyChanged(nameof(AllowInteractiveInstalls));
            }
        }

        public string DependencyExtractionDirectory
        {
            get => _DependencyExtractionDirectory;
            set
            {
                // An unchanged value returns before validation, so repeating a setting raises no
                // event.
                if (value.IsEqualTo(_DependencyExtractionDirectory)) return;

                // Runs before the field is stored, so if this call throws, the field keeps its old
                // value and no event is raised.
                Helpers.IsValidSetting(value, AgentDataDirectory);

                _DependencyExtractionDirectory = value;
                NotifyPropertyChanged(nameof(DependencyExtractionDirectory));
            }
        }

        public string InstallerDownloadsDirectory
        {
            get => _InstallerDownloadsDirectory;
            set
            {
                if (value.IsEqualTo(_InstallerDownloadsDirectory)) return;

                Helpers.IsValidSetting(value, AgentDataDirectory);

                _InstallerDownloadsDirectory = value;
                NotifyPropertyChanged(nameof(InstallerDownloadsDirectory));
            }
        }

        public string ManifestDownloadsDirectory
        {
            get => _ManifestDownloadsDirectory;
            set
            {
                if (value.IsEqualTo(_ManifestDownloadsDirectory)) return;

                Helpers.IsValidSetting(value, AgentDataDirectory);

                _ManifestDownloadsDirectory = value;
                NotifyPropertyChanged(nameof(ManifestDownloadsDirectory));
            }
        }

        /// <summary>
        /// Plain auto-property: unlike the directories, it is neither validated nor announced
        /// through PropertyChanged.
        /// </summary>
        public string UpdateManagerLoggingRootDirectory { get; set; }

       #endregion

        public DefaultProductExperienceSettings(IAgent agent)
        {
            Agent = agent ?? throw new ArgumentException(nameof(IAgent));
            // AgentDataDirectory must be assigned before any directory property, because their
            // setters pass it to validation.
            AgentDataDirectory = Agent.AgentDataDirectory ?? throw new ArgumentNullException("AgentDirectory is null");

            UpdateManagerLoggingRootDirectory = AgentDataDirectory;

            // With a data directory of C:\Data, this yields C:\Data\AUDependencies;
            // AllowInteractiveInstalls stays at its default of false in this constructor.
            DependencyExtractionDirectory = Path.Combine(AgentDataDirectory, "AUDependencies");
            InstallerDownloadsDirectory = Path.Combine(AgentDataDirectory, "InstallerDownloads");
            ManifestDownloadsDirectory = Path.Combine(AgentDataDirectory, "ManifestDownloads");
        }

        public DefaultProductExperienceSettings(IAgent agent, IProductExperienceSettings productExperienceSettings)
        {
            Agent = agent ?? throw new ArgumentException(nameof(IAgent));
            AgentDataDirectory = Agent.AgentDataDirectory ?? throw new ArgumentNullException("AgentDirectory is null");

            // A relative logging root from the source becomes a path under the data directory,
            // while a rooted one is returned unchanged by Path.Combine.
            UpdateManagerLoggingRootDirectory = Path.Combine(AgentDataDirectory, productExperienceSettings.UpdateManagerLoggingRootDirectory);

            SetProperties(productExperienceSettings);
        }

        public void Update(IProductExperienceSettings productExperienceSettings)
        {
            // Null input leaves all current settings as they are.
            if (productExperienceSettings == null)
            {
                return;
            }

            SetProperties(productExperienceSettings);
        }

        /// <summary>
        /// Copies the flag and re-roots the three directories, so "Manifests" with data directory
        /// C:\Data becomes C:\Data\Manifests; each assignment raises its own event only if its
        /// value changed.
        /// </summary>
        private void SetProperties(IProductExperienceSettings productExperienceSettings)
        {
            AllowInteractiveInstalls = productExperienceSettings.AllowInteractiveInstalls;
            DependencyExtractionDirectory = Path.Combine(AgentDataDirectory, productExperienceSettings.DependencyExtractionDirectory);
            InstallerDownloadsDirectory = Path.Combine(AgentDataDirectory, productExperienceSettings.InstallerDownloadsDirectory);
            ManifestDownloadsDirectory = Path.Combine(AgentDataDirectory, productExperienceSettings.ManifestDownloadsDirectory);
        }

        #region INotifyPropertyChanged Members
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the caller's name when none is passed, though the setters here
        /// pass it explicitly with nameof.
        /// </summary>
        protected void NotifyPropertyChanged([CallerMemberName]
        string propertyName = null)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}
