using System.Windows;

namespace ConnectBA
{
    public class Localization
    {
        /// <summary>
        /// Resource Attached Property
        /// </summary>
        public static readonly DependencyProperty ResourceProperty =
            DependencyProperty.RegisterAttached("Resource", typeof(object),
            typeof(Localization), new PropertyMetadata(null, OnResourceChanged));
         
        // Get
        public static object GetResource(DependencyObject obj)
        {
            return obj.GetValue(ResourceProperty);
        }
        
        // Set
        public static void SetResource(DependencyObject obj, object value)
        {
            obj.SetValue(ResourceProperty, value);
        }
        
        
        /// <summary>
        /// Handles changes to the Resource property.
        /// </summary>
        private static void OnResourceChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
        {
            if (dependencyObject == null)
            {
                return;
            }

            // Break circular binding; a value cleared to null has no key to look up
            var localValue = dependencyObject.ReadLocalValue(ResourceProperty);
            if (localValue == null || localValue.GetType().Name == "ResourceReferenceExpression")
            {
                return;
            }

            // Look in nested (derived), MainView resources
            FrameworkElement element = dependencyObject as FrameworkElement;
            if (element == null)
            {
                return;
            }

            // Replaces the assigned key with a dynamic resource reference, so the value follows
            // the resource dictionaries when the language is switched.
            element.SetResourceReference(ResourceProperty, e.NewValue);
        }
    }
}
