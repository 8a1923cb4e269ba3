using TelreRex.Enterprise.Domain.UsersConfig;

namespace AdStorage.Tools;

public static class TreeHelpers
{
    /// <summary>
    /// Строит лес из плоского списка: корни — элементы, чей родитель <paramref name="rootId"/>
    /// </summary>
    public static IEnumerable<TreeItem<T>> GenerateTree<T, TKey>(IEnumerable<T> items, Func<T, TKey> getId, Func<T, TKey> getParentId,
        TKey rootId)
    {
        var children = items.ToLookup(getParentId);
        IEnumerable<TreeItem<T>> Children(TKey parentId) =>
            children[parentId].Select(item => new TreeItem<T>(item, Children(getId(item)).ToList())).ToList();
        return Children(rootId);
    }
}
