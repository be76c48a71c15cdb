/*
 * Checks the Injector against this test assembly itself. HookAttribute appends a line to one
 * static list on each before and after call. One test weaves a copy, loads it into a separate
 * AppDomain and compares the recorded order; the others check the reported method names, the
 * failure on an unloadable attribute type, and reweaving.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Xunit;

namespace belsaRex.zInject.Tests
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class HookAttribute : InjectionAttributeBase
    {
        /// <summary>
        /// Static, so every hooked call within one AppDomain appends to this single list; the woven
        /// test reads it from inside the new domain through Sample.Calls.
        /// </summary>
        public static readonly List<string> Calls = new List<string>();

        private readonly double _priority;

        public HookAttribute(double priority)
        {
            _priority = priority;
        }

        public override double Priority
        {
            get { return _priority; }
        }

        public override void BeforeExecute(string method, object target)
        {
            Calls.Add("before " + _priority + " " + method);
        }

        public override void AfterExecute(string method, object target)
        {
            Calls.Add("after " + _priority + " " + method);
        }
    }

    /// <summary>
    /// MarshalByRefObject lets the test drive the instance created in the woven AppDomain through a
    /// proxy, so Run executes the woven code there.
    /// </summary>
    public class Sample : MarshalByRefObject
    {
        [Hook(1), Hook(2)]
        public void Run()
        {
            HookAttribute.Calls.Add("body");
            // Log(true) returns early, yet the test expects "before 3 Log" and "after 3 Log" and
            // no "late", so after hooks also run on the early return path.
            Log(true);
            new Inner().Nested();
        }

        /// <summary>
        /// Carries no injection attribute, so it is absent from InjectedMethods even though it
        /// shares the name Log.
        /// </summary>
        private static void Log(string text)
        {
        }

        [Hook(3)]
        private static void Log(bool early)
        {
            if (early)
            {
                return;
            }
            HookAttribute.Calls.Add("late");
        }

        [Obsolete]
        public void Old()
        {
        }

        public string[] Calls()
        {
            return HookAttribute.Calls.ToArray();
        }

        public struct Inner
        {
            [Hook(1)]
            public void Nested()
            {
            }
        }
    }

    public interface IShape
    {
        /// <summary>
        /// Draw has a Hook but no body, and the expected list of injected names leaves it out.
        /// </summary>
        [Hook(1)]
        void Draw();
    }

    public class InjectorTests
    {
        private static readonly string TestAssembly = typeof(Sample).Assembly.Location;

        private static string WeaveIntoNewFolder(string assemblyPath)
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            // The new AppDomain looks for assemblies under the folder set as its ApplicationBase,
            // so these two assemblies are copied beside the woven file.
            foreach (Type type in new[] { typeof(Injector), typeof(AssemblyDefinition) })
            {
                File.Copy(type.Assembly.Location, Path.Combine(folder, Path.GetFileName(type.Assembly.Location)));
            }
            string wovenPath = Path.Combine(folder, Path.GetFileName(assemblyPath));
            new Injector().Inject(assemblyPath).Write(wovenPath);
            return wovenPath;
        }

        [Fact]
        public void WovenMethodRunsBeforeHooksHighestPriorityFirstAndAfterHooksLowestFirst()
        {
            string wovenPath = WeaveIntoNewFolder(TestAssembly);
            AppDomain domain = AppDomain.CreateDomain("Woven", null, new AppDomainSetup { ApplicationBase = Path.GetDirectoryName(wovenPath) });
            var sample = (Sample)domain.CreateInstanceAndUnwrap(typeof(Sample).Assembly.FullName, typeof(Sample).FullName);

            sample.Run();

            // Run's hooks enter in order 2 then 1 around the body. Each nested call is wrapped by
            // its own pair of hooks, and Run's after hooks close in order 1 then 2, mirroring the
            // before order.
            Assert.Equal(new[] { "before 2 Run", "before 1 Run", "body", "before 3 Log", "after 3 Log", "before 1 Nested", "after 1 Nested", "after 1 Run", "after 2 Run" }, sample.Calls());
            AppDomain.Unload(domain);
        }

        [Fact]
        public void InjectedMethodsNamesEachMethodWithAnInjectionAttribute()
        {
            var injector = new Injector();
            injector.Inject(TestAssembly);

            // The nested type appears as Sample/Inner, with a slash between the outer and inner
            // type names, as Mono.Cecil writes them.
            Assert.Equal(new[] { "belsaRex.zInject.Tests.Sample.Log", "belsaRex.zInject.Tests.Sample.Run", "belsaRex.zInject.Tests.Sample/Inner.Nested" },
                injector.InjectedMethods.OrderBy(name => name));
        }

        [Fact]
        public void AttributeTypeThatCannotBeLoadedIsReported()
        {
            AssemblyDefinition other = AssemblyDefinition.ReadAssembly(TestAssembly);
            other.MainModule.GetType(typeof(HookAttribute).FullName).Name = "RenamedAttribute";
            string otherPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".dll");
            other.Write(otherPath);

            Assert.Throws<TypeLoadException>(() => new Injector().Inject(otherPath));
        }

        [Fact]
        public void WovenAssemblyIsNotWovenAgain()
        {
            var injector = new Injector();
            // The woven output is fed back in, and an empty InjectedMethods shows that already
            // woven methods are not injected a second time.
            injector.Inject(WeaveIntoNewFolder(TestAssembly));

            Assert.Empty(injector.InjectedMethods);
        }
    }
}
