/*
 * Marker that Inject adds to each woven method, so weaving skips it later.
 */
using System;

namespace belsaRex.zInject
{
    
    public class InjectedAttribute : Attribute
    {
        
    }
    
}
