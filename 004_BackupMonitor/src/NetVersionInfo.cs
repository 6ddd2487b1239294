using System.Reflection;

[assembly: AssemblyVersion("20.2.7.0")]
