/*
 * Reads compatibility policy XML into products and their problems, and raises flags for critical,
 * warning and on-install critical levels. Problems are split by check time into start and install
 * lists, sorted by numeric Order, and their text has the anchors @PackageName and
 * @DisplayCompanyName filled in. ParseXmlString replaces all of this state, while Combine adds a
 * second policy on top of the first. At install time, GetIncompatibilities matches each install
 * problem against the planned packages and features. It adds a UI node for every match and
 * recomputes the on-install critical and warning flags from those matches alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using InstallerAPI.Common;
using InstallerAPI.Extensions;
using InstallerAPI.MefImpl;
using InstallerResources.Img;
using InstallerUI.Graph;
using InstallerUI.Graph.Interfaces;
using Newtonsoft.Json;

namespace InstallerUI.InstallPrepare
{
    public sealed class CompatibilityData
    {
        /// <summary>
        /// True once any parsed product has at least one Requirement or Issue element.
        /// </summary>
        public bool CompatibilityDetected { get; private set; }

        public bool CriticalCompatibilityDetected { get; private set; }

        public bool CriticalCompatibilityDetectedOnInstall { get; set; }

        public bool WarningCompatibilityDetected { get; set; }

        /// <summary>
        /// The same XmlData object lives for the whole instance; only its Products and list
        /// contents change.
        /// </summary>
        public XmlData Xmldata { get; } = new XmlData();

        #region Public Methods

        public CompatibilityData(string xmlString)
        {
            ParseXmlString(xmlString);
        }

        public CompatibilityData()
        {
        }

        /// <summary>
        /// Replaces the flags and the start and install lists with those of this string.
        /// </summary>
        public void ParseXmlString(string xmlString)
        {
            bool critical, warning, criticalInstall, hasRules;
            // Parsing runs before anything is cleared, so malformed XML throws and leaves the
            // earlier state intact.
            var products = ParseResult(xmlString, out critical, out warning, out criticalInstall, out hasRules).ToList();
            Xmldata.ProblemsOnStart.Clear();
            Xmldata.ProblemsOnInstall.Clear();
            CompatibilityDetected = hasRules;
            CriticalCompatibilityDetected = critical;
            CriticalCompatibilityDetectedOnInstall = criticalInstall;
            WarningCompatibilityDetected = warning;
            Xmldata.Products = products;
            // Classification sets each problem's ProductId; sorting then also runs text
            // preparation.
            Xmldata.ClassifyIncompatibilties(Xmldata.Products);
            Xmldata.SortProblems();
        }

        internal void Combine(string xmlString)
        {
            bool critical, warning, criticalInstall, hasRules;
            var products = ParseResult(xmlString, out critical, out warning, out criticalInstall, out hasRules).ToList();
            // The flags are OR-ed in, so a flag set by earlier XML stays set.
            CompatibilityDetected |= hasRules;
            CriticalCompatibilityDetected |= critical;
            CriticalCompatibilityDetectedOnInstall |= criticalInstall;
            WarningCompatibilityDetected |= warning;

            #region Combine XmlData.Products

            foreach (var product in products)
            {
                // Ids match without regard to case. A matching product absorbs the new problems;
                // when Products is null, nothing is merged.
                var existProduct = Xmldata.Products?.FirstOrDefault(p => StringComparer.InvariantCultureIgnoreCase.Equals(p.Id, product.Id));
                if (existProduct != null)
                {
                    foreach (var problem in product.Problems)
                        existProduct.Problems.Add(problem);
                }
                else Xmldata.Products?.Add(product);
            }
            #endregion

            // Only the newly parsed products are classified, so problems already in the start and
            // install lists are not added a second time.
            Xmldata.ClassifyIncompatibilties(products);
            Xmldata.SortProblems();
        }

        /// <summary>
        /// Walks every on-install problem and appends a node for each match to compatNodes. The two
        /// flags below end up reflecting only what this pass finds.
        /// </summary>
        public void GetIncompatibilities(IEngineWrapper engine, Dictionary<string, bool> planedPackages, Dictionary<string, Dictionary<string, bool>> planedComponents, IUsefulData usefulData, ref System.Collections.ObjectModel.ObservableCollection<CompatNode> compatNodes)
        {
            engine.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Verbose, "Getting incompatibilities for products");
            CriticalCompatibilityDetectedOnInstall = false;
            WarningCompatibilityDetected = false;

            foreach (var problem in Xmldata.ProblemsOnInstall)
            {
                var node = new CompatNode
                {
                    Text = problem.Description,
                    Description = problem.Recommendation,
                    ImagePath = (string.Equals(problem.Level, "critical", StringComparison.InvariantCultureIgnoreCase) ? ImageMap.Absolute[ImageAliases.Error] : ImageMap.Absolute[ImageAliases.Warning])
                };
                // "*" applies the problem whatever is planned, and its node text is the
                // description alone.
                if (problem.ProductId == "*")
                {
                    IncompatibilityFound(engine, problem, node, ref compatNodes);
                }
                else
                    GetIncompatibilitiesByComponent(engine, planedPackages, planedComponents, problem, usefulData, ref compatNodes);
            }
        }

        private void GetIncompatibilitiesByComponent(
            IEngineWrapper engine,
            Dictionary<string, bool> planedPackages,
            Dictionary<string, Dictionary<string, bool>> planedComponents,
            Problem problem,
            IUsefulData usefulData,
            ref System.Collections.ObjectModel.ObservableCollection<CompatNode> compatNodes)
        {
            // ProductId may list several ids separated by ';'. Each is checked on its own, so one
            // problem can produce several nodes.
            var components = problem.ProductId.Split(';');

            for (var i = 0; i < components.Length; i++)
            {
                var component = components[i];
                var node = new CompatNode
                {
                    Description = problem.Recommendation,
                    ImagePath = (string.Equals(problem.Level, "critical", StringComparison.OrdinalIgnoreCase)
                        ? ImageMap.Absolute[ImageAliases.Error]
                        : ImageMap.Absolute[ImageAliases.Warning])
                };

                // Matching is a case-insensitive substring test, and the first package key
                // containing the id wins.
                var package = planedComponents.Keys.FirstOrDefault(x => x.IndexOf(component, StringComparison.OrdinalIgnoreCase) != -1);
                // A matched package that is not planned falls through to the feature search below.
                if (package != null && planedPackages[package])
                {
                    node.Text = usefulData.GetLocalValue(usefulData.IdToTitle, package) + ": " + problem.Description;
                    IncompatibilityFound(engine, problem, node, ref compatNodes);
                    continue;
                }

                // Searches the feature names of every package by the same substring rule; the
                // first hit is used.
                var feature = planedComponents.SelectMany(x => x.Value.Keys).FirstOrDefault(x => x.IndexOf(component, StringComparison.OrdinalIgnoreCase) != -1);

                if (string.IsNullOrEmpty(feature))
                {
                    engine.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Verbose, "WARNING!!! " + component + " not found in set of components! Ignoring!");
                    continue;
                }

                package = planedComponents.FirstOrDefault(x => x.Value.Keys.Contains(feature)).Key;

                // The owner is the first package that has this exact feature key. Unplanned
                // features add no node.
                if (!planedComponents[package][feature])
                    continue;

                // The node text starts with the feature's display text, where a package match uses
                // the package title.
                node.Text = usefulData.GetFeatureTextByIdAndPackage(feature, package) + ": " + problem.Description;
                IncompatibilityFound(engine, problem, node, ref compatNodes);
            }
        }

        /// <summary>
        /// Parce xml to CompatibilityData
        /// </summary>
        /// <param name="xmlString">incoming string with xml data</param>
        /// <returns></returns>
        private static IEnumerable<Product> ParseResult(string xmlString, out bool critical, out bool warning, out bool criticalInstall, out bool hasRules)
        {
            // Every flag starts false, so empty or whitespace input gives no products and all
            // flags false.
            critical = false;
            warning = false;
            criticalInstall = false;
            hasRules = false;

            if (string.IsNullOrWhiteSpace(xmlString))
                return Enumerable.Empty<Product>();

            XmlDocument xDoc = new XmlDocument();
            // With no resolver, the parser does not fetch external DTDs or entities.
            xDoc.XmlResolver = null;
            xDoc.LoadXml(xmlString);
            // Only Product elements directly under that root element are read; another root name
            // yields an empty list.
            var xmlProds = xDoc.SelectNodes("VipNetCompatibilityPolicy/Product");

            if (xmlProds == null)
                return Enumerable.Empty<Product>();

            var products = new List<Product>();

            foreach (XmlNode xNode in xmlProds)
            {
                var problems = new List<Problem>();
                var product = new Product();
                foreach (XmlNode childnode in xNode.ChildNodes)
                {
                    var values = new List<string>();
                    // If a product has several Id elements, the last one wins.
                    if (StringComparer.InvariantCultureIgnoreCase.Equals(childnode.Name, "Id"))
                        product.Id = childnode.InnerText;
                    if (StringComparer.InvariantCultureIgnoreCase.Equals(childnode.Name, "Requirement")
                       || StringComparer.InvariantCultureIgnoreCase.Equals(childnode.Name, "Issue"))
                    {
                        // The child elements are read by position as level, description,
                        // recommendation, order and check time. Fewer than five throws when they
                        // are indexed.
                        values.AddRange(childnode.ChildNodes.Cast<XmlNode>().Select(childNode => childNode.InnerText));
                        var problem = new Problem
                        {
                            Level = values[0],
                            Description = values[1],
                            Recommendation = values[2],
                            Order = values[3],
                            Checktime = values[4],
                            Type = childnode.Name.ToLowerInvariant()
                        };
                        // criticalInstall needs both a critical level and the OnInstall check
                        // time.
                        if (StringComparer.InvariantCultureIgnoreCase.Equals(problem.Level, "critical"))
                        {
                            critical = true;

                            if (StringComparer.InvariantCultureIgnoreCase.Equals(problem.Checktime, "OnInstall"))
                                criticalInstall = true;
                        }

                        if (StringComparer.InvariantCultureIgnoreCase.Equals(problem.Level, "warning"))
                            warning = true;

                        values.Clear();
                        problems.Add(problem);
                    }
                }

                // A product without problems is still added below, but it does not set hasRules.
                if (problems.Count > 0)
                    hasRules = true;

                product.Problems = problems;
                products.Add(product);
            }
            return products;
        }

        /// <summary>
        /// Adds the node and raises the flag that matches the problem level. Levels other than
        /// critical and warning, such as info, raise no flag.
        /// </summary>
        private void IncompatibilityFound(IEngineWrapper engine, Problem problem, CompatNode node, ref System.Collections.ObjectModel.ObservableCollection<CompatNode> compatNodes)
        {
            compatNodes.Add(node);

            if (string.Equals(problem.Level, "critical", StringComparison.OrdinalIgnoreCase))
                CriticalCompatibilityDetectedOnInstall = true;

            if (string.Equals(problem.Level, "warning", StringComparison.OrdinalIgnoreCase))
                WarningCompatibilityDetected = true;

            engine.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Verbose, "Incompatibility found: " + node.Text);
        }

        /// <summary>
        /// Logs both classified lists as JSON after sorting and text substitution.
        /// </summary>
        public void LogResult(IEngineWrapper engine)
        {
            engine.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Verbose, "Incompatibility analyze result:");
            engine.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Verbose, "Start problems: " + JsonConvert.SerializeObject(Xmldata.ProblemsOnStart));
            engine.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Verbose, "Install problems: " + JsonConvert.SerializeObject(Xmldata.ProblemsOnInstall));
        }

        #endregion

        #region XmlData

        /// <summary>
        /// Holds the parsed products plus the same problem objects split by check time.
        /// </summary>
        public class XmlData
        {
            /// <summary>
            /// True only when there is at least one problem and every problem has level "info";
            /// with no problems it is false.
            /// </summary>
            public bool InformationOnly
            {
                get
                {
                    if (AllProblems.Count <= 0)
                        return false;

                    return
                        AllProblems.Count ==
                        AllProblems.Count(
                            p => StringComparer.InvariantCultureIgnoreCase.Equals(p.Level, "info"));
                }
            }

            #region Properties

            /// <summary>
            /// List of all products in the policy
            /// </summary>
            public IList<Product> Products = new List<Product>();

            /// <summary>
            /// The field is readonly, but its contents are not: ParseXmlString clears it and
            /// Combine appends to it.
            /// </summary>
            public readonly List<Problem> ProblemsOnStart = new List<Problem>();

            public readonly List<Problem> ProblemsOnInstall = new List<Problem>();

            #endregion

            /// <summary>
            /// Flattened again on each read; a null Products gives an empty list.
            /// </summary>
            private IList<Problem> AllProblems => Products?.SelectMany(p => p.Problems).ToList() ?? Enumerable.Empty<Problem>().ToList();

            public void ClassifyIncompatibilties(IEnumerable<Product> products)
            {
                if (products == null)
                    return;

                foreach (var prod in products)
                {
                    foreach (var prob in prod.Problems)
                    {
                        // A check time other than OnStart or OnInstall puts the problem in neither
                        // list, though it stays under its product.
                        prob.ProductId = prod.Id;
                        if (string.Equals(prob.Checktime, "OnStart", StringComparison.InvariantCultureIgnoreCase))
                            ProblemsOnStart.Add(prob);
                        else if (string.Equals(prob.Checktime, "OnInstall", StringComparison.InvariantCultureIgnoreCase))
                            ProblemsOnInstall.Add(prob);
                    }
                }
            }

            public void SortProblems()
            {
                // Orders ascending by Order read as an integer. A null Order counts as 0, and
                // non-numeric text throws FormatException.
                ProblemsOnStart.Sort((x, y) => Convert.ToInt32(x.Order) - Convert.ToInt32(y.Order));
                ProblemsOnInstall.Sort((x, y) => Convert.ToInt32(x.Order) - Convert.ToInt32(y.Order));
                PrepareText();
            }

            /// <summary>
            /// Returns without changes when either service is missing or Products is null. The
            /// lists hold the same Problem objects as the products, so each text is substituted on
            /// its first pass.
            /// </summary>
            private void PrepareText()
            {
                IUsefulData usefulData = Mef.GetService<IUsefulData>();
                IEngineWrapper engine = Mef.GetService<IEngineWrapper>();

                if (usefulData == null || engine == null || Products == null)
                    return;

                foreach (var product in Products)
                {
                    DoReplaceKnownValues(engine, usefulData, product.Problems);
                }

                DoReplaceKnownValues(engine, usefulData, ProblemsOnStart);
                DoReplaceKnownValues(engine, usefulData, ProblemsOnInstall);
            }

            private static void DoReplaceKnownValues(IEngineWrapper engine, IUsefulData usefulData, IEnumerable<Problem> problems)
            {
                foreach (var problem in problems)
                {
                    // For an id list such as "A;B", A's pass replaces the anchors first, and B's
                    // pass finds none left.
                    foreach (var productIdSplit in problem.ProductId.Split(';'))
                    {
                        problem.Description = DoReplaceAnchorValues(engine, usefulData, productIdSplit, problem.Description);
                        problem.Recommendation = DoReplaceAnchorValues(engine, usefulData, productIdSplit, problem.Recommendation);
                    }
                }
            }

            // @PackageName, @DisplayCompanyName
            private static string DoReplaceAnchorValues(IEngineWrapper engine, IUsefulData usefulData, string productId, string value)
            {
                // Falls back to the engine's DisplayProductName variable when the id has no
                // localized title.
                var productName = usefulData.GetLocalValue(usefulData.IdToTitle, productId);
                if (!productName.IsNotNullOrWhiteSpace())
                    productName = engine["DisplayProductName"] ?? string.Empty;
                var productCompany = engine["DisplayCompanyName"];
				
                // "&quot;" becomes a quote character. A null company name removes the
                // @DisplayCompanyName anchor, since String.Replace with a null replacement deletes
                // it.
                return value
                    .Replace("&quot;", "\"")
                    .Replace("@PackageName", productName)
                    .Replace("@DisplayCompanyName", productCompany);
            }
        }

        #endregion

        #region Classes

        /// <summary>
        /// All fields keep the raw XML text. Only ProductId is filled in later, by classification.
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
        /// Combine can add problems to Problems after parsing.
        /// </summary>
        public class Product
        {
            public string Id;
            public IList<Problem> Problems;
        }

        #endregion
    }
}
