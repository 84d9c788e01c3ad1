/*
 * Graph node type that, on construction, shows the compatibility image, looked up by alias in the
 * absolute image map.
 */
namespace InstallerUI.Graph
{
    using ConfigActions;
    using ViewModel.Tree;

    public sealed class CompatNode : BaseGenericGraphNodeViewModel<CompatNode>
    {
        internal CompatNode()
        {
            ImageIsVisible = true;
            ImagePath = InstallerResources.Img.ImageMap.Absolute[InstallerResources.Img.ImageAliases.Compat];
        }
    }
}
