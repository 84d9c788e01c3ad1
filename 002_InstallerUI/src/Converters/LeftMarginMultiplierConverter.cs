/*
 * WPF converter that turns a TreeViewItem into a left margin that grows with its nesting depth.
 * The depth is found by walking up the visual tree, counting TreeViewItem ancestors until the
 * TreeView is reached.
 */
using System;
using System.Globalization;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace InstallerUI.src.Converters
{
    public class LeftMarginMultiplierConverter : System.Windows.Data.IValueConverter
    {
        public double Length { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var item = value as TreeViewItem;

            if (item == null)
            {
                return new Thickness(0);
            }

            // Example: Length 19 and depth 2 give a left margin of 38 with the other sides 0.
            return new Thickness(Length * item.GetDepth(), 0, 0, 0);
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }


    public static class TreeViewItemExtensions
    {
        /// <summary>
        /// Top-level items have depth 0, and each TreeViewItem ancestor adds 1 through the
        /// recursion.
        /// </summary>
        public static int GetDepth(this TreeViewItem item)
        {
            TreeViewItem parent;
            while ((parent = GetParent(item)) != null)
            {
                return parent.GetDepth() + 1;
            }
            return 0;
        }

        /// <summary>
        /// Skips the visual elements between nested items; reaching the TreeView gives null.
        /// </summary>
        private static TreeViewItem GetParent(TreeViewItem item)
        {
            var parent = VisualTreeHelper.GetParent(item);

            while (!(parent is TreeViewItem || parent is TreeView))
            {
                parent = VisualTreeHelper.GetParent(parent);
            }

            return parent as TreeViewItem;
        }
    }
}
