/*
 * A view model for a help screen that lists the supported command-line switches with localized
 * descriptions and exposes the install graph's nodes. A command turns the current node settings
 * into a silent-install parameter string. The title comes from the engine's DisplayProductName
 * value. CommandParametersText starts as "-q" and is replaced each time the command runs, via
 * SilentComponentsFlags.GenerateDiff over Nodes. Setters in both classes raise PropertyChanged so
 * bound views refresh.
 */
using System.Collections.ObjectModel;
using InstallerAPI.Common;
using InstallerUI.Commands;
using InstallerUI.Graph;
using InstallerUI.Graph.Interfaces;
using System.ComponentModel;
using InstallerUI.InstallerTools;
using System.Collections.Generic;

namespace InstallerUI.ViewModel
{
    public class HelpModel : INotifyPropertyChanged
    {
        private readonly IEngineWrapper _engine;
        private string _title;
        private SilentComponentsFlags _silentComponentsFlags;

        public ObservableCollection<Node> Nodes { get; set; }
        public List<CmdlineElement> Elements { get; set; }

        public string Title
        {
            get { return _title; }
            set
            {
                _title = value;
                OnPropertyChanged("Title");
            }
        }

        /// <summary>
        /// Shown as the parameter text until GenerateCommandParametersText is first executed.
        /// </summary>
        private string _commandParametersText = "-q";

        public string CommandParametersText
        {
            get { return _commandParametersText; }
            set
            {
                _commandParametersText = value;
                OnPropertyChanged("CommandParametersText");
            }
        }

        /// <summary>
        /// Each read of this property builds a new RelayCommand. Its lambda captures this model, so
        /// executing it reads Nodes as they are at that moment, not when the command was fetched.
        /// </summary>
        public RelayCommand GenerateCommandParametersText
        {
            get
            {
                return new RelayCommand((obj) =>
                {
                    // Assigning through the property rather than the field is what raises the
                    // change notification for the displayed text.
                    CommandParametersText = _silentComponentsFlags.GenerateDiff(Nodes);
                });
            }
        }

        public HelpModel(IEngineWrapper engine, IMsiGraph graph, SilentComponentsFlags silentComponentsFlags)
        {
            _engine = engine;

            // Keys are literal switch syntax shown as written; only the descriptions are looked up
            // through localized resources.
            Elements = new List<CmdlineElement>
            {
                new CmdlineElement {Key="-q",Description=Defines.GetLocalizedString("HelpQ")},
                new CmdlineElement {Key="-q -uninstall",Description=Defines.GetLocalizedString("HelpQUninstall")},
                new CmdlineElement {Key="-autorestart=<value>",Description=Defines.GetLocalizedString("HelpAutorestart")},
                new CmdlineElement {Key="-deleteuserdata=<value>",Description=Defines.GetLocalizedString("HelpDeleteuserdata")},
                new CmdlineElement {Key="-installfolder=<value>",Description=Defines.GetLocalizedString("HelpInstallfolder")},
                new CmdlineElement {Key="-q -pc=<packages> -f=<features>",Description=Defines.GetLocalizedString("HelpPcF")},
            };
            // Nodes holds the graph's own collection object, so items the graph adds or removes
            // are seen here too.
            Nodes = graph.Nodes;
            Title = _engine["DisplayProductName"];
            // The caller builds these flags from the same graph that supplies Nodes, so the
            // generated flags match the nodes being edited.
            _silentComponentsFlags = silentComponentsFlags;
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string prop)
        {
            // Guards the case where no handler is subscribed, which would otherwise throw on
            // invoke.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(prop));
        }

        #endregion
    }

    /// <summary>
    /// One row of the help table: a switch pattern and its description.
    /// </summary>
    public class CmdlineElement : INotifyPropertyChanged
    {
        private string key;
        private string description;

        public string Key
        {
            get { return key; }
            set { key = value; OnPropertyChanged("Key"); }
        }

        public string Description
        {
            get { return description; }
            set { description = value; OnPropertyChanged("Description"); }
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string prop)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(prop));
        }

        #endregion
    }
}
