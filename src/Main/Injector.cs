/*
 * Uses Mono.Cecil to rewrite a compiled assembly so that each method carrying a subclass of
 * InjectionAttributeBase calls static hooks on entry and before each of its returns. Inject
 * resolves the attributes of each method with a body to reflection Types. It tags each matching
 * method with InjectedAttribute, records its name, and inserts IL that calls ExecuteBefore and
 * ExecuteAfter with the method name, the instance and metadata tokens. At run time those hooks
 * find the method from the tokens and call its InjectionAttributeBase attributes in Priority
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;

namespace belsaRex.zInject
{
    public class Injector
    {
        /// <summary>
        /// Names as "Type.FullName.Method", accumulated over every Inject call on this instance;
        /// weaving several overloads of one name adds the same string several times.
        /// </summary>
        public List<string> _injectedMethods;

        public Injector()
        {
            _injectedMethods = new List<string>();
        }

        /// <summary>
        /// Hands out a copy, so changing the returned list leaves the record as it is.
        /// </summary>
        public List<string> InjectedMethods
        {
            get
            {
                return new List<string>(_injectedMethods);
            }
        }

        /// <summary>
        /// Weaves only in memory; the caller must write the returned definition out for the change
        /// to last.
        /// </summary>
        public AssemblyDefinition Inject(string assemblyPath)
        {
            AppDomain injectionDomain = AppDomain.CreateDomain("InjectionDomain");

            AssemblyDefinition assemblyDef = AssemblyDefinition.ReadAssembly(assemblyPath);


            foreach (ModuleDefinition module in assemblyDef.Modules)
            {

                foreach (TypeDefinition type in module.GetTypes())
                {
                    foreach (MethodDefinition method in type.Methods)
                    {
                        //An abstract or extern method has no code to weave
                        if (!method.HasBody)
                        {
                            continue;
                        }

                        CustomAttribute methodAttribute = method.CustomAttributes.Cast<CustomAttribute>().FirstOrDefault();

                        // Each attribute is mapped to a loaded runtime Type, so the assembly
                        // declaring every attribute on a method with a body must be loadable here,
                        // or Inject throws; the query is lazy and runs again for each test below.
                        var attributeTypes = method.CustomAttributes.Cast<CustomAttribute>().Select(customAttr => GetCustomAttributeType(customAttr));

                        // A method with no attributes passes this test, since All on an empty
                        // sequence is true, but fails the next, since Any is false.
                        if (attributeTypes.All(attributeType => attributeType != typeof(belsaRex.zInject.InjectedAttribute)))
                        {
                            if (attributeTypes.Any(attributeType => attributeType.IsSubclassOf(typeof(belsaRex.zInject.InjectionAttributeBase))))
                            {
                                // Nested types keep Cecil's '/', e.g. "Ns.Outer/Inner.Run".
                                _injectedMethods.Add(string.Format("{0}.{1}", method.DeclaringType.FullName, method.Name));

                                // Adding the marker at once makes the test above reject this
                                // method if the result is woven again; the import makes the
                                // rewritten assembly reference the one holding Injector, which it
                                // then needs at run time.
                                method.CustomAttributes.Add(new CustomAttribute(
                                    assemblyDef.MainModule.Import(typeof(belsaRex.zInject.InjectedAttribute).GetConstructor(new Type[] { }))));

                                var ilProcessor = method.Body.GetILProcessor();
                                //Long branches while code is inserted, short ones again at the end, so no short branch overflows
                                method.Body.SimplifyMacros();
                                // Code inserted before this instruction is not a target of
                                // existing branches or handlers, so a jump back to the start skips
                                // the entry hook, and a try block that begins here does not cover
                                // the hook call.
                                var first = method.Body.Instructions[0];
                                //A struct's method has the address of its instance in argument 0: the hooks get a boxed copy
                                TypeReference thisType = method.DeclaringType.HasGenericParameters ? method.DeclaringType.MakeGenericInstanceType(method.DeclaringType.GenericParameters.ToArray()) : (TypeReference)method.DeclaringType;

                                //Inject code before method is executed
                                var methodNameBeforeExecute = ilProcessor.Create(OpCodes.Ldstr, method.Name);
                                var thisPointerBeforeExecute = ilProcessor.Create(method.IsStatic ? OpCodes.Ldnull : OpCodes.Ldarg_0);
                                //The method and its type, so that ExecuteBefore finds this very method, whatever its overloads and access
                                var methodHandleBeforeExecute = ilProcessor.Create(OpCodes.Ldtoken, method);
                                var typeHandleBeforeExecute = ilProcessor.Create(OpCodes.Ldtoken, method.DeclaringType);

                                var executeMethodBeforeExecute = ilProcessor.Create(OpCodes.Call,
                                    assemblyDef.MainModule.Import(typeof(Injector).GetMethod("ExecuteBefore")));

                                // Arguments go on the stack in ExecuteBefore's parameter order:
                                // name, target, method handle, type handle; the void call consumes
                                // them all before the original body starts.
                                ilProcessor.InsertBefore(first, methodNameBeforeExecute);
                                ilProcessor.InsertBefore(first, thisPointerBeforeExecute);
                                // For a struct, ldarg.0 is a managed pointer: ldobj copies the
                                // value and box wraps that copy, so changes a hook makes to target
                                // never reach the instance.
                                if (method.DeclaringType.IsValueType && !method.IsStatic)
                                {
                                    ilProcessor.InsertBefore(first, ilProcessor.Create(OpCodes.Ldobj, thisType));
                                    ilProcessor.InsertBefore(first, ilProcessor.Create(OpCodes.Box, thisType));
                                }
                                ilProcessor.InsertBefore(first, methodHandleBeforeExecute);
                                ilProcessor.InsertBefore(first, typeHandleBeforeExecute);
                                ilProcessor.InsertBefore(first, executeMethodBeforeExecute);

                                //Inject code after method is executed
                                //before each return: the return becomes a nop that runs into the injected code and a new return,
                                //so what jumped to the return runs it too
                                foreach (var ret in method.Body.Instructions.Where(instruction => instruction.OpCode == OpCodes.Ret).ToList())
                                {
                                    // A returned value stays on the stack beneath the hook's
                                    // arguments, which the void call consumes, so the new ret
                                    // still returns it; each hook instruction is inserted before
                                    // this ret, which keeps them in push order.
                                    var last = ilProcessor.Create(OpCodes.Ret);
                                    ilProcessor.InsertAfter(ret, last);
                                    ret.OpCode = OpCodes.Nop;

                                    // Only ret instructions get the hook, so a call that ends by
                                    // an exception never runs ExecuteAfter.
                                    var methodNameAfterExecute = ilProcessor.Create(OpCodes.Ldstr, method.Name);
                                    var thisPointerAfterExecute = ilProcessor.Create(method.IsStatic ? OpCodes.Ldnull : OpCodes.Ldarg_0);
                                    var methodHandleAfterExecute = ilProcessor.Create(OpCodes.Ldtoken, method);
                                    var typeHandleAfterExecute = ilProcessor.Create(OpCodes.Ldtoken, method.DeclaringType);
                                    var executeMethodAfterExecute = ilProcessor.Create(OpCodes.Call,
                                        assemblyDef.MainModule.Import(typeof(Injector).GetMethod("ExecuteAfter")));

                                    ilProcessor.InsertBefore(last, methodNameAfterExecute);
                                    ilProcessor.InsertBefore(last, thisPointerAfterExecute);
                                    if (method.DeclaringType.IsValueType && !method.IsStatic)
                                    {
                                        ilProcessor.InsertBefore(last, ilProcessor.Create(OpCodes.Ldobj, thisType));
                                        ilProcessor.InsertBefore(last, ilProcessor.Create(OpCodes.Box, thisType));
                                    }
                                    ilProcessor.InsertBefore(last, methodHandleAfterExecute);
                                    ilProcessor.InsertBefore(last, typeHandleAfterExecute);
                                    ilProcessor.InsertBefore(last, executeMethodAfterExecute);
                                }
                                method.Body.OptimizeMacros();

                            }

                        }
                    }
                }
            }


            return assemblyDef;
        }




        /// <summary>
        /// The scope is a ModuleDefinition when the attribute is declared in the assembly being
        /// read and an AssemblyNameReference when it is declared in another; any other scope
        /// throws.
        /// </summary>
        private static Type GetCustomAttributeType(CustomAttribute customAttr)
        {
            string assemblyFullName = string.Empty;

            IMetadataScope scope = customAttr.Constructor.DeclaringType.Scope;

            ModuleDefinition asModule = scope as ModuleDefinition;
            AssemblyNameReference asAssemblyRef = scope as AssemblyNameReference;

            if (asModule != null)
            {
                assemblyFullName = asModule.Assembly.Name.FullName;
            }
            else if (asAssemblyRef != null)
            {
                assemblyFullName = asAssemblyRef.FullName;
            }
            else
            {
                throw new Exception("Unable to handle scope type: " + scope.GetType().FullName);
            }

            // Reflection joins nested types with '+': "Ns.Outer/LogAttribute" becomes
            // "Ns.Outer+LogAttribute, " followed by the assembly's full name; true makes an
            // unloadable type throw instead of giving null.
            var attributeType = Type.GetType(string.Format("{0}, {1}", customAttr.Constructor.DeclaringType.FullName.Replace('/', '+'), assemblyFullName), true);

            return attributeType;
        }


        private static object CreateCustomAttributeInstance(CustomAttribute customAttr, List<object> attrParams)
        {
            Type attributeType = Type.GetType(customAttr.Constructor.DeclaringType.FullName);
            object attributeInstance = Activator.CreateInstance(attributeType, attrParams.ToArray());
            return attributeInstance;
        }


        /// <summary>
        /// Collects the attribute's constructor argument values in declaration order.
        /// </summary>
        private static List<object> GetCustomAttributeParameters(CustomAttribute customAttr)
        {
            var retList = new List<object>(customAttr.ConstructorArguments.Count);

            foreach (var val in customAttr.ConstructorArguments)
            {
                retList.Add(val.Value);
            }

            return retList;

        }
        
        
        /// <summary>
        /// Called by the woven entry code. The type handle lets GetMethodFromHandle resolve methods
        /// of generic types too. GetCustomAttributes builds new attribute objects on each call, so
        /// state set in BeforeExecute is not on the object whose AfterExecute runs. An exception
        /// from a hook stops the remaining hooks and the woven method.
        /// </summary>
        public static void ExecuteBefore(string methodName, object target, RuntimeMethodHandle methodHandle, RuntimeTypeHandle typeHandle)
        {
            MethodBase targetMethod = MethodBase.GetMethodFromHandle(methodHandle, typeHandle);

            IEnumerable<belsaRex.zInject.InjectionAttributeBase> interceptAttributes = targetMethod.GetCustomAttributes(true)
                .Where(c => c is belsaRex.zInject.InjectionAttributeBase)
                .Cast<belsaRex.zInject.InjectionAttributeBase>();

            // Highest Priority first on entry, lowest first on exit, so hooks nest: with
            // priorities 2 and 1 the order is 2, 1, body, 1, 2.
            var beforeAttrs = interceptAttributes.OrderByDescending(ca => ca.Priority);

            foreach (var attrib in beforeAttrs)
            {
                attrib.BeforeExecute(methodName, target);
            }
        }

        
        /// <summary>
        /// Called by the woven code before each return, with the same arguments as ExecuteBefore.
        /// </summary>
        public static void ExecuteAfter(string methodName, object target, RuntimeMethodHandle methodHandle, RuntimeTypeHandle typeHandle)
        {
            MethodBase targetMethod = MethodBase.GetMethodFromHandle(methodHandle, typeHandle);

            IEnumerable<belsaRex.zInject.InjectionAttributeBase> interceptAttributes = targetMethod.GetCustomAttributes(true)
                .Where(c => c is belsaRex.zInject.InjectionAttributeBase)
                .Cast<belsaRex.zInject.InjectionAttributeBase>();

            var afterAttrs = interceptAttributes.OrderBy(ca => ca.Priority);

            foreach (var attrib in afterAttrs)
            {
                attrib.AfterExecute(methodName, target);
            }
        }

    }
}
