/*
 * Exposes a local item's shell object, names, path and attribute flags. ShellItem and
 * SearchShellItem are typed object, so callers must cast them, and UpdateShellItem is the only
 * method.
 */
namespace CloudStorageService
{
    public interface ILocalItem
    {
        object ShellItem { get; }

        string SortName { get; }

        string PhysicalPath { get; }

        string InfoTip { get; }

        bool IsHidden { get; }

        bool IsSystem { get; }

        string EnterpriseId { get; }

        bool IsShellItemInRemovableDevices { get; }

        bool IsShellItemCanBeDelete { get; }

        bool IsShellItemCanRename { get; }

        object SearchShellItem { get; }

        void UpdateShellItem();
    }
}
