using System.Reflection;

namespace Oblatix.ManicTime.Shared;

public static class MainAssembly
{
    /// <summary>
    /// The assembly holding this shared code, not necessarily the entry assembly.
    /// </summary>
    public static Assembly Current => typeof(MainAssembly).Assembly;
}
