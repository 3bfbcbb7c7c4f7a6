/*
 * Stands in for the host's API: EPiServer.DataAbstraction categories and projects (changesets),
 * kept in memory; the stand-in has no projects.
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

/// <summary>The stand-in has no projects: nothing creates them, so no items are saved or deleted.</summary>
public class ProjectRepository
{
    public static event EventHandler<ProjectItemsEventArgs>? ProjectItemsSaved { add { } remove { } }
    public static event EventHandler<ProjectItemsEventArgs>? ProjectItemsDeleted { add { } remove { } }

    public virtual Project? Get(int id) => null;

    /// <summary>The items that put any of the given content versions in a project.</summary>
    public virtual IEnumerable<ProjectItem> GetItems(IEnumerable<ContentReference> contentLinks) => [];
}
