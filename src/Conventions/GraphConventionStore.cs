/*
 * Turns computed-field registrations from convention options into validated, compiled field
 * definitions and serves them per content type for indexing. The constructor parses every
 * registered expression right away: it checks the method shape, parameters and return type, and it
 * compiles an evaluator delegate. Checks that need the content type repository and the nullability
 * setting wait until the Conventions property is first read, which runs BuildConventions and keeps
 * its three results in _built. BuildConventions attaches list metadata and a graph property to
 * each field and registers one component per POCO return type, with compiled property getters.
 * GetFieldConventions merges per-type results along the class hierarchy and content contracts,
 * caching by model type, while the component methods read the shared list and lookup.
 */
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.DataAnnotations;
using Microsoft.Extensions.Options;
using Dalnonix.Graph.Cms.Configuration;
using Dalnonix.Graph.Cms.ContentTypes.Models;
using static Dalnonix.Graph.Cms.ContentTypes.Models.PropertyTypes;
using Dalnonix.Graph.Cms.Content.Mapping;

namespace Dalnonix.Graph.Cms.Conventions;

/// <summary>
/// Caches per-type field conventions, the full set of convention components schema, and a
/// lookup of per-component property accessors keyed by the convention CLR type name. Built
/// once on first access because the schema is global.
/// </summary>
internal sealed class GraphConventionStore
{
    /// <summary>
    /// Memoizes the assignability scan per CLR type, so repeated checks don't walk every excluded
    /// type again; it is only filled when at least one type is excluded.
    /// </summary>
    private readonly ConcurrentDictionary<Type, bool> _exclusionCache = new();
    /// <summary>
    /// Merged conventions per content model type. A null result is stored too, so model types
    /// without computed fields are not rescanned on later calls.
    /// </summary>
    private readonly ConcurrentDictionary<Type, FieldConventions> _conventionsCache = new();
    private readonly IContentTypeRepository _contentTypeRepository;
    private readonly IOptions<GraphCmsOptions> _graphCmsOptions;
    /// <summary>
    /// Matched by assignability, so excluding a base class or interface also excludes every type
    /// deriving from or implementing it.
    /// </summary>
    private readonly HashSet<Type> _excludedTypes;
    /// <summary>
    /// Filled in the constructor, so expression-shape and signature errors surface when the store
    /// is created, before any schema build.
    /// </summary>
    private readonly Dictionary<Type, List<ComputedFieldDefinition>> _parsedFields;
    /// <summary>
    /// All three slots stay null until Conventions is first read and are then set together, which
    /// is why the switch there tests for (null, null, null).
    /// </summary>
    private (
        Dictionary<Type, FieldConventions>? PerType,
        IReadOnlyList<GraphComponentDefinition>? Components,
        Dictionary<string, ConventionComponentMapping>? Lookup) _built;
    private readonly object _buildLock = new();

    public GraphConventionStore(
        IContentTypeRepository contentTypeRepository,
        IOptions<GraphConventionOptions> conventionOptions,
        IOptions<GraphCmsOptions> graphCmsOptions)
    {
        _contentTypeRepository = contentTypeRepository;
        _graphCmsOptions = graphCmsOptions;
        // Copied into a set, so repeated entries in the option collapse to one.
        _excludedTypes = [.. conventionOptions.Value.ExcludedContentTypes];
        // Throws GraphConventionException from the constructor on the first malformed
        // registration.
        _parsedFields = ParseRegistrations(conventionOptions.Value);
    }

    /// <summary>
    /// Eagerly builds all conventions. Called during index initialization to fail fast on
    /// configuration errors instead of at first query time.
    /// </summary>
    internal void Initialize() => _ = Conventions;

    /// <summary>
    /// Builds on first read and stores the result through the assignment in the first arm, so later
    /// reads take the discard arm. If BuildConventions throws, _built stays null and the next read
    /// retries the whole build.
    /// </summary>
    private (
        Dictionary<Type, FieldConventions> PerType,
        IReadOnlyList<GraphComponentDefinition> Components,
        Dictionary<string, ConventionComponentMapping> Lookup) Conventions
    {
        get
        {
            lock (_buildLock)
            {
                return _built switch
                {
                    (null, null, null) =>
                        _built = BuildConventions(_graphCmsOptions.Value.EnableNullability, _contentTypeRepository),
                    _ => _built
                };
            }
        }
    }

    /// <summary>
    /// Returns true when clrType is, derives from or implements any excluded type; with Base
    /// excluded, Derived : Base gives true and that answer is cached for Derived.
    /// </summary>
    public bool ShouldExcludeContentType(Type clrType)
    {
        // Skips the cache entirely when nothing is excluded.
        if (_excludedTypes.Count == 0) return false;

        // The static lambda gets the excluded set as state, so no closure is captured.
        return _exclusionCache.GetOrAdd(clrType, static (type, excludedTypes) =>
            excludedTypes.Any(excluded => excluded.IsAssignableFrom(type)), _excludedTypes);
    }

