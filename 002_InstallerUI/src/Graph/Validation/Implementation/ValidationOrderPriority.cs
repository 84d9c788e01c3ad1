/*
 * Byte-backed priorities from 5 to 240 with gaps between them; being byte, they cast directly to
 * OrderPriority.
 */
namespace InstallerUI.Graph.Validation.Implementation
{
// ReSharper disable UnusedMember.Global
    internal enum ValidationOrderPriority : byte
    {
        HintUpdates = 5,
        EmptyFeatures = 10,
        FreeSpaceAvailable = 20,
        FeaturesDependencies = 120,
        WindowsRestrictions = 140,
        IncompatibleFeature = 150,
        DisAllowAdvertiseFeatures = 240
    }
}
