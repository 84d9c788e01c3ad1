/*
 * Reads attributes from XPath nodes as typed values for the extractors: plain strings, Yes/No
 * flags and package types matched case-insensitively against enum names. It also has a helper that
 * passes a value to a setter only when the value differs from a default.
 */
using System;
using System.Collections.Generic;
using System.Xml.XPath;
using Microsoft.Tools.WindowsInstallerXml;

namespace InstallerUI.InstallPrepare.BootstrapperModel.XmlExtractor.Abstracts
{
	internal static class XPathExtensions
	{
		public static string GetAttribute(this XPathNavigator node, string attributeName)
		{
			// Selects the attribute axis of the node; a null node and a missing attribute both
			// yield null.
			var attrNode = node?.SelectSingleNode($"@{attributeName}");
			return attrNode?.Value;
		}

		public static YesNoType GetYesNoAttribute(this XPathNavigator node, string attributeName)
		{
			var value = node.GetAttribute(attributeName);
			// A missing or empty attribute gives NotSet; any text other than yes or no, in any
			// letter case, gives IllegalValue.
			if (string.IsNullOrEmpty(value))
			{
				return YesNoType.NotSet;
			}
			if (StringComparer.InvariantCultureIgnoreCase.Equals($"{YesNoType.Yes:G}", value))
			{
				return YesNoType.Yes;
			}
			if (StringComparer.InvariantCultureIgnoreCase.Equals($"{YesNoType.No:G}", value))
			{
				return YesNoType.No;
			}
			return YesNoType.IllegalValue;
		}

		public static bool IsSet(this YesNoType value)
		{
			return value == YesNoType.Yes || value == YesNoType.No;
		}

		public static PackageType? GetPackageTypeAttribute(this XPathNavigator node, string attributeName)
		{
			var value = node.GetAttribute(attributeName);
			// Only a missing attribute returns null; an unrecognised value, such as "dll", falls
			// through to EXE.
			if (value == null)
			{
				return null;
			}

			if (StringComparer.InvariantCultureIgnoreCase.Equals(value, $"{PackageType.EXE:G}"))
			{
				return PackageType.EXE;
			}

			if (StringComparer.InvariantCultureIgnoreCase.Equals(value, $"{PackageType.MSI:G}"))
			{
				return PackageType.MSI;
			}

			if (StringComparer.InvariantCultureIgnoreCase.Equals(value, $"{PackageType.MSP:G}"))
			{
				return PackageType.MSP;
			}

			if (StringComparer.InvariantCultureIgnoreCase.Equals(value, $"{PackageType.MSU:G}"))
			{
				return PackageType.MSU;
			}

			return PackageType.EXE;
		}

		public static void SetIfNotDefault<T>(this T value, Action<T> setter, T defaultValue = default(T))
		{
			// For strings the default is null, so only a missing attribute is skipped.
			if (EqualityComparer<T>.Default.Equals(value, defaultValue))
			{
				return;
			}

			setter?.Invoke(value);
		}
	}
}
