/*
 * Part of the MAUI platform stand-in: what a platform build of MAUI supplies for a picked file,
 * FileResult.OpenReadAsync (MAUI's portable build throws). FileResult opens through FileBase's
 * internal virtual PlatformOpenReadAsync; a type made at run time overrides it (its assembly
 * carries IgnoresAccessChecksTo for MAUI's Essentials, which the runtime honours) and opens the
 * file at FullPath for reading.
 */
using System.Reflection;
using System.Reflection.Emit;
using Microsoft.Maui.Storage;

namespace MauiHost
{
    public static class PickedFile
    {
        private static readonly Lazy<Type> type = new(make);

        /// <summary>The FileResult of a picked file that OpenReadAsync can read.</summary>
        public static FileResult Result(string path) => (FileResult)Activator.CreateInstance(type.Value, path)!;

        public static Task<Stream> Open(string path) => Task.FromResult<Stream>(File.OpenRead(path));

        private static Type make()
        {
            var assembly = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("PickedFiles"), AssemblyBuilderAccess.Run);
            assembly.SetCustomAttribute(new CustomAttributeBuilder(typeof(System.Runtime.CompilerServices.IgnoresAccessChecksToAttribute).GetConstructor(new[] { typeof(string) })!,
                new object[] { typeof(FileBase).Assembly.GetName().Name! }));
            var type = assembly.DefineDynamicModule("PickedFiles").DefineType("PickedFileResult", TypeAttributes.Public, typeof(FileResult));

            var il = type.DefineConstructor(MethodAttributes.Public, CallingConventions.Standard, new[] { typeof(string) }).GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Call, typeof(FileResult).GetConstructor(new[] { typeof(string) })!);
            il.Emit(OpCodes.Ret);

            var platformOpen = typeof(FileBase).GetMethod("PlatformOpenReadAsync", BindingFlags.Instance | BindingFlags.NonPublic)!;
            var open = type.DefineMethod(platformOpen.Name, MethodAttributes.Assembly | MethodAttributes.Virtual | MethodAttributes.HideBySig, platformOpen.ReturnType, Type.EmptyTypes);
            il = open.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Call, typeof(FileBase).GetProperty(nameof(FileBase.FullPath))!.GetMethod!);
            il.Emit(OpCodes.Call, typeof(PickedFile).GetMethod(nameof(Open))!);
            il.Emit(OpCodes.Ret);
            type.DefineMethodOverride(open, platformOpen);
            return type.CreateType();
        }
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>Read by the runtime by its name: the assembly carrying it may use the named assembly's non-public members.</summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class IgnoresAccessChecksToAttribute(string assemblyName) : Attribute
    {
        public string AssemblyName { get; } = assemblyName;
    }
}
