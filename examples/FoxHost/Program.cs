using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Newtonsoft.Json;

namespace SecurityHelper.Examples
{
    /// <summary>
    /// Does the COM host's part, as Visual FoxPro does with CREATEOBJECT and late-bound calls:
    /// FoxHost ProgId [Name=value ...] Method [argument ...]
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // CREATEOBJECT: find the class by its ProgId and create it
            Type type = Assembly.Load("SecurityHelper").GetTypes()
                .FirstOrDefault(t => t.GetCustomAttribute<ProgIdAttribute>()?.Value == args[0]);
            if (type == null)
            {
                Console.Error.WriteLine($"Class definition {args[0]} is not found.");
                return 1;
            }
            object server = Activator.CreateInstance(type);

            // oServer.Name = value
            int next = 1;
            // Every argument with '=' is a property assignment, so a method name without '=' must
            // follow them.
            for (; args[next].Contains("="); next++)
            {
                // Splitting into at most two parts keeps later '=' in the value: "Key=a=b" sets
                // Key to "a=b".
                string[] pair = args[next].Split(new[] { '=' }, 2);
                // Values are always passed as strings, so the property must accept a string.
                type.GetProperty(pair[0]).SetValue(server, pair[1]);
            }

            // oServer.Method(arguments), late-bound
            try
            {
                object result = type.InvokeMember(args[next], BindingFlags.InvokeMethod, null, server,
                    args.Skip(next + 1).ToArray<object>());
                // A void method returns null here, so the server's properties are printed as JSON
                // instead.
                Console.WriteLine(result ?? JsonConvert.SerializeObject(server, Formatting.Indented));
                return 0;
            }
            catch (TargetInvocationException ex)
            {
                // InvokeMember wraps what the method throws, so the inner message is the one to
                // show.
                Console.Error.WriteLine(ex.InnerException.Message);
                return 1;
            }
        }
    }
}