    /// <summary>
    /// Returns convention fields for the given content type.
    /// </summary>
    public FieldConventions? GetFieldConventions(ContentType contentType)
    {
        // A content type without a CLR model has nothing to match against the registrations, which
        // are keyed by CLR type.
        if (contentType.ModelType is null) return null;

        // The factory is static and takes its inputs through the tuple; reading
        // Conventions.PerType for that tuple triggers the one-time build before the factory can
        // run.
        return _conventionsCache.GetOrAdd(contentType.ModelType, static (type, tuple) =>
        {
            var (contentType, perType, repo) = tuple;
            // Stays null until something matches, so types with no conventions return null without
            // allocating a list.
            List<FieldConventions>? matched = null;

            // Check own class hierarchy
            for (var current = type; current is not null; current = current.BaseType)
            {
                // Collected from the model type upward, so index 0 is the most derived class and
                // base classes follow. Interfaces are not on the BaseType chain and are only
                // reached through the contracts below.
                if (perType.TryGetValue(current, out var conventions))
                    (matched ??= []).Add(conventions);
            }

            // Check content type contracts (interfaces)
            foreach (var contract in contentType.Contracts)
            {
                // Each contract is loaded from the repository on the first call for a model type;
                // after that the merged result comes from the cache.
                var contractContentType = repo.Load(contract.GUID);
                // Contracts without a CLR model type are skipped, and so are those whose Source is
                // globalcontract, compared ignoring case.
                if (contractContentType.ModelType is not null
                    && !string.Equals(contractContentType.Source, "globalcontract", StringComparison.OrdinalIgnoreCase)
                    && perType.TryGetValue(contractContentType.ModelType, out var contractConventions))
                    (matched ??= []).Add(contractConventions);
            }

            if (matched is null)
                return null;

            // Single match — no merge needed
            if (matched.Count == 1)
                return matched[0];

            // Merge: walk in reverse so contracts are applied first, then derived classes
            // override by field name (immediate parent takes precedence).
            var merged = new Dictionary<string, ComputedFieldDefinition>(StringComparer.OrdinalIgnoreCase);
            // Later writes win, so walking from the last match (the contracts, then the base-most
            // class) down to index 0 leaves the most derived definition for each name. With
            // matched = [Article, Page, IContract] all defining Title, IContract's entry is
            // written first, then Page's, and Article's remains. Names are compared ignoring case,
            // so Title and title collide.
            for (var i = matched.Count - 1; i >= 0; i--)
            {
                foreach (var field in matched[i].ComputedFields)
                    merged[field.FieldName] = field;
            }
            return new FieldConventions(merged.Values.ToList());
        }, (contentType, Conventions.PerType, _contentTypeRepository));
    }

    /// <summary>
    /// Returns all convention components for schema registration.
    /// Initializes conventions if not already done.
    /// </summary>
    public IReadOnlyList<GraphComponentDefinition> GetComponentDefinitions() => Conventions.Components;

    /// <summary>
    /// Returns the accessor mapping for a convention component by its CLR type name, or null
    /// if the name does not match a convention component.
    /// Initializes conventions if not already done.
    /// </summary>
    public ConventionComponentMapping? GetComponentMapping(string? componentTypeName)
    {
        // A null name can't be a key, so it returns before the lookup is touched or built.
        if (componentTypeName is null)
            return null;

        // Keys are the short Name of each POCO type and use the default case-sensitive string
        // comparison.
        Conventions.Lookup.TryGetValue(componentTypeName, out var mapping);
        return mapping;
    }

    /// <summary>
    /// Parses the registered field expressions from options into computed field definitions.
    /// </summary>
    private static Dictionary<Type, List<ComputedFieldDefinition>> ParseRegistrations(
        GraphConventionOptions options)
    {
        // Maps each registered content CLR type to its parsed fields, in registration order.
        var parsed = new Dictionary<Type, List<ComputedFieldDefinition>>();

        foreach (var (type, fieldDefs) in options.ComputedFields)
        {
            // Types with an empty registration list get no entry, so they never reach the checks
            // in BuildConventions.
            if (fieldDefs.Count == 0) continue;
            var fields = new List<ComputedFieldDefinition>(fieldDefs.Count);
            foreach (var def in fieldDefs)
                fields.Add(ParseExpression(def.Body, type, def.IndexingType));
            parsed[type] = fields;
        }

        return parsed;
    }

