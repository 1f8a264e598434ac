/*
 * Collects diagnostic records of places where ISIL-to-IL analysis loses, fabricates or marks a
 * value, and writes them out as TSV reports. Start clears the process-wide site table and enables
 * recording. Enter sets a per-thread current ISIL instruction, which the returned Scope restores
 * when disposed. AnalysisWarning sorts warning text into a kind and passes it to Record. Record
 * resolves the slot's type, field, single producer, callee, width and a family label, then stores
 * the site under a key, so a repeat report replaces the earlier entry. Write sorts the sites and
 * emits a site table split into parts, plus per-family, per-kind and unresolved-callee summaries.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using AsmResolver.DotNet;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Iced.Intel;
using LibCpp2IL;
using Instruction = Cpp2IL.Core.ISIL.Instruction;
using MemoryOperand = Cpp2IL.Core.ISIL.MemoryOperand;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Records where the current ISIL/IL path loses, synthesises or merely marks an incompatible
/// value. The census is deliberately diagnostic: it explains existing raw instructions and never
/// creates one. A site is tied to its originating ISIL row and
/// gives the enclosing method, native address and Il2Cpp field/generic context.
/// </summary>
public static partial class ValueLossCensus
{
    /// <summary>
    /// One census row. Write turns its members into TSV columns. At is the emitted CIL instruction,
    /// checked at write time to report whether it is still in the method body.
    /// </summary>
    private sealed record Site(MethodAnalysisContext Context, MethodDefinition? Definition, AsmResolver.PE.DotNet.Cil.CilInstruction? At, string Method, string Kind,
        string Family, ulong Address, string AddressRole, string Base, long? Offset, int Width, string BaseType, string Field, string Producer, string Callee,
        string Native, string NativeBase, string NativeOffset, string NativeWidth, string Warning, bool Probe);

    /// <summary>
    /// Shared across analysis threads. Keys are tab-joined strings, so a site reported again with
    /// the same key overwrites its earlier entry instead of adding a row.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Site> Sites =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Each thread keeps its own current instruction, so methods analysed in parallel do not
    /// attribute sites to each other's rows.
    /// </summary>
    [field: ThreadStatic]
    private static Instruction? _instruction;

    public static bool Enabled { get; private set; }

    /// <summary>
    /// Clearing before enabling drops sites from an earlier run, so each Start begins an empty
    /// census.
    /// </summary>
    public static void Start()
    {
        Sites.Clear();
        Enabled = true;
    }

    /// <summary>
    /// Leaves collected sites in place so Write can still read them after recording ends.
    /// </summary>
    public static void Stop() => Enabled = false;

    /// <summary>
    /// Returns null when recording is off, which a using statement accepts. Nested scopes must be
    /// disposed in reverse order so each one restores the instruction that was current when it was
    /// entered.
    /// </summary>
    internal static IDisposable? Enter(Instruction? instruction)
    {
        if (!Enabled)
            return null;
        var previous = _instruction;
        _instruction = instruction;
        return new Scope(previous);
    }

    internal static void AnalysisWarning(MethodAnalysisContext method, string warning)
    {
        if (!Enabled)
            return;

        // An unresolved call passes its target as a boxed ulong operand. Record and Family later
        // use it as the callee and to check registrations.
        if (TryGetUnresolvedTarget(warning, out var target))
            Record("unresolved-native-call", method, target, warning: warning);
        else if (warning.StartsWith("'this' local not found", StringComparison.Ordinal))
            Record("this-missing", method, null, warning: warning);
        else if (warning.StartsWith("Method ends with non empty stack", StringComparison.Ordinal))
        {
            // Correlate the warning to every still-live IR return; when pruning removed all of them
            // the census records the margin from method entry instead.
            var returns = method.ControlFlowGraph?.Instructions
                .Where(r => r.OpCode == OpCode.Return).ToArray() ?? [];
            if (returns.Length == 0)
                Record("stack-imbalance", method, null, warning: warning);
            // Each return row has its own address and therefore its own key, so every live return
            // becomes a separate site.
            foreach (var ret in returns)
                Record("stack-imbalance", method, null, row: ret, warning: warning);
        }
    }

    /// <summary>
    /// Example: "Emitting placeholder for unresolved native call 0x1A2B" gives target 0x1A2B. A
    /// missing prefix, or any non-hex text after it, makes this return false.
    /// </summary>
    internal static bool TryGetUnresolvedTarget(string warning, out ulong target)
    {
        target = 0;
        return warning.StartsWith("Emitting placeholder for unresolved native call 0x", StringComparison.Ordinal) &&
               ulong.TryParse(warning["Emitting placeholder for unresolved native call 0x".Length..],
                   NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out target);
    }

    /// <summary>
    /// mark is an index into definition's CIL body. A negative or out-of-range mark leaves the site
    /// without an emitted anchor.
    /// </summary>
    internal static void Record(string kind, MethodAnalysisContext method, object? operand,
        MethodDefinition? definition = null, int mark = -1, Instruction? row = null, string warning = "")
    {
        if (!Enabled)
            return;
        try
        {
            // An explicit row takes priority. Otherwise the instruction set by the innermost open
            // Enter scope on this thread is used.
            row ??= _instruction;
            var address = row?.Address ?? 0UL;
            // Address zero means there is no addressed ISIL row. The site is then placed at the
            // method's own pointer and its role marked as an entry anchor.
            var anchor = address == 0 ? "method-entry-anchor" : "ISIL-origin";
            if (address == 0)
                address = method.UnderlyingPointer;
            // For a memory slot, the base register or local is described and typed. For any other
            // operand, the operand itself plays that role.
            var memory = operand as MemoryOperand?;
            var baseOperand = memory.HasValue ? memory.Value.Base : operand;
            var type = TypeOf(baseOperand);
            var field = "-";
            // A field is looked up only for a non-indexed, non-negative displacement on a typed
            // base. For example, addend 0x10 on a local of a class type asks the resolver for the
            // field at 0x10.
            if (memory is { Index: null, Addend: >= 0 } m && type is not null)
            {
                var located = MetadataResolver.FindFieldAtOffset(type, m.Addend, false);
                field = located is null ? "-" : located.DeclaringType.FullName + "::" + located.Name;
            }
            var producer = Definition(baseOperand, method);
            // For direct or indirect calls, the first operand is taken as the call target.
            var callee = row is not null && (row.IsCall || row.OpCode == OpCode.IndirectCall) && row.Operands.Count > 0
                ? Describe(row.Operands[0]) : "-";
            if (kind == "unresolved-native-call" && operand is ulong nativeTarget)
                callee = nativeTarget.ToString("X");
            var (nativeInstruction, nativeBase, nativeOffset, nativeWidth) = Native(method, address);
            // A displaced byte slot must not inherit the default QWORD width. Use the original
            // address-shape width first, the bounded inline membership layout second.
            var width = memory?.ValueSize ?? 0;
            // The frame width is looked up by the row and operand position 0. It is only consulted
            // when the memory operand gave no size.
            if (width == 0 && row is not null && method.FrameAccessWidths.TryGetValue((row, 0), out var accessedWidth))
                width = accessedWidth;
            if (width == 0 && type is not null &&
                GenericFieldLayout.TryGetInlineSizeAndAlignment(type, method.AppContext.Binary.PointerSizeBytes,
                    0, false, out var slotSize, out _))
                width = slotSize;
            // These warnings describe the value the helper will fabricate: a pointer.
            if (kind is "this-missing" or "stack-imbalance")
                width = method.AppContext.Binary.PointerSizeBytes;
            // The emitted anchor is kept only when mark is a valid index into the current body.
            var body = definition?.CilMethodBody;
            var emitted = body is not null && mark >= 0 && mark < body.Instructions.Count ? body.Instructions[mark] : null;
            var methodKey = MethodKey(method);
            // The base column uses fixed labels for the two warning kinds. A producer is rendered
            // as opcode@hex-address, with its first operand appended when it is a call.
            var site = new Site(method, definition, emitted, methodKey,
                kind, Family(kind, baseOperand, memory, type, field, producer, method, row), address, anchor,
                kind == "this-missing" ? "incoming-this" : kind == "stack-imbalance" ? "rsp" : Describe(baseOperand),
                memory?.Addend, width,
                type?.FullName ?? "-", field, producer is null ? "-" : producer.OpCode.ToString() + "@" + producer.Address.ToString("X") + (producer.IsCall && producer.Operands.Count > 0 ? ":" + Describe(producer.Operands[0]) : ""), callee,
                nativeInstruction, nativeBase, nativeOffset, nativeWidth, warning, IlGenerator.Probing);
            // Warnings are re-reported by lazy rebuilds and the IL+final double scan. Key counts
            // and their IL/final association by phase; site metadata remains method + address.
            Sites[$"{methodKey}\t{kind}\t{address:X}\t{Describe(operand)}\t{IlGenerator.Probing}"] = site;
        }
        catch (Exception diagnosticFailure)
        {
            // Any failure while gathering details is caught so the census never interrupts
            // analysis. The site is still recorded as diagnostic-unavailable, with the exception
            // type and message in the producer column.
            var key = method.FullName + "\t" + kind + "\t" + (row?.Address ?? 0UL).ToString("X");
            Sites[key] = new Site(method, definition, null, method.FullName, kind, "diagnostic-unavailable", row?.Address ?? 0UL,
                "unknown", "-", null, 0, "-", "-", diagnosticFailure.GetType().Name + ":" + diagnosticFailure.Message,
                "-", "-", "-", "-", "-", warning, IlGenerator.Probing);
        }
    }

    /// <summary>
    /// Checks run in a fixed order: kind-specific labels first, then frame locals, static-field
    /// rooting, the base type's shape, and finally how an untyped base was produced. Moving a check
    /// changes which label wins.
    /// </summary>
    internal static string Family(string kind, object? root, MemoryOperand? memory, TypeAnalysisContext? type, string field, Instruction? producer,
        MethodAnalysisContext method, Instruction? row = null)
    {
        if (kind == "stack-imbalance")
            return "stack/imbalanced-exit";
        if (kind == "this-missing")
            return "receiver/missing-input-local";
        if (kind == "unresolved-native-call" && root is ulong nativeTarget)
        {
            // An exported name takes priority. Otherwise the count of methods registered at the
            // target decides: 0 gives unregistered, 1 gives single-registration, 2 or more gives
            // multiple-registrations.
            if (method.AppContext.Binary.TryGetExportedFunctionName(nativeTarget, out _))
                return "unresolved-native-call/export";
            var registrations = method.AppContext.MethodsByAddress.TryGetValue(nativeTarget, out var candidates) ? candidates.Count : 0;
            return "unresolved-native-call/" + (registrations > 1 ? "multiple-registrations" : registrations == 1 ? "single-registration" : "unregistered");
        }
        if (kind == "dropped-call-result")
            return "call-result/" + (row?.OpCode == OpCode.IndirectCall ? "indirect" : "direct-or-renamed");
        if (kind == "zero-filled-global")
            return "global/zero-filled-image";

        var prefix = kind + "/";
        // A local is SSA storage, not necessarily the stack memory denoted by its address.
        // Decompiler frames are commonly passed to external code, especially for ref/out value
        // types and nullable results. Require both an ABI-visible stack slot and such an escape.
        if (root is LocalVariable frameLocal)
        {
            // Return buffers are labelled before the stack-offset test. Locals without a stack
            // offset fall through to the type checks below.
            if (frameLocal.IsReturnBuffer)
                return prefix + "return-buffer";
            if (ValueTypeStackBufferRecovery.TryGetStackOffset(frameLocal, out _))
                return prefix + (method.AnalysisWarnings.Any(w => w.StartsWith("Method ends with non empty stack", StringComparison.Ordinal)) ? "frame/unbalanced"
                    : AddressedByCall(frameLocal, method) ? "frame/addressed-call" : "frame/private-or-unproven");
        }

        // True only when some call takes the address of this exact local instance. With no control
        // flow graph the result is false.
        static bool AddressedByCall(LocalVariable local, MethodAnalysisContext method) =>
            method.ControlFlowGraph?.Instructions.Any(r => r.IsCall && r.Operands.Any(o =>
                o is AddressOfOperand { Value: LocalVariable addressed } && ReferenceEquals(addressed, local))) == true;

        // Recover class-statics rooting that the producer still carries as a plain Move.
        static bool StaticFields(object? root, MethodAnalysisContext method, HashSet<LocalVariable> seen)
        {
            // A field reference reports its own static rooting directly.
            if (root is FieldReference staticField)
                return staticField.IsStaticRooted;
            if (root is LocalVariable local)
            {
                // The seen set stops cycles of moves between locals from recursing forever. Each
                // local is followed at most once.
                if (!seen.Add(local))
                    return false;
                var definition = Definition(local, method);
                // Follows a single-writer Move back to its source operand, so a chain of plain
                // copies still reaches a static field.
                if (definition?.OpCode == OpCode.Move && definition.Operands?.Count > 1)
                    return StaticFields(definition.Operands[1], method, seen);
                return false;
            }
            // For a memory slot, the addend must match the static-fields pointer offset for this
            // metadata version and pointer size. The base must also be a runtime class or a type
            // context itself.
            if (root is not MemoryOperand { Addend: >= 0 } absolute)
                return false;
            return Il2CppClassUsefulOffsets.IsStaticFieldsPtr((uint)absolute.Addend, method.AppContext.Metadata.MetadataVersion,
                method.AppContext.Binary.PointerSizeBytes == 4)
                && (TypeOf(absolute.Base) is RuntimeClassTypeAnalysisContext || absolute.Base is TypeAnalysisContext);
        }

        // A fresh seen set is used for each classification.
        if (StaticFields(root, method, new()))
            return prefix + "class-static-fields";
        if (type is RuntimeClassTypeAnalysisContext)
            return prefix + "runtime-class-member";
        if (type is ByRefTypeAnalysisContext)
            return prefix + "byref-member";
        if (type is PointerTypeAnalysisContext)
            return prefix + "pointer-member";
        if (type is SzArrayTypeAnalysisContext or ArrayTypeAnalysisContext)
            return prefix + "array-member";
        if (type is GenericParameterTypeAnalysisContext)
            return prefix + "generic-parameter-member";
        if (type is not null)
        {
            // Compiler closure types, whose names start with "<>c", are separated out before the
            // value/reference split.
            if (type.Name?.StartsWith("<>c", StringComparison.Ordinal) == true)
                return prefix + "closure-field/" + (field == "-" ? "no-field" : "known-field");
            return prefix + (type.IsValueType ? "struct-member/" + (field == "-" ? "no-field" : "known-field")
                : "reference-member/" + (field == "-" ? "no-field" : "known-field"));
        }

        // A null root means there was no operand, or a memory slot with no base, so only an
        // absolute address remains.
        if (root == null)
            return prefix + "absolute-address";
        if (producer?.IsCall == true)
            return prefix + "untyped-call-produced-base";
        if (producer?.OpCode == OpCode.Move && producer.Operands.Count > 1 && producer.Operands[1] is MemoryOperand)
            return prefix + "untyped-memory-produced-base";
        return prefix + (root is MemoryOperand ? "nested-memory-base" : "untyped-base");
    }

    // The single instruction that writes the local; none when it is written zero or several times.
    private static Instruction? Definition(object? root, MethodAnalysisContext method)
    {
        if (root is AddressOfOperand address)
            root = address.Value;
        if (root is not LocalVariable local || method.ControlFlowGraph == null)
            return null;
        var writers = method.ControlFlowGraph.Instructions.Where(r => ReferenceEquals(r.Destination, local)).Take(2).ToArray();
        return writers.Length == 1 ? writers[0] : null;
    }

    /// <summary>
    /// Memory operands and any other operand kinds give no type. Address-of recurses to the type of
    /// the value it points at.
    /// </summary>
    private static TypeAnalysisContext? TypeOf(object? operand) => operand switch
    {
        LocalVariable local => local.Type,
        FieldReference field => field.Field.FieldType,
        AddressOfOperand address => TypeOf(address.Value),
        _ => null
    };

    private static string Describe(object? operand) => operand switch
    {
        null => "-",
        MethodAnalysisContext method => MethodKey(method),
        _ => operand.ToString() ?? "-"
    };

    /// <summary>
    /// Concrete generic methods with arguments append "&lt;arg1,arg2&gt;". Open generic methods
    /// append a backtick and their parameter count, e.g. "`2". Non-generic methods append nothing.
    /// </summary>
    internal static string MethodKey(MethodAnalysisContext method)
    {
        var genericParameters = method is ConcreteGenericMethodAnalysisContext { MethodGenericParameters.Count: > 0 } concreteGeneric
            ? "<" + string.Join(",", concreteGeneric.MethodGenericParameters.Select(t => t.FullName)) + ">"
            : method.GenericParameters.Count == 0 ? "" : "`" + method.GenericParameters.Count;
        return method.DeclaringType?.DeclaringAssembly.Name + "!" + method.DefaultReturnType.FullName + " " + method.FullName + genericParameters +
            "(" + string.Join(",", method.Parameters.Select(p => p.ParameterType.FullName)) + ")";
    }

    public static void Write(string outputRoot)
    {
        Directory.CreateDirectory(outputRoot);
        // Ordinal method order, then address, then kind, makes the output order stable across runs
        // even though the dictionary is unordered.
        var sites = Sites.Values.OrderBy(s => s.Method, StringComparer.Ordinal).ThenBy(s => s.Address).ThenBy(s => s.Kind).ToArray();
        const string header = "method\tkind\tfamily\tnative_ip\taddress_role\tslot_base\tslot_offset\tslot_width\tbase_type\tfield\tproducer\tcallee\tnative_instruction\tnative_base_index\tnative_offset\tnative_width\temitted_anchor\tstack_unbalanced\twarning\tphase";
        // The site table is split into parts of at most 10 MiB.
        const int maxPart = 10 * 1024 * 1024;
        StreamWriter? writer = null;
        var partSize = 0L;
        var partNumber = 0;
        try
        {
            foreach (var site in sites)
            {
                // emitted_anchor is present, removed or not-associated depending on whether At is
                // still in the body. stack_unbalanced is read from the method's warnings at write
                // time, not when the site was recorded.
                var line = string.Join("\t",
                    new[] { site.Method, site.Kind, site.Family, site.Address.ToString("X"), site.AddressRole, site.Base, site.Offset?.ToString(CultureInfo.InvariantCulture) ?? "unknown", site.Width.ToString(), site.BaseType, site.Field, site.Producer, site.Callee, site.Native, site.NativeBase, site.NativeOffset, site.NativeWidth,
                        site.At is null ? "not-associated" : site.Definition?.CilMethodBody?.Instructions.Contains(site.At) == true ? "present" : "removed",
                        site.Context.AnalysisWarnings.Any(w => w.StartsWith("Method ends with non empty stack", StringComparison.Ordinal)).ToString(),
                        site.Warning, site.Probe ? "probe" : "emission" }.Select(Clean));
                // The first site always opens part 001. Example: with 10,485,700 bytes written and
                // a 100-byte line, the total exceeds 10,485,760, so sites-002.tsv is started. A
                // single oversized line still gets written into a fresh part.
                if (writer == null || partSize + Encoding.UTF8.GetByteCount(line) > maxPart)
                {
                    writer?.Dispose();
                    writer = new StreamWriter(Path.Combine(outputRoot, $"sites-{++partNumber:D3}.tsv"));
                    writer.WriteLine(header);
                    // The header's size is counted without its newline, so a part can run slightly
                    // past the byte count tracked here.
                    partSize = Encoding.UTF8.GetByteCount(header);
                }
                writer.WriteLine(line);
                // Two bytes are counted per newline. Where the newline is one byte, this
                // overestimates and keeps parts under the cap.
                partSize += Encoding.UTF8.GetByteCount(line) + 2; // StreamWriter's platform newline.
            }
        }
        finally
        {
            writer?.Dispose();
        }
        // Families are ranked by the number of distinct methods. The example columns come from the
        // group's first site, which is its earliest in the sorted order.
        File.WriteAllLines(Path.Combine(outputRoot, "families.tsv"),
            new[] { "family\tevents\tmethods\texample_ip\texample_method" }
            .Concat(sites.GroupBy(s => s.Family).OrderByDescending(g => g.Select(s => s.Method).Distinct().Count())
                .Select(g => string.Join("\t", g.Key, g.Count(), g.Select(s => s.Method).Distinct().Count(), g.First().Address.ToString("X"),
                    Clean(g.First().Method)))));
        // Kinds appear in the order they first occur among the sorted sites.
        File.WriteAllLines(Path.Combine(outputRoot, "warning-methods.tsv"), new[] { "kind\tevents\tmethods" }
            .Concat(sites.GroupBy(s => s.Kind).Select(g => string.Join("\t", g.Key, g.Count(), g.Select(s => s.Method).Distinct().Count()))));
        var fabricated = IlGenerator.MethodsWithFabricatedValues;
        File.WriteAllText(Path.Combine(outputRoot, "emitter-fabricated-methods.txt"), fabricated.ToString(CultureInfo.InvariantCulture));
        WriteUnresolvedCalls(outputRoot, sites);
    }

    /// <summary>
    /// Groups by callee and phase, so probe and emission reports of the same target are counted
    /// separately.
    /// </summary>
    private static void WriteUnresolvedCalls(string outputRoot, Site[] sites)
    {
        var unresolved = sites.Where(s => s.Kind == "unresolved-native-call").ToArray();
        var rows = new List<string>
        {
            "callee\tphase\tevents\tmethods\tregistration_count\tregistration_status\texport\truntime_keys\tcandidates\texample_ip\texample_method"
        };
        foreach (var group in unresolved.GroupBy(s => (s.Callee, s.Probe)).OrderByDescending(g => g.Select(s => s.Method).Distinct().Count()))
        {
            var representative = group.First();
            // Callees that do not parse as hex are skipped, such as the "-" stored by the failure
            // fallback in Record.
            if (!ulong.TryParse(representative.Callee, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var target))
                continue;
            var app = representative.Context.AppContext;
            app.MethodsByAddress.TryGetValue(target, out var registrations);
            app.Binary.TryGetExportedFunctionName(target, out var exportName);
            // Lists every key-function name whose address equals the target, joined with
            // semicolons.
            var kernelKeys = string.Join(";", app.GetOrCreateKeyFunctionAddresses().Pairs.Where(p => p.Value == target).Select(p => p.Key));
            var registrationCount = registrations?.Count ?? 0;
            rows.Add(string.Join("\t", new[]
            {
                representative.Callee,
                representative.Probe ? "probe" : "emission",
                group.Count().ToString(),
                group.Select(s => s.Method).Distinct().Count().ToString(),
                registrationCount.ToString(),
                registrationCount > 1 ? "shared-registrations-contract-unproven" : registrationCount == 1 ? "single-registration" : "unregistered-unclassified",
                exportName ?? "-",
                kernelKeys.Length == 0 ? "-" : kernelKeys,
                registrations == null ? "-" : string.Join(";", registrations.Select(MethodKey).Distinct()),
                representative.Address.ToString("X"),
                representative.Method
            }.Select(Clean)));
        }
        File.WriteAllLines(Path.Combine(outputRoot, "unresolved-callees.tsv"), rows);
    }

    // Render lines stay on one line in the census TSV — no CR/LF embedded literals.
    private static string Clean(string text) => text.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');

    /// <summary>
    /// Captures the instruction that was current at Enter, so disposal restores the outer scope
    /// rather than clearing it.
    /// </summary>
    private sealed class Scope(Instruction? previous) : IDisposable
    {
        public void Dispose() => _instruction = previous;
    }
}
