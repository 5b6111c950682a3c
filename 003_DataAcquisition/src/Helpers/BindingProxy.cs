/*
 * Holds one value of any type in the bindable Data dependency property of a Freezable, which WPF
 * markup can place in resources and bind.
 */
using System.Windows;

namespace DataAcquisition.Helpers
{
    public class BindingProxy : Freezable
    {
        /// <summary>
        /// Freezable cloning calls this, so it must return a new BindingProxy.
        /// </summary>
        protected override Freezable CreateInstanceCore()
        {
            return new BindingProxy();
        }

        public object Data
        {
            get { return (object)GetValue(DataProperty); }
            set { SetValue(DataProperty, value); }
        }

        public static readonly DependencyProperty DataProperty =
            DependencyProperty.Register("Data", typeof(object),
                typeof(BindingProxy), new PropertyMetadata(null));
    }
}
