/*
 * Install path choices; ChosenPath names are matched case-insensitively against configuration "On"
 * lists.
 */
namespace InstallerUI.src.InstallerTools
{
    public enum ChosenPath { Install, Remove, Repair, Upgrade, Edit }
    public enum InitialPath { Install, Upgrade, Edit}
}
