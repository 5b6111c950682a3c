/*
 * Declares device tree node kinds and a contract for configuration view models that validate,
 * apply asynchronously, cancel and reload cached values.
 */
using System.Threading.Tasks;

namespace DataAcquisition.ViewModels.Configurations
{
    public enum DeviceTreeNodeType
    {
        Chassis,
        Device,
        ChannelGroup,
        Channel
    }

    public interface IConfigurationViewModel
    {
        bool Validate();
        Task<bool> ApplyChangesAsync();
        void CancelChanges();
        bool HasUnsavedChanges { get; }
        void LoadFromCache();
    }
}