    /// <summary>
    /// Accepts only a direct call to an instance or extension method and reads everything from its
    /// MethodInfo. Argument expressions written in the lambda are ignored, because the compiled
    /// evaluator supplies its own arguments.
    /// </summary>
    private static ComputedFieldDefinition ParseExpression(Expression body, Type contentType, IndexingType indexingType)
    {
        // EPiServer may wrap expressions in a Convert (unary) node — unwrap it
        if (body is UnaryExpression { NodeType: ExpressionType.Convert } unary)
            body = unary.Operand;

        // Property access, constants and other shapes fail here; p => p.Title, for example,
        // reports MemberAccess in the message.
        if (body is not MethodCallExpression methodCall)
            throw new GraphConventionException(
                $"IncludeField expression must be a method call, " +
                $"but got '{body.NodeType}'. Use p => p.MethodName() syntax.");

        var method = methodCall.Method;
        // The method name becomes the index field name, so two overloads with the same name later
        // fail the duplicate check.
        var fieldName = method.Name;

        if (indexingType == IndexingType.Disabled)
            throw new GraphConventionException(
                $"Computed field '{fieldName}' on type '{contentType.Name}' has {nameof(IndexingType)}.{nameof(IndexingType.Disabled)}, which is not allowed. " +
                $"Remove registration of computed fields with IndexingType.{nameof(IndexingType.Disabled)} or change to an allowed indexing type ({nameof(IndexingType.Default)}, {nameof(IndexingType.Queryable)}, {nameof(IndexingType.Searchable)}).");

        // Extension methods are static and carry the content object as parameter 0, which the loop
        // below skips.
        var isExtension = method.IsDefined(typeof(ExtensionAttribute), false);

        // Validate parameters: reject any that aren't IServiceProvider or CancellationToken
        var parameters = method.GetParameters();
        // Skip the first parameter for extension methods (it's the `this` / content object)
        var startIndex = isExtension ? 1 : 0;
        // These flags tell BuildEvaluator which delegate parameters to add. Any number of
        // parameters of each type passes validation, and all of them receive the same argument.
        var requiresSp = false;
        var hasCt = false;

        for (var i = startIndex; i < parameters.Length; i++)
        {
            if (parameters[i].ParameterType == typeof(IServiceProvider))
            {
                requiresSp = true;
                continue;
            }
            if (parameters[i].ParameterType == typeof(CancellationToken))
            {
                hasCt = true;
                continue;
            }
            throw new GraphConventionException(
                $"Computed field '{fieldName}' on type '{contentType.Name}' has parameter " +
                $"'{parameters[i].Name}' with unsupported type '{parameters[i].ParameterType.Name}'. " +
                $"Only IServiceProvider and CancellationToken parameters are supported.");
        }

        var returnType = method.ReturnType;

        // Reject ValueTask variants with clear guidance
        if (returnType.IsGenericType && returnType.GetGenericTypeDefinition() == typeof(ValueTask<>))
        {
            // Both ValueTask forms are rejected before the Task<T> check so the message can point
            // to the Task equivalent.
            var innerType = returnType.GetGenericArguments()[0];
            throw new GraphConventionException(
                $"Computed field '{fieldName}' on type '{contentType.Name}' returns " +
                $"ValueTask<{innerType.Name}>, which is not supported. " +
                $"Use Task<{innerType.Name}> instead.");
        }
        if (returnType == typeof(ValueTask))
            throw new GraphConventionException(
                $"Computed field '{fieldName}' on type '{contentType.Name}' returns ValueTask, " +
                $"which is not supported. Use Task<T> with a concrete return type instead.");

        if (returnType == typeof(Task))
            throw new GraphConventionException(
                $"Computed field '{fieldName}' on type '{contentType.Name}' returns Task " +
                $"without a result type. Use Task<T> with a concrete return type instead.");

        // Only Task<T> counts as async, and returnType becomes T so the later checks validate the
        // result type; Task<List<string>> becomes List<string>.
        var isAsync = returnType.IsGenericType && returnType.GetGenericTypeDefinition() == typeof(Task<>);
        if (isAsync)
            returnType = returnType.GetGenericArguments()[0];

        // Validate CancellationToken is only used with async (Task<T>) methods
        if (hasCt && !isAsync)
            throw new GraphConventionException(
                $"Computed field '{fieldName}' on type '{contentType.Name}' has a CancellationToken " +
                $"parameter but does not return Task<T>. CancellationToken is only supported on async methods.");

        // Together with the previous check, this means a CancellationToken is present exactly when
        // the method returns Task<T>.
        if (isAsync && !hasCt)
            throw new GraphConventionException(
                $"Computed field '{fieldName}' on type '{contentType.Name}' returns Task<T> " +
                $"but does not accept a CancellationToken parameter. Async computed fields must accept CancellationToken.");

        // Runs before Nullable<T> is unwrapped, because IsNullableType detects value-type
        // nullability from the Nullable<T> itself.
        var isNullable = IsNullableType(returnType, method.ReturnParameter, isAsync);

        // Unwrap Nullable<T> → T
        if (returnType.IsGenericType && returnType.GetGenericTypeDefinition() == typeof(Nullable<>))
            returnType = Nullable.GetUnderlyingType(returnType)!;

        // The evaluator is compiled once per registration, so evaluating a field at indexing time
        // uses no reflection.
        var evaluator = BuildEvaluator(method, isExtension, requiresSp, hasCt, isAsync);

        // List metadata and the graph property are set later by BuildConventions, after the schema
        // checks.
        return new ComputedFieldDefinition
        {
            FieldName = fieldName,
            ReturnType = returnType,
            IsAsync = isAsync,
            RequiresServiceProvider = requiresSp,
            IsNullable = isNullable,
            IndexingType = indexingType,
            Evaluator = evaluator
        };
    }

