using System.Collections.Generic;
using System.Linq;

namespace Dalnonix.Graph.Cms.ContentTypes
{
    /// <summary>
    /// Filters content schema.
    /// </summary>
    internal class ContentSchemaFilter
    {
        private readonly HashSet<string> _contentSchemas;

        protected ContentSchemaFilter(IEnumerable<string> contentSchemas)
        {
            _contentSchemas = contentSchemas.ToHashSet(System.StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Specifies the default filter that does not filter out any content schema.
        /// </summary>
        public static ContentSchemaFilter NoFilter { get; } = new NoFilterContentSchemaFilter();

        /// <summary>
        /// Check whether the provided schema should be processed or not.
        /// </summary>
        /// <param name="contentSchema">The content schema being checked.</param>
        public virtual bool Matches(string contentSchema)
            => _contentSchemas.Contains(contentSchema);

        /// <summary>
        /// Creates a <see cref="ContentSchemaFilter"/> from a collection of content schema names.
        /// </summary>
        /// <param name="contentSchemas">The collection of content schemas being matched.</param>
        public static ContentSchemaFilter Create(IEnumerable<string> contentSchemas)
            => new ContentSchemaFilter(contentSchemas);

        private class NoFilterContentSchemaFilter : ContentSchemaFilter
        {
            public NoFilterContentSchemaFilter() : base(System.Array.Empty<string>())
            {
            }

            public override bool Matches(string contentSchema) => true;
        }
    }
}
