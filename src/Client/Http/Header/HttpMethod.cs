/*
 * Four HTTP verbs; PublicAPI tells analyzers that its members may be used externally.
 */
using JetBrains.Annotations;

namespace Shared.Http.Header;

[PublicAPI]
public enum HttpMethod
{
    Get,
    Post,
    Put,
    Delete
}
