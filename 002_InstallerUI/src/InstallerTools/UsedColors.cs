namespace InstallerUI.src.InstallerTools
{
    /// <summary>Цвета, которые будут использоваться в редакторе конфигурации</summary>
    public static class UsedColors
    {
        /// <summary>Белый цвет</summary>
        public const string White = "#FFFFFF";

        /// <summary>Черный цвет</summary>
        public const string Black = "#000000";

        /// <summary>Серый цвет</summary>
        public const string Gray = "#999999";

        /// <summary>Красный цвет</summary>
        public const string Red = "#CC0000";

        /// <summary>Зеленый цвет</summary>
        public const string Green = "#009900";
    }
}
