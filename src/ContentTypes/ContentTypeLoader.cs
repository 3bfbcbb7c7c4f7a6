/*
 * Wraps the content type repository so that single lookups and full listings leave out the types
 * named in _systemContentTypes. Names are compared ignoring case, so a type whose name differs
 * only in letter case is also excluded.
 */
using System.Collections.Generic;
using System.Linq;

using EPiServer.DataAbstraction;

namespace Dalnonix.Graph.Cms.ContentTypes
{
    internal sealed class ContentTypeLoader
    {
        private readonly IContentTypeRepository _contentTypeRepository;

        private readonly string[] _systemContentTypes;

        public ContentTypeLoader(IContentTypeRepository contentTypeRepository)
        {
            _contentTypeRepository = contentTypeRepository;
            // Both Load and GetContentTypes check names against this same list, so adding a name
            // here hides that type from both.
            _systemContentTypes = new string[] { "SysRoot", "SysRecycleBin" };
        }

        public ContentType Load(int contentTypeId)
        {
            var contentType = _contentTypeRepository.Load(contentTypeId);
            // A missing type and a system type both come back as null, so callers handle a single
            // not-found case.
            if (contentType == null || _systemContentTypes.Contains(contentType.Name, System.StringComparer.OrdinalIgnoreCase))
            {
                return null;
            }
            return contentType;
        }

        public IEnumerable<ContentType> GetContentTypes()
        {
            // The filter is deferred and runs each time the result is enumerated, not when this
            // method is called.
            return _contentTypeRepository.List().Where(t => !_systemContentTypes.Contains(t.Name, System.StringComparer.OrdinalIgnoreCase));
        }
    }
}
