using System.Reflection;

[assembly: AssemblyProduct("Can")]
[assembly: AssemblyVersion("1.0.37.0")]
[assembly: AssemblyFileVersion("1.0.37.0")]
