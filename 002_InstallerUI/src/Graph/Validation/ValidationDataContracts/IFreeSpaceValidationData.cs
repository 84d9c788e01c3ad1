/*
 * Free-space validation data: install path, chosen path, the setup sizes, the available free
 * space, their difference and a bool verdict.
 */
using InstallerAPI.Enumeration;

namespace InstallerUI.Graph.Validation.ValidationDataContracts
{
    // ReSharper disable once UnusedMemberInSuper.Global
    public interface IFreeSpaceValidationData : IValidationData
    {
        string InstallPath { get; }

        ChosenPath InstallChosenPath { get; }

        /// <summary>
        /// Sizes and space are long, so large values fit without overflow.
        /// </summary>
        long FeaturesSetupSize { get; }

        /// <summary>
        /// FeaturesSetupSize + distributionFilesSize.
        /// </summary>
        long TotalSetupSize { get; }

        long FreeSpace { get; }

        long FreeSpaceDifference { get; }

        bool IsEnoughFreeSpace { get; }
    }
}
