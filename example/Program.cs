using System;
using System.Linq;
using System.Reflection;
using PastelV17Migration;

// Does the installer's part: calls one public method of Migration by name, with string arguments
// converted to its parameters' types, and prints what it returns.
class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("usage: mono Example.exe Method [argument ...]");
            return 2;
        }

        MethodInfo method = typeof(Migration).GetMethods().First(m => m.Name == args[0]);
        object[] values = method.GetParameters()
            .Select((p, i) => i + 1 < args.Length ? Convert.ChangeType(args[i + 1], p.ParameterType) : p.DefaultValue)
            .ToArray();

        try
        {
            object result = method.Invoke(new Migration(), values);
            if (method.ReturnType != typeof(void))
                Console.WriteLine(result);
            return 0;
        }
        catch (TargetInvocationException ex)
        {
            Console.Error.WriteLine(ex.InnerException.Message);
            return 1;
        }
    }
}
