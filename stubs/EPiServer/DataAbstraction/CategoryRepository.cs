/*
 * Stands in for the host's API: EPiServer.DataAbstraction categories and projects (changesets),
 * kept in memory. ProjectRepository raises its static item events when items are saved or deleted.
 */
using EPiServer.Core;

namespace EPiServer.DataAbstraction;

public class Category
{
    public int ID { get; set; }
    public string Name { get; set; } = string.Empty;
}

public class CategoryRepository
{
    private readonly Dictionary<int, Category> _categories = [];

    public virtual Category? Get(int id) => _categories.GetValueOrDefault(id);

    public virtual void Save(Category category) => _categories[category.ID] = category;
}

public class Project
{
    public int ID { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Alias { get; set; }
}

public class ProjectItem
{
    public int ID { get; set; }
    public int ProjectID { get; set; }
    public ContentReference ContentLink { get; set; } = ContentReference.EmptyReference;
}

public class ProjectItemsEventArgs(IEnumerable<ProjectItem> projectItems) : EventArgs
{
    public IEnumerable<ProjectItem> ProjectItems { get; } = projectItems;
}

public class ProjectRepository
{
    private readonly Dictionary<int, Project> _projects = [];
    private readonly List<ProjectItem> _items = [];

    public static event EventHandler<ProjectItemsEventArgs>? ProjectItemsSaved;
    public static event EventHandler<ProjectItemsEventArgs>? ProjectItemsDeleted;

    public virtual Project? Get(int id) => _projects.GetValueOrDefault(id);

    /// <summary>The items that put any of the given content versions in a project.</summary>
    public virtual IEnumerable<ProjectItem> GetItems(IEnumerable<ContentReference> contentLinks)
    {
        var links = contentLinks.ToHashSet();
        lock (_items) return _items.Where(i => links.Contains(i.ContentLink)).ToList();
    }

    public virtual void Save(Project project) => _projects[project.ID] = project;

    public virtual void SaveItems(IEnumerable<ProjectItem> items)
    {
        var saved = items.ToList();
        lock (_items) _items.AddRange(saved);
        ProjectItemsSaved?.Invoke(this, new ProjectItemsEventArgs(saved));
    }

    public virtual void DeleteItems(IEnumerable<ProjectItem> items)
    {
        var deleted = items.ToList();
        lock (_items) _items.RemoveAll(deleted.Contains);
        ProjectItemsDeleted?.Invoke(this, new ProjectItemsEventArgs(deleted));
    }
}
