/*
 * Runs a small demo of the zInject weaver. With no arguments it calls Greeter.Greet in this
 * process; with two arguments it weaves the assembly at the first path, writes the result to the
 * second path, and prints each injected method name.
 */
using System;
using belsaRex.zInject;

namespace Example
{
    public class LogAttribute : InjectionAttributeBase
    {
        public override void BeforeExecute(string method, object target)
        {
            Console.WriteLine("before " + method);
        }

        public override void AfterExecute(string method, object target)
        {
            Console.WriteLine("after " + method);
        }
    }

    public class Greeter
    {
        [Log]
        public void Greet()
        {
            Console.WriteLine("hello");
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                new Greeter().Greet();
                return;
            }

            // A lone path is rejected with a usage message, and arguments beyond the second are
            // ignored.
            if (args.Length == 1)
            {
                Console.Error.WriteLine("usage: mono Example.exe [assembly woven-assembly]");
                Environment.Exit(1);
            }

            var injector = new Injector();
            injector.Inject(args[0]).Write(args[1]);

            foreach (string method in injector.InjectedMethods)
            {
                Console.WriteLine(method);
            }
        }
    }
}
