using System;
using System.Globalization;
using System.IO;
using InstallerAPI.Common;
using InstallerAPI.Extensions;
using InstallerAPI.MefImpl;
using InstallerUI.Properties;
using Environment = System.Environment;

namespace InstallerUI.InstallerTools
{
	/// <summary>
	/// Класс определяющий локализованный текст текста.
	/// </summary>
	public sealed class Defines
	{
		/// <summary>
		/// Определяет условные размеры стоимости установки.
		/// </summary>
		public static string[] SizeSuffixes { get; } = new[]
		{
			Resources.SizeSuffixes_byte,
			Resources.SizeSuffixes_kb,
			Resources.SizeSuffixes_mb,
			Resources.SizeSuffixes_gb,
			Resources.SizeSuffixes_tb
		};

		/// <summary>
		/// Инициализация экземпляра класса.
		/// </summary>
		internal static void Init(IEngineWrapper engine, string culture = null)
		{
			// Runs on whichever instance is current: the last constructed Defines, or the lazily
			// created MEF-backed one.
			Instance.Initialize(engine, culture);
		}

		/// <summary>
		/// Получить перевод строки в соответствии с текущей культурой.
		/// </summary>
		/// <param name="parameter">Текст для перевода</param>
		/// <returns>Переведенная строка.</returns>
		public static string GetLocalizedString(string parameter)
		{
			return Instance.GetText(parameter);
		}

		/// <summary>
		/// Конструктор.
		/// </summary>
		public Defines(ILocalizedResourcesStorage storage)
		{
			ResourceStorage = storage;
			// Every new instance replaces the static one used by GetLocalizedString, so the last
			// constructed Defines wins.
			CurrentInstance = this;
		}

		/// <summary>
		/// Инициализация экземпляра класса.
		/// </summary>
		public void Initialize(IEngineWrapper engine, string culture = null)
		{
			if (string.IsNullOrWhiteSpace(culture))
			{
				// An explicit culture argument takes precedence over the engine's Lang variable,
				// but MUISUPPORT below overrides both.
				culture = engine["Lang"];
			}
			
			engine.LogVerbose($@"Initialize of ResourceStorage is starting with [{culture}].");
			var muiSupport = engine.Contains("MUISUPPORT") ? engine["MUISUPPORT"] : null;
			if (muiSupport.IsNotNullOrWhiteSpace())
			{
				switch (muiSupport)
				{
					case "OperationSystemDisplaySettings":
						culture = CultureInfo.CurrentUICulture.ThreeLetterWindowsLanguageName;
						break;
					case "OperationSystemInstalledSettings":
						culture = CultureInfo.InstalledUICulture.ThreeLetterWindowsLanguageName;
						break;
					case "OperationSystemRegionalSettings":
					// Any unknown MUISUPPORT value falls back to the regional settings culture.
					default:
						culture = CultureInfo.CurrentCulture.ThreeLetterWindowsLanguageName;
						break;
				}
				engine.LogVerbose(@"MUI_SUPPORT is detected.");
			}
			
			engine.LogVerbose($"Initialize resource storage with culture [{culture}]");
			// Resources must be loaded before FillSizeSuffixes reads them, and both
			// precede the install path extraction.
			ResourceStorage.LoadCultureResources(culture);
			FillSizeSuffixes();
			DefaultInstallPath.ExtractDefaultInstallPath(engine);
		}

		/// <summary>
		/// Получить перевод строки в соответствии с текущей культурой.
		/// </summary>
		/// <param name="parameter">Текст для перевода.</param>
		/// <returns>Переведенная строка.</returns>
		public string GetText(string parameter)
		{
			return ResourceStorage[parameter];
		}

		/// <summary>
		/// Свойство, возвращающее путь к файлам, определяющим перезагрузку системы.
		/// </summary>
		internal static string RebootFilesPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LanteVan.Admin", "InstallerData", "RebootRequired");

		/// <summary>
		/// Хранилище ресурсов.
		/// </summary>
		private ILocalizedResourcesStorage ResourceStorage { get; }

		/// <summary>
		/// Заполнить суффиксы размеров текстами текущей культуры.
		/// </summary>
		private void FillSizeSuffixes()
		{
			// The array is shared and mutable; order must stay byte, kb, mb, gb, tb because the
			// index is the power of 1024.
			SizeSuffixes[0] = ResourceStorage["SizeSuffixes_byte"];
			SizeSuffixes[1] = ResourceStorage["SizeSuffixes_kb"];
			SizeSuffixes[2] = ResourceStorage["SizeSuffixes_mb"];
			SizeSuffixes[3] = ResourceStorage["SizeSuffixes_gb"];
			SizeSuffixes[4] = ResourceStorage["SizeSuffixes_tb"];
		}
		
		/// <summary>
		/// Получение экземпляра класса локализации через MEF.
		/// </summary>
		private static Defines CurrentInstance { get; set; }
		
		/// <summary>
		/// Фабрика экземпляров класса локализации через MEF.
		/// </summary>
		private static readonly Lazy<ILocalizedResourcesStorage> LocalizedResourcesDefaultStorageFactory = new Lazy<ILocalizedResourcesStorage>(() =>
		{
			// If MEF cannot supply a storage the factory yields null, and any later text lookup on
			// a default instance will fail.
			if (!Mef.TryImportValue(out ILocalizedResourcesStorage defaultResourcesStorage, Mef.GetService<IEngineWrapper>()))
			{
				return null;
			}
			return defaultResourcesStorage;
		});
		
		/// <summary>
		/// Фабрика экземпляров класса локализации.
		/// </summary>
		private static readonly Lazy<Defines> DefaultInstanceFactory = new Lazy<Defines>(() => new Defines(LocalizedResourcesDefaultStorageFactory.Value));
		
		/// <summary>
		/// Получение экземпляра класса локализации
		/// </summary>
		private static Defines Instance => CurrentInstance ?? DefaultInstanceFactory.Value;
	}
}
