using System.Reflection;

[assembly: AssemblyVersion("26.2.8.0")]
