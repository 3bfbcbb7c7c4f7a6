/*
 * Stands in for the host's API: EPiServer.DataAbstraction categories and projects (changesets),
 * kept in memory. Saving or deleting project items raises ProjectItemsSaved or ProjectItemsDeleted
 * with those items.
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
    public int ProjectID { get; set; }
    public ContentReference ContentLink { get; set; } = ContentReference.EmptyReference;
}

public class ProjectItemsEventArgs(IEnumerable<ProjectItem> projectItems) : EventArgs
{
    public IEnumerable<ProjectItem> ProjectItems { get; } = projectItems;
}

public class ProjectRepository
{
    private readonly List<Project> _projects = [];
    private readonly List<ProjectItem> _items = [];

    public static event EventHandler<ProjectItemsEventArgs>? ProjectItemsSaved;
    public static event EventHandler<ProjectItemsEventArgs>? ProjectItemsDeleted;

    public virtual Project? Get(int id)
    {
        lock (_projects) return _projects.FirstOrDefault(p => p.ID == id);
    }

    /// <summary>The items that put any of the given content versions in a project.</summary>
    public virtual IEnumerable<ProjectItem> GetItems(IEnumerable<ContentReference> contentLinks)
    {
        lock (_projects) return _items.Where(i => contentLinks.Contains(i.ContentLink)).ToList();
    }

    /// <summary>Adds a project, giving it the next id.</summary>
    public virtual void Save(Project project)
    {
        lock (_projects)
        {
            project.ID = _projects.Select(p => p.ID).DefaultIfEmpty().Max() + 1;
            _projects.Add(project);
        }
    }

    public virtual void SaveItems(IEnumerable<ProjectItem> items)
    {
        var saved = items.ToList();
        lock (_projects) _items.AddRange(saved);
        ProjectItemsSaved?.Invoke(this, new ProjectItemsEventArgs(saved));
    }

    /// <summary>Removes the items of the project that hold the given content versions.</summary>
    public virtual void DeleteItems(int projectId, IEnumerable<ContentReference> contentLinks)
    {
        List<ProjectItem> deleted;
        lock (_projects)
        {
            deleted = _items.Where(i => i.ProjectID == projectId && contentLinks.Contains(i.ContentLink)).ToList();
            _items.RemoveAll(deleted.Contains);
        }

        ProjectItemsDeleted?.Invoke(this, new ProjectItemsEventArgs(deleted));
    }
}