    /// <summary>
    /// Builds a delegate that invokes the compiled method with the correct arguments.
    /// For sync methods: <c>(sp, content) => object</c> or <c>(content) => object</c>.
    /// For async methods: same signature but wraps the Task in a helper.
    /// </summary>
    private static Delegate BuildEvaluator(MethodInfo method, bool isExtension, bool requiresSp, bool hasCt, bool isAsync)
    {
        // The delegate's parameters are ordered sp (only if required), content, then ct (only if
        // present), and callers must match that shape. A method taking both gives
        // Func<IServiceProvider, object, CancellationToken, Task<object?>>.
        var parameters = new List<ParameterExpression>();

        // (IServiceProvider sp, object content, CancellationToken ct)
        ParameterExpression? spParam = null;
        if (requiresSp)
        {
            spParam = Expression.Parameter(typeof(IServiceProvider), "sp");
            parameters.Add(spParam);
        }
        var contentParam = Expression.Parameter(typeof(object), "content");
        parameters.Add(contentParam);

        ParameterExpression? ctParam = null;
        if (hasCt)
        {
            ctParam = Expression.Parameter(typeof(CancellationToken), "ct");
            parameters.Add(ctParam);
        }

        // Content type is always the first parameter (also the `this` parameter for extension methods)
        var contentType = isExtension
            ? method.GetParameters()[0].ParameterType
            : method.DeclaringType!;
        // The object argument is cast to the declared content type; passing a content instance of
        // another type makes the compiled delegate throw InvalidCastException.
        var typedContent = Expression.Convert(contentParam, contentType);

        // Build the method call arguments
        var arguments = new List<Expression>();
        // Arguments follow the method's own parameter order. Validation already limited the other
        // parameters to IServiceProvider and CancellationToken, so each one has a matching
        // delegate parameter.
        var methodParams = method.GetParameters();
        for (var i = 0; i < methodParams.Length; i++)
        {
            if (i == 0 && isExtension)
                // In an extension call the first argument is the `this` content
                arguments.Add(typedContent);
            else if (methodParams[i].ParameterType == typeof(IServiceProvider))
                arguments.Add(spParam!);
            else if (methodParams[i].ParameterType == typeof(CancellationToken))
                arguments.Add(ctParam!);
        }

        // Static methods, including extensions, are called without a target; instance methods are
        // invoked on the cast content.
        var call = method.IsStatic
            ? Expression.Call(method, arguments)
            : Expression.Call(typedContent, method, arguments);

        // The conversion to object boxes value-type results, so every sync evaluator returns
        // object.
        if (!isAsync)
        {
            // Sync: (sp, content) => (object)content.Method(sp)
            var boxed = Expression.Convert(call, typeof(object));
            return Expression.Lambda(boxed, parameters).Compile();
        }

        // Async: return a delegate that awaits the Task and boxes the result
        var resultType = method.ReturnType.GetGenericArguments()[0];

        // AwaitAndBox is closed over T when the delegate is built, so the call is strongly typed.
        // The delegate then returns Task<object?>, and callers can await every async field the
        // same way.
        var awaitMethod = typeof(GraphConventionStore)
            .GetMethod(nameof(AwaitAndBox), BindingFlags.Static | BindingFlags.NonPublic)!
            .MakeGenericMethod(resultType);

        var invocation = Expression.Call(awaitMethod, call);

        return Expression.Lambda(invocation, parameters).Compile();
    }

    /// <summary>
    /// Awaits a typed Task and returns the result boxed as object.
    /// </summary>
    private static async Task<object?> AwaitAndBox<TResult>(Task<TResult> task)
        => await task;

