// Stand-in support: the attribute newer .NET declares, so the stand-in server's files can register their handlers.
namespace System.Runtime.CompilerServices { [AttributeUsage(AttributeTargets.Method, Inherited = false)] public sealed class ModuleInitializerAttribute : Attribute { } }
