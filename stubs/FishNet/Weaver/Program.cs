// Stand-in for FishNet's code generator (a build step, not a runtime part): weaves the RPCs of a compiled assembly.
// Each [ServerRpc]/[ObserversRpc]/[TargetRpc] method keeps its name and attributes but its body becomes
//   if (Rpc___Send("Name", new object[] { args… })) RpcLogic___Name(args…);
// and its former body lives on in RpcLogic___Name, which a received RPC calls. Usage: Weaver.exe ASSEMBLY
using System;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;

static class Program
{
    static readonly string[] Rpcs = { "FishNet.Object.ServerRpcAttribute", "FishNet.Object.ObserversRpcAttribute", "FishNet.Object.TargetRpcAttribute" };
    const string LogicPrefix = "RpcLogic___";

    static int Main(string[] args)
    {
        string path = Path.GetFullPath(args[0]);
        bool symbols = File.Exists(Path.ChangeExtension(path, ".pdb"));
        var resolver = new DefaultAssemblyResolver();
        resolver.AddSearchDirectory(Path.GetDirectoryName(path));
        var read = new ReaderParameters { ReadWrite = true, ReadSymbols = symbols, AssemblyResolver = resolver };
        using (var assembly = AssemblyDefinition.ReadAssembly(path, read))
        {
            var module = assembly.MainModule;
            var types = module.GetTypes().ToList();
            if (types.SelectMany(t => t.Methods).Any(m => m.Name.StartsWith(LogicPrefix)))
            {
                Console.WriteLine($"Weaver: {Path.GetFileName(path)} is woven already.");
                return 0;
            }
            var rpcs = types.SelectMany(t => t.Methods).Where(m => m.HasBody && m.CustomAttributes.Any(IsRpc)).ToList();
            if (rpcs.Count == 0) return 0;

            // FishNet.dll's NetworkBehaviour, or the one compiled into the same assembly (the probes' one-assembly builds).
            TypeReference behaviour = module.GetType("FishNet.Object.NetworkBehaviour")
                ?? module.GetTypeReferences().First(t => t.FullName == "FishNet.Object.NetworkBehaviour");
            var send = new MethodReference("Rpc___Send", module.TypeSystem.Boolean, behaviour) { HasThis = true };
            send.Parameters.Add(new ParameterDefinition(module.TypeSystem.String));
            send.Parameters.Add(new ParameterDefinition(new ArrayType(module.TypeSystem.Object)));

            var stubs = rpcs.ToDictionary(logic => logic, Weave);
            MethodDefinition Weave(MethodDefinition logic)
            {
                var stub = new MethodDefinition(logic.Name, logic.Attributes, logic.ReturnType);
                foreach (var p in logic.Parameters) stub.Parameters.Add(new ParameterDefinition(p.Name, p.Attributes, p.ParameterType));
                foreach (var a in logic.CustomAttributes.Where(IsRpc).ToList()) { logic.CustomAttributes.Remove(a); stub.CustomAttributes.Add(a); }
                logic.Name = LogicPrefix + logic.Name;
                logic.DeclaringType.Methods.Add(stub);

                var il = stub.Body.GetILProcessor();
                var end = il.Create(OpCodes.Ret);
                il.Emit(OpCodes.Ldarg_0);
                il.Emit(OpCodes.Ldstr, stub.Name);
                il.Emit(OpCodes.Ldc_I4, stub.Parameters.Count);
                il.Emit(OpCodes.Newarr, module.TypeSystem.Object);
                for (int i = 0; i < stub.Parameters.Count; i++)
                {
                    var p = stub.Parameters[i];
                    il.Emit(OpCodes.Dup);
                    il.Emit(OpCodes.Ldc_I4, i);
                    il.Emit(OpCodes.Ldarg, p);
                    if (p.ParameterType.IsValueType || p.ParameterType.IsGenericParameter) il.Emit(OpCodes.Box, p.ParameterType);
                    il.Emit(OpCodes.Stelem_Ref);
                }
                il.Emit(OpCodes.Call, send);
                il.Emit(OpCodes.Brfalse, end);
                il.Emit(OpCodes.Ldarg_0);
                foreach (var p in stub.Parameters) il.Emit(OpCodes.Ldarg, p);
                il.Emit(OpCodes.Call, logic);
                il.Append(end);
                stub.Body.OptimizeMacros();
                return stub;
            }

            // Every call of an RPC (and every delegate made of one) now goes through its sending twin.
            foreach (var method in types.SelectMany(t => t.Methods).Where(m => m.HasBody && !stubs.ContainsValue(m)))
                foreach (var ins in method.Body.Instructions)
                    if (ins.Operand is MethodDefinition target && stubs.TryGetValue(target, out var stub)) ins.Operand = stub;

            assembly.Write(new WriterParameters { WriteSymbols = symbols });
            Console.WriteLine($"Weaver: {rpcs.Count} RPC(s) woven in {Path.GetFileName(path)}.");
        }
        return 0;
    }

    static bool IsRpc(CustomAttribute a) => Rpcs.Contains(a.AttributeType.FullName);
}
