// Stand-in for AvalonDock's LayoutDocument; not the real docking library. The program only asks a
// chart's parent document whether it is the active one.
using System.Windows;

namespace AvalonDock.Layout
{
    public class LayoutDocument : DependencyObject
    {
        public bool IsActive { get; set; }
    }
}
