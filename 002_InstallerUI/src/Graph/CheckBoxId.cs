/*
 * Two static strings shared program-wide; instances of the struct carry no data.
 */
namespace InstallerUI.src.Graph
{
    public struct CheckBoxId
    {
        public static string checkBoxId;
        public static string dependCheckBoxId;
    }
}
