/*
 * Holds one Interfaces.AutoUpdateStatus value, fixed at construction; the class shares that enum's
 * simple name, so the property type is qualified.
 */
using Torritix.Client.Framework.AutoUpdate.Interfaces;

namespace Torritix.Client.Framework.AutoUpdate
{
    public class AutoUpdateStatus : IAutoUpdateStatusArgs
    {
        #region Properties

        public Interfaces.AutoUpdateStatus Status { get; }

        #endregion Properties

        public AutoUpdateStatus(Interfaces.AutoUpdateStatus autoUpdateStatus)
        {
            Status = autoUpdateStatus;
        }
    }
}
