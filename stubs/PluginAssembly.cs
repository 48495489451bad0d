// Part of the stand-ins: loads a plug-in DLL for the BepInEx and game stand-ins.
using System;
using System.Linq;
using System.Reflection;

internal static class PluginAssembly
{
    // A DLL already in the process gives back that assembly, so its types and statics stay one.
    public static Assembly Load(string path)
    {
        string name = AssemblyName.GetAssemblyName(path).Name;
        return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name)
            ?? Assembly.LoadFrom(path);
    }
}
