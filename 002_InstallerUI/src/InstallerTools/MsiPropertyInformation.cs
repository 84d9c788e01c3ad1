namespace InstallerUI.InstallerTools
{
	/// <summary>
	/// Класс содержит все заранее известные нам свойства msi с значениями по умолчанию
	/// Эти свойства можно будет менять из основного билд скрипта при запуске установки.
	/// </summary>
	public sealed class MsiPropertyInformation
	{
		/// <summary>
		/// Директория куда будет установлен ПО
		/// </summary>
		public string InstallLocation = string.Empty;

		/// <summary>
		/// Включён ли основной ПАК
		/// </summary>
		public string MainlineInstallationMode = string.Empty;

		/// <summary>
		/// Удалять ли пользовательские данные после удаления основного ПАК
		/// </summary>
		public string DeleteUdata = string.Empty;

		/// <summary>
		/// Будет ли создан ярлык главного окна на рабочем столе
		/// </summary>
		public string CreateShortCut = string.Empty;
	}
}
