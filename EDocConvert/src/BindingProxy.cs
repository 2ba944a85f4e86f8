using System.Windows;

namespace EDocConvert
{
    /// <summary>
    /// Deriving from Freezable lets the proxy pick up the DataContext when declared as a resource,
    /// so bindings outside the visual tree can reach Data.
    /// </summary>
    public class BindingProxy : Freezable
    {
        /// <summary>
        /// Freezable requires this override to create new instances when cloning.
        /// </summary>
        protected override Freezable CreateInstanceCore() => new BindingProxy();

        public object Data
        {
            get { return GetValue(DataProperty); }
            set { SetValue(DataProperty, value); }
        }

        // Using a DependencyProperty as the backing store for Data.  
        // This enables animation, styling, binding, etc...
        public static readonly DependencyProperty DataProperty =
            DependencyProperty.Register(
                "Data", typeof(object), typeof(BindingProxy), new UIPropertyMetadata(null)
            );
    }
}
