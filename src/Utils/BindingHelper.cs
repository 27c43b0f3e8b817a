/*
 * Creates WPF bindings in code. The short overload forwards to the full one, which sets the
 * source, converter and mode on a new Binding for the path.
 */
using System.Windows.Data;

namespace EdgeDetection.Utils
{
    /// <summary>
    /// Builds the bindings that a control sets up in code.
    /// </summary>
    static class BindingHelper
    {
        public static Binding CreateBinding(object source, string path)
        {
            // Passing no converter and BindingMode.Default lets the target property's own default
            // mode apply.
            return CreateBinding(source, path, null, BindingMode.Default);
        }

        public static Binding CreateBinding(object source, string path, IValueConverter converter, BindingMode mode)
        {
            Binding binding = new Binding(path);
            binding.Source = source;
            binding.Converter = converter;
            binding.Mode = mode;
            return binding;
        }
    }
}