    /// <summary>
    /// Determines whether the return type is nullable. For value types, checks for Nullable&lt;T&gt;.
    /// For reference types, uses NullabilityInfoContext to read the metadata compiler's nullability
    /// annotations (which correctly resolves generic constraints like Task&lt;string?&gt;).
    /// For async methods, unwraps the Task&lt;T&gt; nullability.
    /// </summary>
    private static bool IsNullableType(Type type, ParameterInfo returnParameter, bool isAsync)
    {
        // For async methods type is already T, so Task<int?> is checked as int?; a value type is
        // nullable only when it is Nullable<T>.
        if (type.IsValueType)
            // Nullable<T> is the only nullable value type
            return Nullable.GetUnderlyingType(type) is not null;

        // Use NullabilityInfoContext — it reads the compiler-generated nullability attributes
        // from both the Task<T> declaration and the method's T annotation, resolving them correctly.
        var ctx = new NullabilityInfoContext();
        // For a method returning Task<string?>, the info describes Task, and its first generic
        // argument carries the string? state.
        var nullabilityInfo = ctx.Create(returnParameter);

        // For async methods, unwrap Task<T> to get T's nullability
        if (isAsync && nullabilityInfo.GenericTypeArguments.Length > 0)
            nullabilityInfo = nullabilityInfo.GenericTypeArguments[0];

        // Unknown state, as in code compiled without nullable annotations, counts as nullable.
        return nullabilityInfo.ReadState != NullabilityState.NotNull;
    }

    /// <summary>
    /// Builds all convention components from compiled lambdas.
    /// </summary>
    private (
        Dictionary<Type, FieldConventions> PerType,
        IReadOnlyList<GraphComponentDefinition> Components,
        Dictionary<string, ConventionComponentMapping> Lookup) BuildConventions(
        bool enableNullability,
        IContentTypeRepository contentTypeRepository)
    {
        // Runs once through the Conventions property and throws on the first invalid field, so no
        // partial result is stored.
        var perType = new Dictionary<Type, FieldConventions>();
        // Keyed by POCO CLR type, so each POCO becomes one component however many fields return
        // it.
        var conventionComponents = new Dictionary<Type, (GraphComponentDefinition Component, ConventionComponentMapping Mapping)>();

        // Track seen field names per content type for duplicate validation
        var seenFieldNames = new Dictionary<Type, HashSet<string>>();

        foreach (var (type, fields) in _parsedFields)
        {
            // Registrations on excluded types abort the build instead of being dropped, and this
            // includes subclasses of excluded types.
            if (ShouldExcludeContentType(type))
                throw new GraphConventionException(
                    $"Computed fields defined on excluded type '{type.Name}' are not allowed.");

            // Each type appears only once in _parsedFields, so duplicates are caught within one
            // type. Across a hierarchy, GetFieldConventions lets the derived definition override
            // instead.
            if (!seenFieldNames.TryGetValue(type, out var seenNames))
            {
                seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                seenFieldNames[type] = seenNames;
            }

            // Parse return types
            foreach (var field in fields)
            {
                // For List<string> the element type is string; string itself yields null, so a
                // string is not treated as a list of char.
                var elementType = GetEnumerableElementType(field.ReturnType);
                field.SetListMetadata(elementType is not null, elementType);

                // Loads the content type once per field; a missing content type or a clash with a
                // CMS property name aborts the build.
                ValidateFieldName(field.FieldName, type, contentTypeRepository);

                // Check for duplicate field names on the same content type
                if (!seenNames.Add(field.FieldName))
                    throw new GraphConventionException(
                        $"Duplicate computed field '{field.FieldName}' on type '{type.Name}'.");

                // Validate that the return type (or list element type) is supported.
                ValidateReturnType(field, type.Name, conventionComponents, enableNullability);

                // Runs after ValidateReturnType, so a component fallback in ResolveGraphProperty
                // only names POCO types that are already registered.
                field.SetGraphProperty(ResolveGraphProperty(field, enableNullability));
            }

            perType[type] = new FieldConventions(fields);
        }

        // The list and the lookup come from the same entries, so every component name has a
        // mapping. ToDictionary throws if two POCO types share a short Name.
        var components = conventionComponents.Values.Select(x => x.Component).ToList().AsReadOnly();
        var lookup = conventionComponents.Values.ToDictionary(x => x.Component.Name, x => x.Mapping);

        return (perType, components, lookup);
    }

