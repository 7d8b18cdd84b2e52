/*
 * Two WPF converters map a binding value to Visible or Collapsed: one tests for true, the other
 * for non-null. Invert flips the test, and neither writes back.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace DorroRen.Views.Converters
{
    public sealed class BoolToVisibility : IValueConverter
    {
        public bool Invert { get; set; }
        public object Convert(object value, Type t, object p, CultureInfo c)
        {
            // Anything that isn't a bool, null included, counts as false.
            var b = value is bool v && v;
            if (Invert) b = !b;
            return b ? Visibility.Visible : Visibility.Collapsed;
        }
        public object ConvertBack(object value, Type t, object p, CultureInfo c) =>
            Binding.DoNothing;
    }

    public sealed class NullToVisibility : IValueConverter
    {
        public bool Invert { get; set; }
        public object Convert(object value, Type t, object p, CultureInfo c)
        {
            var b = value != null;
            if (Invert) b = !b;
            return b ? Visibility.Visible : Visibility.Collapsed;
        }
        public object ConvertBack(object value, Type t, object p, CultureInfo c) =>
            Binding.DoNothing;
    }
}
