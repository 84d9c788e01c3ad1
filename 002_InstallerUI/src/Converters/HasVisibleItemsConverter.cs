/*
 * WPF value converter that tells a binding whether a tree Node has at least one child with
 * IsVisible set; any value that is not a Node gives false, and converting back is not supported.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using InstallerUI.src.Graph;

namespace InstallerUI.src.Converters
{
    /// <summary>
    /// Конвертация узла. Есть ли у узла дочерние элементы, которые нужно отображать на форме
    /// </summary>
    public class HasVisibleItemsConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            Node node = value as Node;
            if (node == null)
            {
                return false;
            }
            // A node with no children gives false.
            return node.Children.Any(x => x.IsVisible);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
