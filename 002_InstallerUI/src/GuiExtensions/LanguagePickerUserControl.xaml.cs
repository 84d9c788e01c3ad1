using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using InstallerAPI.Common;
using InstallerUI.InstallerTools.Definitions;

namespace InstallerUI.GuiExtensions
{
    /// <summary>
    /// Interaction logic for LanguagePickerUserControl.xaml
    /// </summary>
    public partial class LanguagePickerUserControl
    {
        // Using a DependencyProperty as the backing store for ExistCultureList.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty ExistCultureListProperty =
            DependencyProperty.Register(
                nameof(ExistCultureList),
                typeof(ObservableCollection<ILocalizedInfo>),
                typeof(LanguagePickerUserControl),
                new PropertyMetadata(null));

        /// <summary>
        /// Using a DependencyProperty as the backing store for SelectedCulture.  This enables animation, styling, binding, etc...
        /// </summary>
        public static readonly DependencyProperty SelectedCultureProperty =
            DependencyProperty.Register(
                nameof(SelectedCulture),
                typeof(ILocalizedInfo),
                typeof(LanguagePickerUserControl),
                new PropertyMetadata(null, SelectedCultureChangedCallback));
        
        /// <summary>
        /// Requires the XAML part to be compiled with the same class name, since
        /// InitializeComponent is generated from it.
        /// </summary>
        public LanguagePickerUserControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Raised when the SelectedCulture is changed
        /// </summary>
        public event EventHandler<ILocalizedInfo> LocalizedInfoChanged;

        #region LocalizedDependencies

        /// <summary>
        /// Gets/Sets the ExistCultureList
        /// </summary>
        public ObservableCollection<ILocalizedInfo> ExistCultureList
        {
            // Defaults to null, so bindings and consumers see no list until one is assigned.
            get { return (ObservableCollection<ILocalizedInfo>)GetValue(ExistCultureListProperty); }
            set { SetValue(ExistCultureListProperty, value); }
        }

        /// <summary>
        /// Gets/Sets the SelectedCulture
        /// </summary>
        public ILocalizedInfo SelectedCulture
        {
            // Defaults to null; setting null fires LocalizedInfoChanged with a null argument.
            get { return (ILocalizedInfo)GetValue(SelectedCultureProperty); }
            set { SetValue(SelectedCultureProperty, value); }
        }

        /// <summary>
        /// Fire the LocalizedInfoChanged event with the new value
        /// </summary>
        static void SelectedCultureChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // The callback is static and shared by all instances, so the owner is recovered from
            // the dependency object; the cast only fails if the property is set on another type.
            LanguagePickerUserControl langPicker = d as LanguagePickerUserControl;
            // Raised only when WPF sees a changed value, so assigning the same culture twice fires
            // once; a new value that is not ILocalizedInfo is passed on as null.
            langPicker?.LocalizedInfoChanged?.Invoke(langPicker, e.NewValue as ILocalizedInfo);
        }

        #endregion
    }

    /// <summary>
    /// Customer defined template selection logic for languages.
    /// Set SimpleTemplate to be the DataTemplate for simple types like CultureItem, or a string
    /// Set DefaultTemplate to use if template wasn't found for type 
    /// </summary>
    internal sealed class LanguagePickerItemTemplateSelector : DataTemplateSelector
    {
        /// <summary>
        /// Set DefaultTemplate to use if template wasn't found for type 
        /// </summary>
        public DataTemplate DefaultTemplate { get; set; }

        /// <summary>
        /// Set SimpleTemplate to be the DataTemplate for simple types like CultureItem, or a string
        /// </summary>
        public DataTemplate SimpleTemplate { get; set; }

        /// <summary>
        /// Select the needed template depeds on Type of content
        /// </summary>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (item == null)
            {
                // No template for a null item; the base selector decides, which lets the container
                // use its default presentation.
                return base.SelectTemplate(null, container);
            }
            Type type = item.GetType();
            CultureItem cultureItem = item as CultureItem;
            // The "as" test also matches subclasses of CultureItem, so the exact type comparison
            // adds nothing beyond it.
            if (type == typeof(CultureItem) || cultureItem != null)
            {
                return SimpleTemplate;
            }
            else if (item is ILocalizedInfo)
            {
                return DefaultTemplate;
            }
            return base.SelectTemplate(item, container);
        }
    }
}
