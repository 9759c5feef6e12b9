// An example that plays the host program's part: it finds the subassembly by name, creates it by
// reflection and calls the methods named on the command line.
namespace Host
{
    static class Program
    {
        static void Main(string[] args)
        {
            System.Reflection.Assembly assembly = System.Reflection.Assembly.Load("Betonmulde");
            System.Type type = assembly.GetType("Subassembly.Betonmulde", true);
            object subassembly = System.Activator.CreateInstance(type, true);
            foreach (string name in args)
                type.GetMethod(name).Invoke(subassembly, null);
        }
    }
}