    private static void ValidateFieldName(string fieldName, Type type, IContentTypeRepository contentTypeRepository)
    {
        // Checked before the repository load, so reserved names fail even when the content type is
        // missing.
        if (fieldName.StartsWith('_'))
            throw new GraphConventionException(
                $"Computed field '{fieldName}' on type '{type.Name}' " +
                $"cannot start with underscore. Names starting with '_' are reserved for system fields.");

        // Loaded by CLR type for every field, not cached per type.
        var contentType = contentTypeRepository.Load(type)
            ?? throw new GraphConventionException(
                $"Content type for CLR type '{type.Name}' not found. Ensure the content type exists and is properly registered.");

        // Check if the field name already exists as a CMS property on the type (case-insensitive)
        foreach (var property in contentType.PropertyDefinitions)
        {
            // Compared ignoring case, so a method named Heading clashes with a CMS property named
            // heading.
            if (property.Name.Equals(fieldName, StringComparison.OrdinalIgnoreCase))
                throw new GraphConventionException(
                    $"Computed field '{fieldName}' on type '{type.Name}' " +
                    $"conflicts with an existing CMS property of the same name.");
        }
    }

    /// <summary>
    /// Checks run in order: rejected CMS types, primitives, lists, then single POCOs. IsPoco also
    /// excludes rejected types, so a list of ContentReference ends at the element-type error.
    /// </summary>
    private static void ValidateReturnType(ComputedFieldDefinition field, string contentTypeName,
        Dictionary<Type, (GraphComponentDefinition Component, ConventionComponentMapping Mapping)> conventionComponents,
        bool enableNullability)
    {
        var returnType = field.ReturnType;

        // Reject content references and complex EPiServer types
        if (IsRejectedType(returnType))
            throw new GraphConventionException(
                $"Computed field '{field.FieldName}' on type '{contentTypeName}' has return type " +
                $"'{returnType.Name}' which is not supported. Supported types: string, int, long, float, double, " +
                $"decimal, bool, DateTime, DateTimeOffset, "+ nameof(XhtmlString)+ ", and collections/POCOs of these.");

        // Also covers XhtmlString, which is a single rich-text value, not a list.
        if (IsSupportedPrimitiveType(returnType))
            return;

        // For list types, validate the element type
        if (field.IsList)
        {
            // ListElementType is set whenever IsList is true, so the null-forgiving use is backed
            // by SetListMetadata.
            if (IsSupportedPrimitiveType(field.ListElementType!))
                return;

            // Allow POCO types in lists, register
            if (IsPoco(field.ListElementType!))
            {
                EnsurePocoRegistered(field.ListElementType!, field.FieldName, contentTypeName, conventionComponents, enableNullability);
                return;
            }

            // Reached by element types such as content types, abstract classes, structs or nested
            // nullable values like int?.
            throw new GraphConventionException(
                $"Computed field '{field.FieldName}' on type '{contentTypeName}' has return type " +
                $"'IEnumerable<{field.ListElementType!.Name}>' with unsupported element type. " +
                $"Supported types: string, int, long, float, double, decimal, bool, DateTime, DateTimeOffset, "+nameof(XhtmlString)+ ", and POCOs of these.");
        }

        // Single POCO type, register UDT component
        if (IsPoco(returnType))
        {
            EnsurePocoRegistered(returnType, field.FieldName, contentTypeName, conventionComponents, enableNullability);
            return;
        }

        // Not a primitive, list, or POCO type
        throw new GraphConventionException(
            $"Computed field '{field.FieldName}' on type '{contentTypeName}' has return type " +
            $"'{returnType.Name}' which is not supported. Supported types: string, int, long, float, double, " +
            $"decimal, bool, DateTime, DateTimeOffset, "+nameof(XhtmlString)+", and collections/POCOs of these.");
    }

    /// <summary>
    /// Any concrete class other than string, XhtmlString and the rejected CMS types qualifies;
    /// structs fail IsClass.
    /// </summary>
    private static bool IsPoco(Type? type) =>
        type is not null
        && type.IsClass
        && !type.IsAbstract
        && type != typeof(string)
        && type != typeof(XhtmlString)
        && !IsRejectedType(type);

