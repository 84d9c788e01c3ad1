using InstallerAPI.Common;
using InstallerAPI.Enumeration;

namespace InstallerUI.InstallerTools
{
	public class BootstrapperFinalData
	{
		public IEngineWrapper engine;        // сам движок
		public ChosenPath chosenPath;        // первоначальный путь, который видит человек
		public string requestedPackages;     // список запрошенных и одновременно установленных пакетов, для отчёта о выполнени онтагджй
		public string requestedPackagesGuids;// список Guid'ов пакетов запрошенных и одновременно установленных пакетов, для отчёта о выполнени онтагджй
		public string distributiveProductCode;// ProductCode устанавлеваемого дистрибутива
		public ICommandLine cmdLine;        // ссылка на командную строку
	}
}
