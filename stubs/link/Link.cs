// The link step: in the original image the native linker bound Module1's extern methods. Here each bodiless
// extern of Module1 gets a body that calls the public static method of the same name and parameter types in
// the stubs assembly. One that it cannot bind is printed. A second run finds no bodiless extern and writes nothing.
using System;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

internal static class Link
{
	private static string Signature(MethodReference m)
	{
		return m.Name + "(" + string.Join(",", m.Parameters.Select(p => p.ParameterType.FullName)) + ")";
	}

	private static int Main(string[] args)
	{
		ModuleDefinition stubs = ModuleDefinition.ReadModule(args[1]);
		var targets = stubs.Types.Where(t => t.IsPublic).SelectMany(t => t.Methods).Where(m => m.IsPublic && m.IsStatic)
			.GroupBy(Signature).ToDictionary(g => g.Key, g => g.First());
		using (AssemblyDefinition program = AssemblyDefinition.ReadAssembly(args[0], new ReaderParameters { ReadWrite = true, ReadSymbols = true }))
		{
			ModuleDefinition module = program.MainModule;
			var externs = module.GetType("Module1").Methods.Where(m => !m.HasBody && !m.IsAbstract && !m.IsPInvokeImpl).ToList();
			if (externs.Count == 0)
			{
				return 0;
			}
			foreach (MethodDefinition m in externs)
			{
				MethodDefinition target;
				if (!targets.TryGetValue(Signature(m), out target))
				{
					Console.WriteLine("link: unbound extern " + Signature(m));
					continue;
				}
				m.ImplAttributes = MethodImplAttributes.IL | MethodImplAttributes.Managed;
				m.Body = new MethodBody(m);
				ILProcessor il = m.Body.GetILProcessor();
				for (int i = 0; i < m.Parameters.Count; i++)
				{
					il.Emit(OpCodes.Ldarg, m.Parameters[i]);
				}
				il.Emit(OpCodes.Call, module.ImportReference(target));
				il.Emit(OpCodes.Ret);
			}
			program.Write(new WriterParameters { WriteSymbols = true });
		}
		return 0;
	}
}
