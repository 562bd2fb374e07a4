// Stand-in for FishNet (FishNet.dll): the code-generation namespace MELDENEX.Runtime.cs imports (its serializers are registered by hand).
using System;

namespace FishNet.CodeGenerating
{
    /// <summary>Marks a type the serializer registries must not generate for.</summary>
    [AttributeUsage(AttributeTargets.All)]
    public sealed class ExcludeSerializationAttribute : Attribute { }
}
