namespace Dalnonix.Graph.Cms.ContentTypes.Models;

/// <summary>
/// Represents a key for defining an abstract schema, including both the type name and its corresponding interface name.
/// </summary>
/// <param name="typeName">The name of the type used for identifying the schema.</param>
internal record AbstractSchemaKey
{
    public AbstractSchemaKey(string typeName)
    {
        TypeName = typeName;
        // Prefix 'I' to the type name to conform to interface naming convention.
        // Handle names starting with an underscore.
        InterfaceName = typeName[0] == '_' ? "_I" + typeName[1..] : $"I{typeName}";
    }

    // The name of the class type, which will be used to identify the schema definition.
    public string TypeName { get; }

    // The name of the interface, which models derive from and use to define the schema.
    // The InterfaceName is derived by prefixing 'I' to the typeName.
    public string InterfaceName { get; }
};
