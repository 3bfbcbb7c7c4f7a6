/*
 * Lets callers attach computed-field selectors to one content type through a fluent chain. Each
 * call appends a definition to a list that GraphConventionsBuilder.ForInstancesOf obtains from
 * GraphConventionOptions.ComputedFields. Because the list is shared, registrations land directly
 * in the options.
 */
using System.Linq.Expressions;
using EPiServer.Core;
using EPiServer.DataAbstraction;

namespace Dalnonix.Graph.Cms.Conventions
{
    /// <summary>
    /// Provides a convention builder for the specified content type, allowing configuration of computed fields
    /// and indexing options for content instances of type <typeparamref name="T"/>.
    /// </summary>
    /// <remarks>
    /// This class is typically used to define additional computed fields or custom indexing behaviors for a
    /// particular content type during configuration. Instances of this class are not intended to be created directly;
    /// use the appropriate configuration APIs to obtain an instance for a specific content type.
    /// The type parameter <typeparamref name="T"/> must implement <see cref="EPiServer.Core.IContentData"/>.
    /// </remarks>
    /// <typeparam name="T">The content type to which this convention builder applies. Must implement <see cref="EPiServer.Core.IContentData"/>.</typeparam>
    public class ContentTypeConventionBuilder<T> where T : IContentData
    {
        /// <summary>
        /// This list is the same instance stored in the options dictionary for typeof(T), not a
        /// copy.
        /// </summary>
        private readonly List<GraphComputedFieldDefinition> _registrations;

        internal ContentTypeConventionBuilder(GraphConventionsBuilder builder, List<GraphComputedFieldDefinition> registrations)
        {
            Options = builder;
            _registrations = registrations;
        }

        /// <summary>
        /// Returns the parent builder so configuration can move on to other content types or
        /// exclusions.
        /// </summary>
        public GraphConventionsBuilder Options { get; }

        /// <summary>
        /// Only the lambda body is kept and its parameter is dropped. For `x =&gt; x.Name` the body
        /// is the member access on x, while a value-type member appears wrapped in a Convert node
        /// because of boxing to object. Repeated calls add duplicate entries.
        /// </summary>
        public ContentTypeConventionBuilder<T> IncludeField(Expression<Func<T, object>> fieldExpression, IndexingType indexingType = default)
        {
            _registrations.Add(new GraphComputedFieldDefinition(fieldExpression.Body, indexingType));
            return this;
        }
    }
}
