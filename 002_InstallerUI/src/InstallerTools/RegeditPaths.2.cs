namespace InstallerUI.src.InstallerTools
{
    /// <summary>Пути в реестре</summary>
    public static class RegeditPaths
    {
        /// <summary>Коренная папка программного обеспечения</summary>
        public const string SoftwarePath = @"SOFTWARE";
        /// <summary>Путь к информации о компонентах</summary>
        public const string FandCPath = SoftwarePath + @"\Lantevan\FeaturesAndComponents";
        /// <summary>Путь к ключу удаления программы</summary>
        public const string WindowsUninstallPath = SoftwarePath + @"\Microsoft\Windows\CurrentVersion\Uninstall\";
        /// <summary>Формат пути к установленному компоненту</summary>
        public const string WindowsUninstallPathFormat = WindowsUninstallPath + @"{0}";
        /// <summary>Путь к записям об установленных пакетах</summary>
        public const string RedistsPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products\";
        /// <summary>Коренная папка служб</summary>
        public const string ServicesPath = @"SYSTEM\CurrentControlSet\Services\";

        /// <summary>Базовый путь к записям о внешних ссылках на распакованные пакеты</summary>
        public const string LantevanExternalLinksPath = @"SOFTWARE\Lantevan\Setup\ExternalLinks\";
        /// <summary>Базовый путь к записям о распакованных пакетах продуктов</summary>
        public const string LantevanProductsPath = @"SOFTWARE\Lantevan\Setup\Products\";
        /// <summary>Путь к записи с информацией о распакованных пакетах</summary>
        public const string LantevanProductsUbPath = @"SOFTWARE\Lantevan\Setup\Products\UnifiedBootstrapper\";
        /// <summary>Ключ для запуска из RunOnce после перезагрузки</summary>
        public const string RunOncePath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce";

        /// <summary>Путь к записи о клиенте</summary>
        public const string ClientKey = @"SOFTWARE\LanteVan\Setup\Products\SelreZa-Client";

        /// <summary>Путь к записи о координаторе</summary>
        public const string CoordinatorKey = @"SOFTWARE\LanteVan\Setup\Products\SelreZa-Coordinator";

        /// <summary>Путь к разделу реестра о свойствах продукта.</summary>
        public const string VeldetoSharedSec = @"SOFTWARE\Lantevan\VELDETOSharedSec";

        /// <summary>Запись о программе распаковки</summary>
        public const string DstUnpackingProgram = @"DstUnpackingProgram";

        /// <summary>Маска поиска распакованных пакетов</summary>
        public const string LantevanExternalLinksPathMask = @"lantevan-";


        /// <summary>Запись с перечнем папок, установленных пакетов</summary>
        public const string LantevanProductsUbPathSetOfPackagesKey = @"SetOfPackages";

        /// <summary>Запись с версиями установленных пакетов</summary>
        public const string LantevanProductsUbPathSetOfPackagesGuidsKey = @"SetOfPackagesGUIDs";

        /// <summary>Запись с версиями пакетов, которые будут установлены</summary>
        public const string LantevanProductsUbPathTemporarySetOfPackagesGuidsKey = @"TempSetOfPackagesGUIDs";


        /// <summary>Запись с версией устанавливаемых продуктов</summary>
        public const string LantevanProductsUbPathProductVersion = @"ProductVersion";

        /// <summary>Запись с путем папок распакованных пакетов</summary>
        public const string LantevanProductsUbPathDistributivePath = @"DistributivePath";
    }
}
