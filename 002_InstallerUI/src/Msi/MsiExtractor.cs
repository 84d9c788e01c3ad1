using System;
using System.Collections.Generic;
using System.IO;
using InstallerAPI.Common;
using InstallerUI.Msi.Interfaces;
using Microsoft.Tools.WindowsInstallerXml;

namespace InstallerUI.Msi
{
    /// <summary>
    /// Writes the component installers a Burn bundle carries (the payloads of its attached
    /// container, under their file paths) into a folder. The bundle is read by WiX's own
    /// Unbinder (wix.dll), which unpacks the containers' cabinets with winterop.dll.
    /// </summary>
    public sealed class MsiExtractor : IMsiExtractor
    {
        private readonly IEngineWrapper _engine;

        public MsiExtractor(IEngineWrapper engine)
        {
            _engine = engine;
        }

        /// <summary>
        /// Throws InvalidDataException when the file is no bundle WiX can read.
        /// </summary>
        public void ExtractComponentInstallersFromBundle(string bundlePath, string tmpFolder)
        {
            // The unbinder writes the UX and the attached container beside each other; only the
            // attached one holds the component installers.
            var workFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            var errors = new List<string>();
            var unbinder = new Unbinder();
            unbinder.Message += (sender, e) =>
            {
                var text = FormatMessage(e);
                _engine.LogVerbose($"[{nameof(MsiExtractor)}]: {text}");
                if (e is WixErrorEventArgs)
                {
                    errors.Add(text);
                }
            };
            try
            {
                unbinder.Unbind(bundlePath, OutputType.Bundle, workFolder);
                if (errors.Count != 0)
                {
                    throw new InvalidDataException(string.Join(Environment.NewLine, errors));
                }
                var attached = Path.Combine(workFolder, "AttachedContainer");
                if (!Directory.Exists(attached))
                {
                    _engine.LogVerbose($"[{nameof(MsiExtractor)}]: {bundlePath} carries no component installers.");
                    return;
                }
                foreach (var file in Directory.GetFiles(attached, "*", SearchOption.AllDirectories))
                {
                    var target = Path.Combine(tmpFolder, file.Substring(attached.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(file, target, true);
                    _engine.LogVerbose($"[{nameof(MsiExtractor)}]: extracted {target}");
                }
            }
            finally
            {
                unbinder.DeleteTempFiles();
                if (Directory.Exists(workFolder))
                {
                    Directory.Delete(workFolder, true);
                }
            }
        }

        private static string FormatMessage(MessageEventArgs e)
        {
            var format = e.ResourceManager?.GetString(e.ResourceName);
            return format == null ? e.ResourceName : string.Format(format, e.MessageArgs ?? new object[0]);
        }
    }
}
