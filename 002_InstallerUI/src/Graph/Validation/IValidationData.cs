using System.Collections;

namespace InstallerUI.Graph.Validation
{
    /// <summary>
    /// Nodes is a non-generic IEnumerable, so readers must cast each item.
    /// </summary>
    public interface IValidationData
    {
        /// <summary>
        /// Дерево компонентов
        /// </summary>
        IEnumerable Nodes { get; }

        /// <summary>
        /// Показывает, что валидация может возникать при каждом способе передвижения по узлу.
        /// </summary>
        bool RepeatableValidation { get; }
    }
}
