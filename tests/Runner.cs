// Test runner: runs each public static method of every class named *Tests on an STA thread and
// ends with the passed and failed counts; the exit code is the number of failures.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

static class Runner
{
    [STAThread]
    static int Main(string[] args)
    {
        // The plug-in is used as the payload holds it, with its OCR runner beside it.
        AppDomain.CurrentDomain.AssemblyResolve += (sender, e) => new AssemblyName(e.Name).Name == "FormulaPaste"
            ? Assembly.LoadFrom(Path.Combine(HostTests.Out, "payload", "FormulaPaste.dll")) : null;
        int passed = 0, failed = 0;
        var tests = typeof(Runner).Assembly.GetTypes().Where(type => type.Name.EndsWith("Tests"))
            .SelectMany(type => type.GetMethods(BindingFlags.Public | BindingFlags.Static))
            .Where(method => args.Length == 0 || args.Any(name => (method.DeclaringType.Name + "." + method.Name).Contains(name)));
        foreach (MethodInfo test in tests)
        {
            string name = test.DeclaringType.Name + "." + test.Name;
            try { test.Invoke(null, null); passed++; Console.WriteLine("PASS " + name); }
            catch (TargetInvocationException error) { failed++; Console.WriteLine("FAIL " + name + ": " + error.InnerException); }
        }
        Console.WriteLine(passed + " passed, " + failed + " failed");
        return failed;
    }
}

static class Assert
{
    public static void Equal<T>(T expected, T actual, string what = "")
    {
        if (!Equals(expected, actual)) throw new Exception(what + " expected <" + expected + "> but was <" + actual + ">");
    }

    public static void True(bool condition, string what) { if (!condition) throw new Exception(what); }

    public static TException Throws<TException>(Action action) where TException : Exception
    {
        try { action(); }
        catch (TException error) { return error; }
        throw new Exception("expected " + typeof(TException).Name);
    }
}
