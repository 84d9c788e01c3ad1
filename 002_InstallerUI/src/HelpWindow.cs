/*
 * Help dialog that lists components from the MSI graph and shows the command-line parameters
 * matching the current selection, all bound through a HelpModel. Ticking a component's check box
 * validates the graph against that node's dependencies and then asks the model to regenerate the
 * parameter text. The copy button puts that text on the clipboard and briefly flashes a
 * confirmation icon.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using InstallerAPI.Common;
using InstallerAPI.Extensions;
using InstallerUI.Graph;
using InstallerUI.Graph.Interfaces;
using InstallerUI.Graph.Validation;
using InstallerUI.Graph.Validation.Implementation;
using InstallerUI.Graph.Validation.ValidationDataContracts;
using InstallerUI.InstallerTools;
using InstallerUI.ModalWindows;
using InstallerUI.ViewModel;
using InstallerAPI.Enumeration;

namespace InstallerUI
{
    /// <summary>
    /// Логика взаимодействия для HelpWindow.xaml
    /// </summary>
    public sealed partial class HelpWindow : Window
    {
        private readonly IMsiGraph _graph;
        private readonly HelpModel _model;

        internal HelpWindow(IEngineWrapper engine, IMsiGraph graph)
        {
            _graph = graph;
            InitializeComponent();
            this.SetDefaultIcon();
            ButtonCopy.Content = Defines.GetLocalizedString("HelpCopy");
            ButtonExit.Content = Defines.GetLocalizedString("FinalTab_finalButtonCloseMaster");
            // The model receives the same graph instance that OnCheckBoxClick validates, so both
            // work on one shared graph.
            _model = new HelpModel(engine, _graph, new SilentComponentsFlags(_graph));
            DataContext = _model;
        }

        void OnCheckBoxClick(object sender, RoutedEventArgs e)
        {
            // The cast relies on each check box being bound to a graph Node.
            var node = (Node)((CheckBox)sender).DataContext;
            var container =
                ValidationDataFactory.CreateContainer(_graph)
                    .ImportDependenciesValidationData(node, ChosenPath.Default);
            // Validation runs before regeneration, so the parameter text is built from the graph
            // after this validation pass.
            _graph.Validate(container);
            _model.GenerateCommandParametersText.Execute(null);
        }

        void ButtonExitClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        void ButtonCopyClick(object sender, RoutedEventArgs e)
        {
            // Blank or whitespace text is neither copied nor acknowledged with the icon.
            if (CommandParametersTextBox.Text.IsNotNullOrWhiteSpace())
            {
                Clipboard.SetText(CommandParametersTextBox.Text);

                var fadeInAnimation = new DoubleAnimation
                {
                    From = 0,
                    To = 1,
                    Duration = TimeSpan.FromSeconds(0.4)
                };

                // Within the storyboard the fade-out waits until 1.4 s. The icon reaches full
                // opacity at 0.4 s, holds until 1.4 s and is transparent again at 2.2 s.
                var fadeOutAnimation = new DoubleAnimation
                {
                    BeginTime = TimeSpan.FromSeconds(1.4),
                    From = 1,
                    To = 0,
                    Duration = TimeSpan.FromSeconds(0.8)
                };

                var storyboard = new Storyboard();
                storyboard.Children.Add(fadeInAnimation);
                storyboard.Children.Add(fadeOutAnimation);

                Storyboard.SetTarget(fadeInAnimation, SuccessCopyIcon);
                Storyboard.SetTargetProperty(fadeInAnimation, new PropertyPath(OpacityProperty));
                Storyboard.SetTarget(fadeOutAnimation, SuccessCopyIcon);
                Storyboard.SetTargetProperty(fadeOutAnimation, new PropertyPath(OpacityProperty));

                SuccessCopyIcon.BeginAnimation(OpacityProperty, fadeInAnimation);
                SuccessCopyIcon.BeginAnimation(OpacityProperty, fadeOutAnimation);
                storyboard.Begin();
            }
        }
    }
}
