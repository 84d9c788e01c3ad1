using System;
using System.IO;
using InstallerAPI.Common;
using InstallerAPI.Extensions;
using InstallerUI.Extensions;

namespace InstallerUI.InstallerTools
{
	/// <summary>
	/// Сведения о месте в системе, куда будет установлен сервис.
	/// </summary>
	public sealed class DefaultInstallPath
	{
		/// <summary>
		/// Путь установки по умолчанию.
		/// </summary>
		private volatile string _defaultPathText;
		/// <summary>
		/// Путь установки, установленный через аргумент командной строки
		/// </summary>
		private volatile string _defaultCmdLinePathText;

		/// <summary>
		/// Фабрика для класса сведений о месте в системе, куда будет установлен сервис.
		/// </summary>
		private static readonly Lazy<DefaultInstallPath> InstanceFactory = new Lazy<DefaultInstallPath>(() => new DefaultInstallPath());

		/// <summary>
		/// Экземпляр класса сведений о месте в системе, куда будет установлен сервис.
		/// </summary>
		private static DefaultInstallPath Instance => InstanceFactory.Value;

		/// <summary>
		/// Путь установки сервиса по умолчанию.
		/// Для 64-х битных систем он имеет вид: C:\Program Files (x86)\InfoTeCS\
		/// </summary>
		private static string GetDefaultInstallPath()
		{
			return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "LanteVan");
		}
		
		/// <summary>
		/// Путь к ProgramFiles из переменной окружения в зависимости от разрядности системы.
		/// Для 64-х и не 64-х битных систем ProgramW6432 вернёт ProgramFiles.
		/// </summary>
		private static string GetProgramFilesPath()
		{
			// On 64-bit Windows a 32-bit process gets the x86 folder from
			// SpecialFolder.ProgramFiles, so the native folder is read from ProgramW6432.
			if (Environment.Is64BitOperatingSystem)
			{
				return Environment.ExpandEnvironmentVariables("%ProgramW6432%");
			}
			return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
		}
		
		/// <summary>
		/// Путь к ProgramFiles из установщика в зависимости от разрядности системы.
		/// Для 64-х и не 64-х битных систем ProgramFiles64Folder вернёт ProgramFilesFolder.
		/// </summary>
		private static string GetProgramFilesPath(IEngineWrapper engine)
		{
			if (engine.Contains("ProgramFiles64Folder"))
			{
				return engine["ProgramFiles64Folder"];
			}
			return engine["ProgramFilesFolder"];
		}

		/// <summary>
		/// Путь установки сервиса по умолчанию.
		/// </summary>
		public static string Text
		{
			get => Instance.GetPath();
			private set => Instance.SetPath(value);
		}

		/// <summary>
		/// Получить путь по умолчанию из xml-файла.
		/// </summary>
		internal static void ExtractDefaultInstallPath(IEngineWrapper engine)
		{
			// DefaultPathText is checked first and InstallFolderByDefault second, so a valid
			// InstallFolderByDefault overrides it. Unrecognised values leave the previous path,
			// which defaults to ProgramFilesX86\LanteVan.
			if (engine.Contains("DefaultPathText"))
			{
				if (StringComparer.InvariantCultureIgnoreCase.Equals(engine["DefaultPathText"], "ProgramFiles"))
				{
					Text = Path.Combine(GetProgramFilesPath(), "LanteVan");
				}
				else
				{
					engine.LogVerbose(@"Out of range DefaultPathText - " + engine["DefaultPathText"] + "!");
					engine.LogVerbose(@"DefaultPathText need to be ProgramFilesX86 or ProgramFiles. The path will be - ProgramFilesX86.");
				}
			}
			if (engine.Contains("InstallFolderByDefault"))
			{
				if (StringComparer.InvariantCultureIgnoreCase.Equals(engine["InstallFolderByDefault"], "LantevanProgramFilesFolder"))
				{
					Text = Path.Combine(GetProgramFilesPath(engine), "LanteVan");
				}
				else
				{
					engine.LogVerbose(@"Out of range InstallFolderByDefault - " + engine["InstallFolderByDefault"] + "!");
					engine.LogVerbose(@"The path will be - ProgramFilesX86.");
				}
			}
			else
			{
				// This branch runs whenever InstallFolderByDefault is absent, even if
				// DefaultPathText was applied above.
				engine.LogVerbose(@"DefaultPathText not exists. We use default EI Path - ProgramFilesX86.");
			}

			engine.LogVerbose(@"Defines.DefaultPathText = " + Text);
			engine.SetInstallFolder(Text);
		}

		
		/// <summary>
		/// Get install path from command line
		/// </summary>
		internal static void ExtractDefaultInstallPath(IEngineWrapper engine, ICommandLine cmdLine)
		{
			if (!cmdLine.ContainsKey("-InstallFolder"))
			{
				return;
			}
			// Cleared first so a path from an earlier call is not reused if this one fails
			// validation.
			CommandLinePath = string.Empty;
			engine.LogVerbose("Got install folder path from commandLine. Checking if path is valid");
			try
			{
				var path = Path.GetFullPath(cmdLine["-InstallFolder"]);
				if (Tools.HasWritePermissionOnDir(path))
				{
					engine.LogVerbose("Path is correct - " + path);
					// The full path that was checked is stored, so a relative argument is passed on
					// resolved.
					CommandLinePath = path;
				}
				else
				{
					engine.LogError("No permissions for writing to " + path);
				}
			} 
			catch (Exception ex) when (ex.IsOverallHandledException())
			{
				engine.LogError("Incorrect path: " + ex.Message);
			}

			// A valid command-line path bypasses settings; otherwise the settings path is computed
			// and applied.
			if (CommandLinePath.IsNotNullOrWhiteSpace())
			{
				engine.LogVerbose("Defines.DefaultPathText override by command line = " + CommandLinePath);
				engine.SetInstallFolder(CommandLinePath);
				return;
			}
			
			engine.LogVerbose("Extract default install path...");
			ExtractDefaultInstallPath(engine);
		}

		/// <summary>
		/// Путь установки, установленный через аргумент командной строки
		/// </summary>
		private static string CommandLinePath
		{
			get => Instance._defaultCmdLinePathText;
			set => Instance._defaultCmdLinePathText = value;
		}

		/// <summary>
		/// Получить путь установки сервиса.
		/// </summary>
		private string GetPath()
		{
			// A command-line path always takes priority over the settings path, which in turn
			// overrides the ProgramFilesX86 default.
			if (_defaultCmdLinePathText.IsNotNullOrWhiteSpace())
			{
				return _defaultCmdLinePathText;
			}
			return _defaultPathText.IsNotNullOrWhiteSpace() ? _defaultPathText : GetDefaultInstallPath();
		}

		/// <summary>
		/// Установить путь установки сервиса.
		/// </summary>
		private void SetPath(string value)
		{
			_defaultPathText = value;
		}
	}
}