    /// <summary>
    /// Builds a component definition and accessors for a POCO type by reflecting its properties,
    /// and registers it for lookup during indexing. Skips if already registered.
    /// </summary>
    private static void EnsurePocoRegistered(Type pocoType, string fieldName, string contentTypeName,
        Dictionary<Type, (GraphComponentDefinition Component, ConventionComponentMapping Mapping)> conventionComponents,
        bool enableNullability)
    {
        // The first field that reaches a POCO type builds its component; later fields reuse it
        // unchanged.
        if (conventionComponents.ContainsKey(pocoType))
            return;

        // Only public instance properties become component properties; fields and static members
        // are ignored.
        var properties = pocoType.GetProperties(BindingFlags.Public | BindingFlags.Instance);
        var graphProperties = new List<GraphPropertyDefinition>();
        var accessors = new List<ConventionComponentPropertyAccessor>();
        var nullCtx = new NullabilityInfoContext();

        foreach (var pi in properties)
        {
            // Write-only and indexed properties are skipped because a getter taking only the
            // object can't be built for them.
            if (!pi.CanRead || pi.GetIndexParameters().Length > 0)
                continue;

            var propType = pi.PropertyType;
            var underlying = Nullable.GetUnderlyingType(propType);
            // int? becomes int for validation. Nested nullability is not stripped, so List<int?>
            // yields element int?, which fails the primitive check.
            var stripped = underlying ?? propType;
            var elementType = GetEnumerableElementType(stripped);

            // Validate supported types (primitives or lists of primitives — no nested POCOs)
            if (elementType is not null)
            {
                if (!IsSupportedPrimitiveType(elementType))
                    throw new GraphConventionException(
                        $"POCO type '{pocoType.Name}' (used by computed field '{fieldName}' " +
                        $"on type '{contentTypeName}') has property '{pi.Name}' with unsupported collection element " +
                        $"type '{elementType.Name}'. POCO properties must be primitives or lists of primitives.");
            }
            else if (!IsSupportedPrimitiveType(stripped))
            {
                throw new GraphConventionException(
                    $"POCO type '{pocoType.Name}' (used by computed field '{fieldName}' " +
                    $"on type '{contentTypeName}') has property '{pi.Name}' with unsupported type " +
                    $"'{stripped.Name}'. POCO properties must be primitives or lists of primitives.");
            }

            // Nullable<T> is nullable and other value types are not; reference types use their
            // annotation, and unannotated ones count as nullable.
            var isNullable = underlying is not null;
            if (!isNullable && !propType.IsValueType)
                isNullable = nullCtx.Create(pi).ReadState != NullabilityState.NotNull;

            // With no attribute, GetValueOrDefault below gives the default value of IndexingType.
            var indexingAttr = pi.GetCustomAttribute<IndexingTypeAttribute>();
            if (indexingAttr?.IndexingType == IndexingType.Disabled)
                throw new GraphConventionException(
                    $"POCO type '{pocoType.Name}' (used by computed field '{fieldName}' " +
                    $"on type '{contentTypeName}') has property '{pi.Name}' with IndexingType.Disabled, which is not allowed. " +
                    $"Computed field properties must be indexable.");

            // With nullability enabled, int Count is required and string? Name is not; with it
            // disabled, nothing is required.
            var required = enableNullability && !isNullable;
            var indexingType = (indexingAttr?.IndexingType).GetValueOrDefault();
            var indexingMode = indexingType.ToGraphIndexingMode();
            var isList = elementType is not null;

            // For lists the element type decides the graph type, with isList set;
            // IEnumerable<DateTime> gives a DateTime list property.
            var prop = TryCreatePrimitiveProperty(elementType ?? stripped, pi.Name, indexingMode, required, isList)
                ?? (isList ? GraphPropertyDefinition.StringList(pi.Name, indexingMode, required)
                    : GraphPropertyDefinition.String(pi.Name, indexingMode, required));
            graphProperties.Add(prop);

            // Pairs the schema property with its key in indexing format, which is stored in the
            // accessor used during indexing.
            var cmsKey = PropertyKeyMapper.MapToIndexingFormat(new PropertySchema(prop), false);
            accessors.Add(new ConventionComponentPropertyAccessor(prop, cmsKey, indexingType, BuildPropertyGetter(pocoType, pi)));
        }

        // Validate reserved type names before registering
        if (ReservedPropertyTypes.Contains(pocoType.Name))
            throw new GraphConventionException(
                $"POCO type '{pocoType.Name}' (used by computed field '{fieldName}' " +
                $"on type '{contentTypeName}') has a name that conflicts with reserved Graph type "+
                $"'{pocoType.Name}'.");

        // The component is named by the POCO's short type name, which also becomes its key in the
        // lookup.
        var component = GraphComponentDefinition.Create(pocoType.Name, graphProperties, null);

        conventionComponents[pocoType] = (component, new ConventionComponentMapping(accessors));
    }

    /// <summary>
    /// Compiles a getter that casts the object to the POCO type, reads the property and boxes the
    /// value, so reading values at indexing time uses no reflection.
    /// </summary>
    private static Func<object, object?> BuildPropertyGetter(Type pocoType, PropertyInfo property)
    {
        var obj = Expression.Parameter(typeof(object), "obj");
        var cast = Expression.Convert(obj, pocoType);
        var access = Expression.Property(cast, property);
        var box = Expression.Convert(access, typeof(object));
        return Expression.Lambda<Func<object, object?>>(box, obj).Compile();
    }

