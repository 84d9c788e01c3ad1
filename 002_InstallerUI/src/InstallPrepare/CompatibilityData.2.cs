/*
 * Parses a compatibility policy XML into products and their problems, then checks install-time
 * problems against the packages and features planned for installation. ParseXmlString fills
 * XmlData and the detection flags, then ClassifyIncompatibilties splits the problems by check time
 * and SortProblems orders each list. GetIncompatibilities needs a parse first: it reads
 * ProblemsOnInstall, turns each matching problem into a CompatNode and adds it to the caller's
 * collection. IncompatibilityFound sets the critical and warning flags along the way, and
 * LogResult writes both problem lists to the log as JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using InstallerUI.src.Graph;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Newtonsoft.Json;

namespace InstallerUI.src.InstallPrepare
{
    public class CompatibilityData
    {
        private readonly XmlData _xmlData = new XmlData();
        /// <summary>
        /// Set when any product has at least one Requirement or Issue, whatever its level.
        /// </summary>
        private bool _compatibilityDetected;
        /// <summary>
        /// Set at parse time by any critical problem, whatever its check time.
        /// </summary>
        private bool _criticalCompatibilityDetected;
        /// <summary>
        /// Set at parse time by a critical OnInstall problem, and set again by IncompatibilityFound
        /// when a critical problem matches the plan.
        /// </summary>
        private bool _criticalCompatibilityDetectedOnInstall;

        public CompatibilityData(string xmlString)
        {
            ParseXmlString(xmlString);
        }

        /// <summary>
        /// Leaves Xmldata with empty problem lists and null Products until ParseXmlString is
        /// called.
        /// </summary>
        public CompatibilityData()
        {
        }

        public XmlData Xmldata => _xmlData;
        public bool CompatibilityDetected => _compatibilityDetected;
        public bool CriticalCompatibilityDetected => _criticalCompatibilityDetected;

        public bool CriticalCompatibilityDetectedOnInstall
        {
            get { return _criticalCompatibilityDetectedOnInstall; }
            set { _criticalCompatibilityDetectedOnInstall = value; }
        }

        /// <summary>
        /// Only IncompatibilityFound sets this, for a matched warning-level problem; ParseXmlString
        /// leaves it unchanged.
        /// </summary>
        public bool WarningCompatibilityDetected { get; set; }

        /// <summary>
        /// The reset runs before LoadXml, so malformed XML throws after the earlier results have
        /// already been cleared.
        /// </summary>
        public void ParseXmlString(string xmlString)
        {
            // The flags and the problem lists of an earlier policy are reset here.
            _compatibilityDetected = false;
            _criticalCompatibilityDetected = false;
            _criticalCompatibilityDetectedOnInstall = false;
            _xmlData.ProblemsOnStart.Clear();
            _xmlData.ProblemsOnInstall.Clear();

            var xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(xmlString);

            // Only Product elements directly under a root element of this name are read, so any
            // other root yields no products.
            var xpath = "WelraLiaCompatibilityPolicy/Product";
            var nodes = xmlDoc.SelectNodes(xpath);
            var products = new List<Product>();

            foreach (XmlNode node in nodes)
            {
                var problems = new List<Problem>();
                var product = new Product();

                // Child names are matched case-insensitively. If a product has several Id children
                // the last one wins, and without one its Id stays null.
                foreach (XmlNode childNode in node.ChildNodes)
                {
                    List<string> values = new List<string>();
                    if (string.Equals(childNode.Name, "Id", StringComparison.InvariantCultureIgnoreCase))
                    {
                        product.Id = childNode.InnerText;
                    }

                    if (string.Equals(childNode.Name, "Requirement", StringComparison.InvariantCultureIgnoreCase) ||
                        string.Equals(childNode.Name, "Issue", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // The child elements are taken by position, not by name: the first five
                        // must be Level, Description, Recommendation, Order and Checktime in that
                        // order, and fewer than five makes the indexing below throw.
                        foreach (XmlNode issueChildNode in childNode.ChildNodes)
                        {
                            values.Add(issueChildNode.InnerText);
                        }

                        // Type records which element the problem came from in lower case, so
                        // "Requirement" becomes "requirement".
                        var problem = new Problem
                        {
                            Level = values[0],
                            Description = values[1],
                            Recommendation = values[2],
                            Order = values[3],
                            Checktime = values[4],
                            Type = childNode.Name.ToLower()
                        };

                        // Level and Checktime are compared case-insensitively, so "Critical" with
                        // "oninstall" sets both critical flags.
                        if (string.Equals(problem.Level, "critical", StringComparison.InvariantCultureIgnoreCase))
                        {
                            _criticalCompatibilityDetected = true;
                            if (string.Equals(problem.Checktime, "OnInstall", StringComparison.InvariantCultureIgnoreCase))
                            {
                                _criticalCompatibilityDetectedOnInstall = true;
                            }
                        }

                        values.Clear();
                        problems.Add(problem);
                    }
                }

                if (problems.Count > 0)
                {
                    _compatibilityDetected = true;
                }
                // A product with no problems is still kept, with an empty array.
                product.Problems = problems.ToArray();
                products.Add(product);
            }
            _xmlData.Products = products.ToArray();

            // Classification must come before sorting, because sorting works on the lists that
            // ClassifyIncompatibilties fills; it also copies each product's Id into its problems.
            _xmlData.ClassifyIncompatibilties();
            _xmlData.SortProblems();
        }

        /// <summary>
        /// Every key of planedComponents must also be a key of planedPackages and graph.IdToTitle,
        /// and each inner dictionary maps an id to a flag. Only entries flagged true produce nodes.
        /// </summary>
        public void GetIncompatibilities(Engine engine, Dictionary<string, bool> planedPackages,
            Dictionary<string, Dictionary<string, bool>> planedComponents, InstallerUI.src.Graph.MsiGraph graph, ref System.Collections.ObjectModel.ObservableCollection<InstallerUI.src.Graph.CompatNode> compatNodes)
        {
            engine.Log(LogLevel.Verbose, "Getting incompatibilities for products");
            // Only OnInstall problems are checked here; this method does not use ProblemsOnStart.
            foreach (var problemObj in Xmldata.ProblemsOnInstall)
            {
                var result = new InstallerUI.src.Graph.CompatNode
                {
                    Text = problemObj.Description,
                    Desc = problemObj.Recommendation,
                    ImagePath = string.Equals(problemObj.Level, "critical", StringComparison.InvariantCultureIgnoreCase) ? "pack://application:,,,/InstallerResources;component/img/temp-error.png" : "pack://application:,,,/InstallerResources;component/img/temp-warning.png"
                };

                // A ProductId of "*" applies the problem unconditionally, using the description
                // alone as the node text. Any other ProductId is treated as a ';'-separated list
                // of names.
                if (problemObj.ProductId == "*")
                {
                    IncompatibilityFound(engine, problemObj, result, ref compatNodes);
                }
                else
                {
                    GetIncompatibilitiesByComponent(engine, planedPackages, planedComponents, problemObj, graph, ref compatNodes);
                }
            }
        }

        private void GetIncompatibilitiesByComponent(Engine engine, Dictionary<string, bool> planedPackages,
            Dictionary<string, Dictionary<string, bool>> planedComponents, Problem problem, InstallerUI.src.Graph.MsiGraph graph, ref System.Collections.ObjectModel.ObservableCollection<InstallerUI.src.Graph.CompatNode> compatNodes)
        {
            // Each entry is handled on its own and can add its own node, so "Core;Docs" can give
            // two nodes for one problem.
            var incomps = problem.ProductId.Split(';');

            for (var i = 0; i < incomps.Length; i++)
            {
                var component = incomps[i];
                var result = new InstallerUI.src.Graph.CompatNode
                {
                    Desc = problem.Recommendation,
                    ImagePath = string.Equals(problem.Level, "critical", StringComparison.OrdinalIgnoreCase) ? "pack://application:,,,/InstallerResources;component/img/temp-error.png" : "pack://application:,,,/InstallerResources;component/img/temp-warning.png"
                };

                // Matching is by case-insensitive substring, not equality, so "core" matches a key
                // "ProductCore". The first matching key in the dictionary's enumeration order is
                // used.
                var incParent = planedComponents.Keys.FirstOrDefault(x => x.IndexOf(component, StringComparison.OrdinalIgnoreCase) != -1);

                // final result fill
                if (incParent != null && planedPackages[incParent])
                {
                    // This is a package-level match: the text is the package title from the graph
                    // followed by the description. planedPackages must contain incParent, or the
                    // lookup in the condition throws.
                    result.Text = graph.IdToTitle[incParent] + ": " + problem.Description;
                    IncompatibilityFound(engine, problem, result, ref compatNodes);
                }
                else
                {
                    // Reached when no package key matches or the matching package is not planned.
                    // The entry is then searched for, again by substring, among the inner keys of
                    // every package.
                    var foundElement =
                        planedComponents.Select(x => x.Value)
                            .SelectMany(x => x.Keys)
                            .FirstOrDefault(x => x.IndexOf(component, StringComparison.OrdinalIgnoreCase) != -1);
                    if (string.IsNullOrEmpty(foundElement))
                    {
                        // component doesn't found in components table of our pack
                        engine.Log(LogLevel.Verbose, String.Format("WARNING!!! {0} not found in set of components! Ignoring!", component));
                    }
                    else
                    {
                        // The owning package is the first one whose inner keys contain the exact
                        // matched key. A node is added only if that entry is flagged true; an
                        // unflagged match adds nothing and logs nothing.
                        var foundElementParent = planedComponents.FirstOrDefault(x => x.Value.Keys.Contains(foundElement)).Key;
                        if (planedComponents[foundElementParent][foundElement])
                        {
                            result.Text = graph.GetFeatureTextByIdAndPackage(foundElement, foundElementParent) + ": " + problem.Description;
                            IncompatibilityFound(engine, problem, result, ref compatNodes);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds the node, then raises the flag for its level. A level other than critical or
        /// warning adds the node without setting either flag.
        /// </summary>
        private void IncompatibilityFound(Engine engine, Problem problem, InstallerUI.src.Graph.CompatNode node, ref System.Collections.ObjectModel.ObservableCollection<InstallerUI.src.Graph.CompatNode> compatNodes)
        {
            compatNodes.Add(node);
            if (string.Equals(problem.Level, "critical", StringComparison.OrdinalIgnoreCase))
            {
                CriticalCompatibilityDetectedOnInstall = true;
            }

            if (string.Equals(problem.Level, "warning", StringComparison.OrdinalIgnoreCase))
            {
                WarningCompatibilityDetected = true;
            }

            engine.Log(LogLevel.Verbose, String.Format("Incompatibility found: {0}", node.Text));
        }

        /// <summary>
        /// Called after parsing, it logs the lists in sorted order with ProductId already filled
        /// in.
        /// </summary>
        public void LogResult(Engine engine)
        {
            engine.Log(LogLevel.Verbose, "Incompatibility analyze result:");
            engine.Log(LogLevel.Verbose, String.Format("Start problems: {0}", JsonConvert.SerializeObject(_xmlData.ProblemsOnStart)));
            engine.Log(LogLevel.Verbose, String.Format("Install problems: {0}", JsonConvert.SerializeObject(_xmlData.ProblemsOnInstall)));
        }

        public class Product
        {
            public string Id;
            public Problem[] Problems;
        }

        /// <summary>
        /// Order holds the sort key as text and must convert to an integer: Convert.ToInt32 gives 0
        /// for null and throws for non-numeric text.
        /// </summary>
        public class Problem
        {
            public string ProductId;
            public string Type;
            public string Level;
            public string Description;
            public string Recommendation;
            public string Order;
            public string Checktime;
        }

        /// <summary>
        /// Products is null until ParseXmlString assigns it, so ClassifyIncompatibilties needs that
        /// call first.
        /// </summary>
        public class XmlData
        {
            public Product[] Products;
            public List<Problem> ProblemsOnStart = new List<Problem>();
            public List<Problem> ProblemsOnInstall = new List<Problem>();

            public void ClassifyIncompatibilties()
            {
                foreach (var product in Products)
                {
                    foreach (var problem in product.Problems)
                    {
                        problem.ProductId = product.Id;
                        // A Checktime other than OnStart or OnInstall puts the problem in neither
                        // list, so it is never reported.
                        if (string.Equals(problem.Checktime, "OnStart", StringComparison.InvariantCultureIgnoreCase))
                        {
                            ProblemsOnStart.Add(problem);
                        }
                        else if (string.Equals(problem.Checktime, "OnInstall", StringComparison.InvariantCultureIgnoreCase))
                        {
                            ProblemsOnInstall.Add(problem);
                        }
                    }
                }
            }

            public void SortProblems()
            {
                // Sorts ascending by numeric Order, so the Orders "10" and "2" sort as 2 then 10,
                // unlike string order.
                ProblemsOnStart.Sort((x, y) => Convert.ToInt32(x.Order) - Convert.ToInt32(y.Order));
                ProblemsOnInstall.Sort((x, y) => Convert.ToInt32(x.Order) - Convert.ToInt32(y.Order));
            }
        }
    }
}
