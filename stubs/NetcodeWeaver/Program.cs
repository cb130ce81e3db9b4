// Stand-in for Netcode for GameObjects' IL post-processor. Run on the compiled game assembly, it puts at the
// top of each [ServerRpc] and [ClientRpc] method one call,
//     if (Unity.Netcode.NetworkBehaviour.__RpcIntercept(this, "Name", new object[] { args... })) return;
// so that the Netcode stand-in decides whether the call is sent over the network instead of run here.
using System;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;

namespace NetcodeWeaver
{
    public static class Program
    {
        private const string InterceptName = "__RpcIntercept";

        public static int Main(string[] args)
        {
            if (args.Length < 1 || args.Length > 2)
            {
                Console.Error.WriteLine("usage: NetcodeWeaver <assembly.dll> [reference-dir;reference-dir...]");
                return 2;
            }
            var resolver = new DefaultAssemblyResolver();
            resolver.AddSearchDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(args[0])));
            if (args.Length == 2)
                foreach (string dir in args[1].Split(';', StringSplitOptions.RemoveEmptyEntries).Distinct())
                    resolver.AddSearchDirectory(dir);
            bool symbols = System.IO.File.Exists(System.IO.Path.ChangeExtension(args[0], ".pdb"));
            int woven;
            using (ModuleDefinition module = ModuleDefinition.ReadModule(args[0],
                new ReaderParameters { ReadWrite = true, ReadSymbols = symbols, AssemblyResolver = resolver }))
            {
                woven = Weave(module);
                if (woven > 0) module.Write(new WriterParameters { WriteSymbols = symbols });
            }
            Console.WriteLine($"NetcodeWeaver: {woven} RPC method(s) woven in {System.IO.Path.GetFileName(args[0])}");
            return 0;
        }

        private static int Weave(ModuleDefinition module)
        {
            AssemblyNameReference engine = module.AssemblyReferences.FirstOrDefault(a => a.Name == "UnityEngine");
            if (engine == null) return 0;
            // The NetworkBehaviour reference is bound to the UnityEngine assembly, and an assembly
            // without a UnityEngine reference is left unchanged; in Unity, NetworkBehaviour
            // belongs to the Unity.Netcode.Runtime assembly.
            var behaviour = new TypeReference("Unity.Netcode", "NetworkBehaviour", module, engine);
            var intercept = new MethodReference(InterceptName, module.TypeSystem.Boolean, behaviour) { HasThis = false };
            intercept.Parameters.Add(new ParameterDefinition(behaviour));
            intercept.Parameters.Add(new ParameterDefinition(module.TypeSystem.String));
            intercept.Parameters.Add(new ParameterDefinition(new ArrayType(module.TypeSystem.Object)));

            int count = 0;
            foreach (TypeDefinition type in module.GetTypes())
                foreach (MethodDefinition method in type.Methods)
                {
                    // Static RPC methods are skipped without a message and method names are never
                    // checked, whereas Netcode's post-processor reports an error for a static RPC
                    // and for a name not ending in ServerRpc or ClientRpc.
                    if (!method.HasBody || method.IsStatic || !IsRpc(method) || AlreadyWoven(method)) continue;
                    WeaveMethod(module, method, intercept);
                    count++;
                }
            return count;
        }

        private static bool IsRpc(MethodDefinition method) => method.CustomAttributes.Any(a =>
            a.AttributeType.FullName == "Unity.Netcode.ServerRpcAttribute" || a.AttributeType.FullName == "Unity.Netcode.ClientRpcAttribute");

        private static bool AlreadyWoven(MethodDefinition method) =>
            method.Body.Instructions.Any(i => i.OpCode == OpCodes.Call && i.Operand is MethodReference m && m.Name == InterceptName);

        private static void WeaveMethod(ModuleDefinition module, MethodDefinition method, MethodReference intercept)
        {
            MethodBody body = method.Body;
            body.SimplifyMacros();
            ILProcessor il = body.GetILProcessor();
            Instruction first = body.Instructions[0];
            void Before(Instruction i) => il.InsertBefore(first, i);

            Before(il.Create(OpCodes.Ldarg_0));
            Before(il.Create(OpCodes.Ldstr, method.Name));
            Before(il.Create(OpCodes.Ldc_I4, method.Parameters.Count));
            Before(il.Create(OpCodes.Newarr, module.TypeSystem.Object));
            for (int i = 0; i < method.Parameters.Count; i++)
            {
                ParameterDefinition p = method.Parameters[i];
                Before(il.Create(OpCodes.Dup));
                Before(il.Create(OpCodes.Ldc_I4, i));
                Before(il.Create(OpCodes.Ldarg, p));
                if (p.ParameterType.IsValueType || p.ParameterType.IsGenericParameter)
                    Before(il.Create(OpCodes.Box, p.ParameterType));
                Before(il.Create(OpCodes.Stelem_Ref));
            }
            Before(il.Create(OpCodes.Call, intercept));
            Before(il.Create(OpCodes.Brfalse, first));
            Before(il.Create(OpCodes.Ret));
            body.OptimizeMacros();
        }
    }
}