    private static GraphPropertyDefinition ResolveGraphProperty(ComputedFieldDefinition field, bool enableNullability)
    {
        // Applies the same rule as for POCO properties: required only when nullability is enabled
        // and the return value is non-nullable.
        var required = enableNullability && !field.IsNullable;
        var indexingMode = (field.IndexingType).ToGraphIndexingMode();

        // Lists try a primitive list first and then a component list named after the POCO element
        // type.
        if (field.IsList)
        {
            var element = TryCreatePrimitiveProperty(field.ListElementType!, field.FieldName, indexingMode, required, isList: true);
            if (element is not null)
                return element;

            if (IsPoco(field.ListElementType!))
                return GraphPropertyDefinition.ComponentList(field.FieldName, field.ListElementType!.Name, required);
        }

        // A non-list maps to a primitive or else to a component named after the return type; an
        // Address return gives Component(fieldName, "Address").
        return TryCreatePrimitiveProperty(field.ReturnType, field.FieldName, indexingMode, required)
            ?? GraphPropertyDefinition.Component(field.FieldName, field.ReturnType.Name, required);
    }

    /// <summary>
    /// int and long both map to Integer, float, double and decimal to Float, and DateTime and
    /// DateTimeOffset to DateTime; any other type returns null.
    /// </summary>
    private static GraphPropertyDefinition? TryCreatePrimitiveProperty(Type clrType, string name,
        GraphIndexingMode indexingMode, bool required, bool isList = false) =>
        (clrType == typeof(string) ? GraphPropertyType.String
            : clrType == typeof(int) || clrType == typeof(long) ? GraphPropertyType.Integer
            : clrType == typeof(float) || clrType == typeof(double) || clrType == typeof(decimal) ? GraphPropertyType.Float
            : clrType == typeof(bool) ? GraphPropertyType.Boolean
            : clrType == typeof(DateTime) || clrType == typeof(DateTimeOffset) ? GraphPropertyType.DateTime
            : clrType == typeof(XhtmlString) ? GraphPropertyType.RichText
            : (GraphPropertyType?)null) is { } graphType
            ? new GraphPropertyDefinition(name, graphType, indexingMode, isList, required, null)
            : null;

    /// <summary>
    /// Any IContentData implementation is rejected, while the reference and link types are compared
    /// exactly, so their subclasses are not matched.
    /// </summary>
    private static bool IsRejectedType(Type type) =>
        // Content references and complex EPiServer types
        type.IsAssignableTo(typeof(IContentData))
        || type == typeof(ContentReference)
        || type == typeof(ContentArea)
        || type == typeof(ContentAreaItem)
        || type == typeof(global::EPiServer.SpecializedProperties.LinkItem)
        || type == typeof(global::EPiServer.SpecializedProperties.LinkItemCollection);

    /// <summary>
    /// Exact type matches only, so Nullable&lt;T&gt; must be unwrapped before calling this.
    /// </summary>
    private static bool IsSupportedPrimitiveType(Type type) =>
        type == typeof(string)
        || type == typeof(int)
        || type == typeof(long)
        || type == typeof(float)
        || type == typeof(double)
        || type == typeof(decimal)
        || type == typeof(bool)
        || type == typeof(DateTime)
        || type == typeof(DateTimeOffset)
        || type == typeof(XhtmlString);

    /// <summary>
    /// int[] gives int, List&lt;T&gt; and the listed interfaces give T, and other types are checked
    /// through their interfaces, so Dictionary&lt;string, int&gt; gives KeyValuePair&lt;string,
    /// int&gt;; anything else returns null.
    /// </summary>
    private static Type? GetEnumerableElementType(Type type)
    {
        // string is IEnumerable<char>, so check string first
        if (type == typeof(string))
            return null;

        if (type.IsArray)
            return type.GetElementType();

        if (type.IsGenericType)
        {
            var genericDef = type.GetGenericTypeDefinition();
            if (genericDef == typeof(IEnumerable<>)
                || genericDef == typeof(IList<>)
                || genericDef == typeof(List<>)
                || genericDef == typeof(ICollection<>)
                || genericDef == typeof(IReadOnlyList<>)
                || genericDef == typeof(IReadOnlyCollection<>))
                return type.GetGenericArguments()[0];
        }

        // Check if the type implements IEnumerable<T>
        foreach (var iface in type.GetInterfaces())
        {
            // When a type implements more than one IEnumerable<T>, the first one returned by
            // GetInterfaces decides the element type.
            if (iface.IsGenericType && iface.GetGenericTypeDefinition() == typeof(IEnumerable<>))
                return iface.GetGenericArguments()[0];
        }

        return null;
    }
}
