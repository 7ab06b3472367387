// Build tool of the Mirror stand-in, not Mirror's weaver: moves the body of each [Command], [ClientRpc] and
// [TargetRpc] method into UserCode_<name>, and makes the method hand its name and arguments to SendRpc.
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

// Leaves the file untouched when it never references Mirror.NetworkBehaviour, visits top-level
// types only, and skips a method whose UserCode_ twin already exists, so a second run over the
// same assembly changes no method.
using var module = ModuleDefinition.ReadModule(args[0], new ReaderParameters { ReadWrite = true });
var behaviour = module.GetTypeReferences().FirstOrDefault(t => t.FullName == "Mirror.NetworkBehaviour");
if (behaviour == null) return;
var send = new MethodReference("SendRpc", module.TypeSystem.Void, behaviour) { HasThis = true };
send.Parameters.Add(new ParameterDefinition(module.TypeSystem.String));
send.Parameters.Add(new ParameterDefinition(new ArrayType(module.TypeSystem.Object)));
string[] remote = { "Mirror.CommandAttribute", "Mirror.ClientRpcAttribute", "Mirror.TargetRpcAttribute" };
foreach (var type in module.Types) {
	foreach (var method in type.Methods.Where(m => m.CustomAttributes.Any(a => remote.Contains(a.AttributeType.FullName))).ToList()) {
		if (type.Methods.Any(m => m.Name == "UserCode_" + method.Name)) continue;
		var user = new MethodDefinition("UserCode_" + method.Name, MethodAttributes.Private | MethodAttributes.HideBySig, method.ReturnType);
		foreach (var p in method.Parameters) user.Parameters.Add(new ParameterDefinition(p.Name, p.Attributes, p.ParameterType));
		foreach (var v in method.Body.Variables) user.Body.Variables.Add(v);
		foreach (var i in method.Body.Instructions) {
			if (i.Operand is ParameterDefinition p) i.Operand = user.Parameters[p.Index];
			user.Body.Instructions.Add(i);
		}
		user.Body.InitLocals = method.Body.InitLocals;
		type.Methods.Add(user);
		method.Body = new MethodBody(method);
		var il = method.Body.GetILProcessor();
		il.Emit(OpCodes.Ldarg_0);
		il.Emit(OpCodes.Ldstr, method.Name);
		il.Emit(OpCodes.Ldc_I4, method.Parameters.Count);
		il.Emit(OpCodes.Newarr, module.TypeSystem.Object);
		foreach (var p in method.Parameters) {
			il.Emit(OpCodes.Dup);
			il.Emit(OpCodes.Ldc_I4, p.Index);
			il.Emit(OpCodes.Ldarg, p);
			if (p.ParameterType.IsValueType) il.Emit(OpCodes.Box, p.ParameterType);
			il.Emit(OpCodes.Stelem_Ref);
		}
		il.Emit(OpCodes.Call, send);
		il.Emit(OpCodes.Ret);
	}
}
module.Write();
