namespace InstallerUI.src.InstallerTools
{
    /// <summary>Размеры некоторых объектов</summary>
    public static class Sizes
    {
        /// <summary>Ширина сплеша</summary>
        public const uint SplashWidth = 500;

        /// <summary>Высота сплеша</summary>
        public const uint SplashHeight = 350;

        /// <summary>Ширина окна редакта конфигурации инсталлятора</summary>
        public const uint InstallWidth = 800;

        /// <summary>Высота окна редакта конфигурации инсталлятора</summary>
        public const uint InstallHeight = 600;
    }
}
