/*
 * Represents one observable node of a device tree, whose Children collection builds the hierarchy.
 * Only DisplayName, HasAlias and IsExpanded raise change notifications. Changing any other
 * property after the node is bound does not update the view.
 */
using System.Collections.ObjectModel;
using System.Windows.Media;

namespace DataAcquisition.ViewModels.Configurations
{
    /// <summary>A node of the device tree: a chassis, a device, a channel group or a channel.</summary>
    public class DeviceTreeNode : BaseViewModel
    {
        private string _displayName;
        private bool _hasAlias;
        private bool _isExpanded;

        public string NodeId { get; set; }
        public DeviceTreeNodeType NodeType { get; set; }
        public string Icon { get; set; }
        public string ProductInfo { get; set; }
        public string BadgeText { get; set; }
        public bool HasBadge { get; set; }
        public Brush TypeColor { get; set; }
        public string PhysicalNameHint { get; set; }
        /// <summary>
        /// The collection itself is never replaced, so child nodes are added and removed in place.
        /// The tree view hears of these changes through ObservableCollection's own notifications.
        /// </summary>
        public ObservableCollection<DeviceTreeNode> Children { get; } = new ObservableCollection<DeviceTreeNode>();

        public string DisplayName
        {
            get => _displayName;
            set => SetProperty(ref _displayName, value);
        }

        public bool HasAlias
        {
            get => _hasAlias;
            set => SetProperty(ref _hasAlias, value);
        }

        public bool IsExpanded
        {
            get => _isExpanded;
            set => SetProperty(ref _isExpanded, value);
        }
    }
}
