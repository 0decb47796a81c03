/*
 * STAND-IN for Windows.Foundation.Collections (a Windows-only host): the property set sent to and
 * returned by an app service.
 */
using System.Collections.Generic;

namespace Windows.Foundation.Collections
{
    public sealed class ValueSet : Dictionary<string, object>
    {
    }
}
