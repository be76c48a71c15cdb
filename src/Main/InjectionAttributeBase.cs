/*
 * Base for attributes whose hooks run at a woven method's entry and exit; Priority orders them and
 * defaults to 1.
 */
using System;

namespace belsaRex.zInject
{
    public abstract class InjectionAttributeBase : Attribute
    {
        
        public abstract void BeforeExecute(string method, object target);
        
        public abstract void AfterExecute(string method, object target);
        
        public virtual double Priority
        {
            get { return 1d; }
        }
        
    }
}
