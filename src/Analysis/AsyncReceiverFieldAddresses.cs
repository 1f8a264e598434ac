/*
 * Rewrites value-type address arithmetic into field addresses, then substitutes those addresses
 * into by-reference call arguments, but only on 64-bit x86 binaries. The instance-method Run
 * checks the value model, the architecture and the method's shape, decodes the native instructions
 * once and hands them to the graph-level Run. That pass rewrites qualifying Add rows in place and
 * records each rewritten destination in a local-to-field map. CanonicalizeCalls then traces call
 * arguments backward through Move and Phi rows to that map and replaces an argument only when
 * every path carries the same field address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.InstructionSets;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Iced.Intel;
using Instruction = Cpp2IL.Core.ISIL.Instruction;
using Register = Iced.Intel.Register;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Rewrites address arithmetic on a value-type receiver (receiver plus a constant byte offset) into
/// the address of the matching instance field, once the native lea instruction confirms the registers
/// and the offset. Those field addresses are then forwarded into by-reference call arguments.
/// </summary>
internal static class AsyncReceiverFieldAddresses
{
  internal static bool Run(MethodAnalysisContext method)
  {
    // The Lifted and ExplicitLocations value models leave the method untouched.
    switch (method.AppContext.ValueModel)
    {
      case ValueModelMode.Lifted or ValueModelMode.ExplicitLocations:
        return false;
    }

    if (
      method.AppContext.Binary.is32Bit
      || method.AppContext.InstructionSet is not X86InstructionSet
    )
      return false;
    if (
      method.DeclaringType is not { IsValueType: true } owner
      || method.ControlFlowGraph is not { } graph
    )
      return false;

    // A MoveNext whose declaring type also has a SetStateMachine method is treated as a state
    // machine. byRefEntry needs an instance method and the Calls flag set in the value model.
    var isStateMachine =
      method.Name == "MoveNext"
      && owner.Methods.Any(m => m.Name == "SetStateMachine");
    var byRefEntry =
      !method.IsStatic && (method.AppContext.ValueModel & ValueModelMode.Calls) != 0;
    if (!isStateMachine && !byRefEntry)
      return false;

    var native = X86Utils.Iterate(method).ToArray();
    // The field rewrite runs only for state machines; the |= still runs the second pass whenever
    // byRefEntry holds, whatever the first pass returned.
    var changed = isStateMachine && Run(graph, owner, native);
    if (byRefEntry)
      changed |= NativeReceiverByRefArguments.Run(graph, owner, native);
    return changed;
  }

  internal static bool Run(
    ISILControlFlowGraph graph,
    TypeAnalysisContext owner,
    IReadOnlyList<Iced.Intel.Instruction> native
  )
  {
    if (!owner.IsValueType)
      return false;

    // Maps each local to its single defining row. Locals assigned more than once are left out, so
    // they fail every later lookup.
    var definitions = graph
      .Instructions.Where(r => r.Destination is LocalVariable)
      .GroupBy(r => (LocalVariable)r.Destination!)
      .Where(g => g.Count() == 1)
      .ToDictionary(g => g.Key, g => g.Single());

    var pointers = new Dictionary<LocalVariable, FieldReference>();
    var changed = false;

    foreach (var row in graph.Instructions)
    {
      // Accepts only an Add of a local and an integer constant that has a native address and no
      // conversions, is the sole definition of its destination, and whose receiver has exactly the
      // owner type.
      if (
        row.OpCode != OpCode.Add
        || row.Operands.Count != 3
        || row.Operands[0] is not LocalVariable destination
        || row.Operands[1] is not LocalVariable receiver
        || row.Operands[2] is not (int or long)
        || row.Address == 0
        || row.NumericConversion is not null
        || row.WidthExtension is not null
        || row.CarriesASpellableConversion
        || !definitions.TryGetValue(destination, out var definition)
        || !ReferenceEquals(definition, row)
        || receiver.Type != owner
      )
        continue;

      var root = ResolveReceiver(receiver);
      if (root is null)
        continue;

      var offset = Convert.ToInt64(row.Operands[2]);
      // Zero and negative offsets are skipped; the upper bound keeps the int cast in the
      // FieldReference from overflowing.
      if (offset <= 0 || offset > int.MaxValue)
        continue;

      var nativeMatches = native
        .Where(n => n.IP == row.Address)
        .ToArray();
      // Needs exactly one native instruction at this address: a lea into a 64-bit general register
      // with a base-only memory operand and a displacement equal to the offset, writing the
      // destination's register. For example, offset 16 matches lea rax,[rcx+10h] when the
      // destination local lives in rax.
      if (
        nativeMatches is not [var n]
        || n.IsInvalid
        || n.Mnemonic != Mnemonic.Lea
        || n.Op0Kind is not OpKind.Register
        || n.Op0Register is < Register.RAX or > Register.R15
        || n.MemoryBase is < Register.RAX or > Register.R15
        || n.Op1Kind != OpKind.Memory
        || n.MemoryIndex != Register.None
        || n.MemoryBase == Register.None
        || n.SegmentPrefix != Register.None
        || (long)n.MemoryDisplacement64 != offset
        || destination.Register.Name != X86Utils.GetRegisterName(n.Op0Register)
      )
        continue;

      var nativeReceiver = receiver;
      // When the receiver was defined by a Move at the same native address, the lea base register
      // belongs to the Move's source, so that source is compared instead.
      if (
        definitions.TryGetValue(receiver, out var move)
        && move.Address == row.Address
        && move.OpCode == OpCode.Move
        && move.Operands.Count == 2
        && move.Operands[1] is LocalVariable moveSource
      )
        nativeReceiver = moveSource;

      if (nativeReceiver.Register.Name != X86Utils.GetRegisterName(n.MemoryBase))
        continue;

      var fieldContext = MetadataResolver.FindValueFieldAtExactOffset(owner, offset);
      // The field must sit exactly at the offset, be an instance field declared by the owner, not
      // be reported as a reference type, and be the only instance field at that offset.
      if (
        fieldContext is null
        || fieldContext.IsStatic
        || !ReferenceEquals(fieldContext.DeclaringType, owner)
        || fieldContext.FieldType.IsValueType is false
        || owner.Fields.Count(f =>
          !f.IsStatic && f.Offset == fieldContext.Offset
        ) != 1
      )
        continue;

      // The Add becomes a Move of the address of the field rooted at the resolved this-local, and
      // the destination is retyped as a by-ref to the field type.
      destination.Type = new ByRefTypeAnalysisContext(fieldContext.FieldType);
      row.OpCode = OpCode.Move;
      var field = new FieldReference(
        fieldContext,
        root,
        (int)offset
      );
      row.Operands =
      [
        destination,
        new AddressOfOperand(field),
      ];
      pointers[destination] = field;
      changed = true;
    }

    // CanonicalizeCalls is placed left of the || so that it always runs, even when changed is
    // already true.
    return CanonicalizeCalls(graph, pointers) || changed;

    LocalVariable? ResolveReceiver(LocalVariable local)
    {
      // Follows plain Moves backward while the type stays the owner, stopping after 32 locals or
      // on a cycle. It succeeds only at a this-local that has no defining row in the graph.
      var seen = new HashSet<LocalVariable>();
      while (
        ReferenceEquals(local.Type, owner)
        && seen.Count < 32
        && seen.Add(local)
      )
      {
        if (local.IsThis && !definitions.ContainsKey(local))
          return local;
        if (
          !definitions.TryGetValue(local, out var definition)
          || definition.OpCode != OpCode.Move
          || definition.Operands.Count != 2
          || definition.Operands[1] is not LocalVariable source
          || definition.NumericConversion is not null
          || definition.WidthExtension is not null
          || definition.CarriesASpellableConversion
        )
          break;
        local = source;
      }

      return null;
    }
  }

  internal static bool CanonicalizeCalls(
    ISILControlFlowGraph graph,
    IReadOnlyDictionary<LocalVariable, FieldReference> pointers
  )
  {
    if (pointers.Count == 0)
      return false;

    // Rebuilt from the current graph, so rows rewritten by Run now appear as Moves.
    var definitions = graph
      .Instructions.Where(r => r.Destination is LocalVariable)
      .GroupBy(r => (LocalVariable)r.Destination!)
      .Where(g => g.Count() == 1)
      .ToDictionary(g => g.Key, g => g.Single());

    var changed = false;
    foreach (
      var call in graph.Instructions.Where(r =>
        r.IsCall && r.Operands.FirstOrDefault() is MethodAnalysisContext
      )
    )
    {
      var method = (MethodAnalysisContext)call.Operands[0];
      // The first argument is operand 2 for OpCode.Call and operand 1 for other calls, plus one
      // for an instance receiver. For example, an instance target under OpCode.Call starts its
      // arguments at operand 3.
      var argument =
        (call.OpCode == OpCode.Call ? 2 : 1) + (method.IsStatic ? 0 : 1);
      for (var i = 0; i < method.Parameters.Count && argument + i < call.Operands.Count; i++)
      {
        // An argument is replaced only when its parameter is by-ref, it resolves to one field
        // address, and the by-ref element type is the same object as the field type.
        if (
          method.Parameters[i].ParameterType is not ByRefTypeAnalysisContext byRef
          || call.Operands[argument + i] is not LocalVariable local
          || !ResolveField(local, out var field)
          || field is null
          || !ReferenceEquals(byRef.ElementType, field.Field.FieldType)
        )
          continue;

        call.Operands[argument + i] = new AddressOfOperand(field);
        changed = true;
      }
    }

    return changed;

    bool ResolveField(
      LocalVariable local,
      out FieldReference? field
    )
    {
      // Walks Move and Phi definitions backward from the argument, recording source-to-user edges.
      // It gives up after more than 128 locals, on any non-local source, or on any local without a
      // single conversion-free Move or Phi definition.
      field = null;
      var seen = new HashSet<LocalVariable>();
      var users = new Dictionary<LocalVariable, List<LocalVariable>>();
      var useful = new HashSet<LocalVariable>();
      var queue = new Queue<LocalVariable>();
      queue.Enqueue(local);
      while (queue.Count > 0)
      {
        var current = queue.Dequeue();
        if (!seen.Add(current))
          continue;
        if (
          seen.Count > 128
        )
          return false;
        // Locals in the map are leaves and are not traced further. A second leaf is accepted only
        // when it has the same field and root local.
        if (pointers.TryGetValue(current, out var candidate))
        {
          if (
            field is not null
            && !(
              ReferenceEquals(field.Field, candidate.Field)
              && ReferenceEquals(field.Local, candidate.Local)
            )
          )
            return false;
          field = candidate;
          useful.Add(current);
          continue;
        }

        if (
          !definitions.TryGetValue(current, out var definition)
          || definition.OpCode is not (OpCode.Move or OpCode.Phi)
          || definition.NumericConversion is not null
          || definition.WidthExtension is not null
          || definition.CarriesASpellableConversion
        )
          return false;

        // A Phi's sources are all operands after the destination; a Move must have exactly one.
        var sources = definition.Operands.Skip(1).ToArray();
        if (
          sources.Length == 0
          || sources.Length > 128
          || definition.OpCode == OpCode.Move && sources.Length != 1
        )
          return false;
        foreach (var operand in sources)
        {
          if (operand is not LocalVariable source)
            return false;
          if (!users.TryGetValue(source, out var candidates))
            users[source] = candidates = [];
          candidates.Add(current);
          queue.Enqueue(source);
        }
      }

      //Every visited local must be reachable forward from a local that holds the
      //field address; otherwise some source does not carry that address.
      foreach (var certificate in useful)
        queue.Enqueue(certificate);
      while (queue.Count > 0)
      {
        if (
          users.TryGetValue(queue.Dequeue(), out var candidates)
        )
          foreach (var candidate in candidates)
            if (useful.Add(candidate))
              queue.Enqueue(candidate);
      }

      // For example, with x = Phi(p, z), z = Phi(w) and w = Move(z), where p is a field pointer,
      // the forward pass from p marks only x. The unmarked z and w make the result false.
      return field is not null && seen.All(useful.Contains);
    }
  }
}
